namespace Obdania.Player.Services;

/// <summary>
/// How long a photo holds and how long a video may run before the slideshow advances. Pure.
/// </summary>
public static class AdvanceTiming
{
    /// <summary>Ceiling on any single hold.</summary>
    public static readonly TimeSpan MaxHold = TimeSpan.FromMinutes(5);

    /// <summary>Floor on any single hold, so a bogus number can't stall or spin the loop.</summary>
    public static readonly TimeSpan MinHold = TimeSpan.FromSeconds(1);

    /// <summary>Grace past a declared video's end before advancing.</summary>
    public static readonly TimeSpan VideoEndBuffer = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Non-positive intervals become MinHold. Example: 0.2 s holds for 1 s, and 900 s holds for 5
    /// minutes.
    /// </summary>
    public static TimeSpan PhotoHold(double intervalSeconds) => Clamp(TimeSpan.FromSeconds(intervalSeconds));

    /// <summary>
    /// The watchdog for a *video*: when the manifest declares its length, the video's own end
    /// (plus a buffer) is the advance signal; otherwise the photo interval is used.
    /// </summary>
    public static TimeSpan VideoWatchdogHold(double? manifestDurationSeconds, double intervalSeconds)
        => manifestDurationSeconds is > 0
            ? Clamp(TimeSpan.FromSeconds(manifestDurationSeconds.Value) + VideoEndBuffer)
            : PhotoHold(intervalSeconds);

    /// <summary>
    /// Both ends are inclusive, so the result always lies between 1 s and 5 minutes.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value)
    {
        if (value < MinHold) return MinHold;
        if (value > MaxHold) return MaxHold;
        return value;
    }
}
