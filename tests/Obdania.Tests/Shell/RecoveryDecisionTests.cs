/*
 * Fixes the shell's startup recovery and wall state rules. RecoveryDecision.Decide reads the last
 * playback session from the config, compares its heartbeat with a fixed clock, and checks folders
 * through a callback, so no real files or clock are involved.
 * WallStateDecision.AfterLiveCountChanged is a pure transition table.
 */
using Obdania.Configuration;
using Obdania.Services;

namespace Obdania.Tests.Shell;

public class RecoveryDecisionTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// From these rows: a heartbeat 3 minutes old or 30 s ahead resumes, while 5 minutes old or 2
    /// minutes ahead shows the controls. A recorded stop shows the controls, and a recent session
    /// whose folder is gone shows the holding screen.
    /// </summary>
    [Theory]
    [InlineData(-180, false, true, StartupAction.ResumePlayback)]
    [InlineData(0.5, false, true, StartupAction.ResumePlayback)]
    [InlineData(-180, false, false, StartupAction.ShowHoldingScreen)]
    [InlineData(-300, false, true, StartupAction.ShowControls)]
    [InlineData(2, false, true, StartupAction.ShowControls)]
    [InlineData(-1, true, true, StartupAction.ShowControls)]
    public void ResumesARecentUnstoppedSessionAndHoldsWhenItsFoldersAreGone(
        double heartbeatMinutes, bool stopped, bool folderExists, StartupAction expected)
    {
        var config = new ShellConfig
        {
            Session = new PlaybackSession
            {
                HeartbeatUtc = Now.AddMinutes(heartbeatMinutes),
                StoppedUtc = stopped ? Now.AddMinutes(-1) : null,
                Folders = ["/photos"],
            },
        };

        Assert.Equal(expected, RecoveryDecision.Decide(config, Now, _ => folderExists));
    }

    [Fact]
    public void NoSessionOrASessionWithoutFoldersShowsTheControls()
    {
        // A session with a fresh heartbeat but no folders is treated like having no session.
        var empty = new ShellConfig { Session = new PlaybackSession { HeartbeatUtc = Now } };

        Assert.Equal(StartupAction.ShowControls, RecoveryDecision.Decide(new ShellConfig(), Now, _ => true));
        Assert.Equal(StartupAction.ShowControls, RecoveryDecision.Decide(empty, Now, _ => true));
    }

    /// <summary>
    /// Only Playing with zero live windows becomes Stopped. Holding stays Holding even at zero.
    /// </summary>
    [Theory]
    [InlineData(WallState.Playing, 0, WallState.Stopped)]
    [InlineData(WallState.Playing, 2, WallState.Playing)]
    [InlineData(WallState.Holding, 0, WallState.Holding)]
    [InlineData(WallState.Stopped, 0, WallState.Stopped)]
    public void OnlyAPlayingWallThatLostItsLastWindowStops(WallState current, int live, WallState expected)
    {
        Assert.Equal(expected, WallStateDecision.AfterLiveCountChanged(current, live));
    }

    [Fact]
    public void TheControllersStartingStateIsStopped()
    {
        // This depends on Stopped being the enum's zero value.
        Assert.Equal(WallState.Stopped, default(WallState));
    }
}
