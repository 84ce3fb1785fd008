using System.Linq;
using Obdania.Configuration;

namespace Obdania.Services;

/// <summary>
/// Whether a stored session should be picked up again. Pure, so the rule —
/// "resume only when it is recent and its folders still exist" — can be
/// tested on its own.
/// </summary>
public static class RecoveryDecision
{
    /// <summary>
    /// The resume window: how old a session's heartbeat may be and still be
    /// resumed.
    /// </summary>
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(4);

    /// <summary>
    /// How often a running wall refreshes its heartbeat. A heartbeat may lie
    /// at most this far in the future and still count as recent.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    public static StartupAction Decide(ShellConfig config, DateTime nowUtc, Func<string, bool> folderExists)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(folderExists);

        PlaybackSession? session = config.Session;

        // A clean stop cleared it, so there is nothing to recover.
        if (session is null || session.StoppedUtc is not null)
        {
            return StartupAction.ShowControls;
        }

        // A session with no folders has nothing to play, so no holding screen is offered either.
        if (session.Folders.Count == 0)
        {
            return StartupAction.ShowControls;
        }

        // "Recent" is measured from the heartbeat. A heartbeat further in the
        // future than one interval is not trusted either, so a clock that
        // moved back does not stay inside the window until it catches up.
        TimeSpan age = nowUtc - session.HeartbeatUtc;
        // Example: a heartbeat 3 hours old resumes, 5 hours old does not; one 30 seconds ahead
        // counts as recent, two minutes ahead does not.
        if (age > ResumeWindow || age < -HeartbeatInterval)
        {
            return StartupAction.ShowControls;
        }

        // Resume only when its folders still exist, and any one is enough.
        if (!session.Folders.Any(folderExists))
        {
            // A recent session whose folders are all gone still counts as an unattended wall, so
            // it holds the screen instead of showing controls.
            return StartupAction.ShowHoldingScreen;
        }

        return StartupAction.ResumePlayback;
    }
}

/// <summary>
/// Where the wall stands after the engine reports its live-window count
/// again. Pure, so the rule the controller follows can be tested.
/// </summary>
public static class WallStateDecision
{
    /// <summary>
    /// What the controller's state becomes once the live-window count is known
    /// again. Only a count of <c>0</c> does anything, and then only for
    /// <see cref="WallState.Playing"/>: a nonzero count is not taken as proof
    /// of a live wall either way.
    /// </summary>
    public static WallState AfterLiveCountChanged(WallState current, int liveSlideshowCount)
    {
        // A Holding or Stopped wall has no engine windows, so a count of zero there is expected
        // and changes nothing.
        if (current != WallState.Playing || liveSlideshowCount > 0)
        {
            return current;
        }

        return WallState.Stopped;
    }
}
