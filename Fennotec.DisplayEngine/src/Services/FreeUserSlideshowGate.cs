using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Pure decision logic for the free-user slideshow time cap. Kept dependency-free (no WPF,
/// no engine services) so it can be unit tested without the slideshow window.
/// </summary>
public static class FreeUserSlideshowGate
{
    /// <summary>
    /// Returns <c>true</c> when a free user's slideshow session has reached the time cap and
    /// playback must stop.
    ///
    ///   - Pro users never trip it.
    ///   - The cap evaluates across the whole play session: the accrued seconds from earlier
    ///     runs plus the seconds of the current run.
    ///   - It is inclusive: a session that reaches exactly <paramref name="thresholdSeconds"/> stops.
    /// </summary>
    public static bool ShouldTrip(bool isProUser, double accruedSeconds, double currentRunSeconds, double thresholdSeconds)
    {
        // Pro users never trip the cap, whatever the elapsed time or threshold.
        if (isProUser)
        {
            return false;
        }

        // Inclusive: for example, 200 accrued plus 100 current seconds against a 300 threshold
        // trips the cap.
        return accruedSeconds + currentRunSeconds >= thresholdSeconds;
    }

    /// <summary>
    /// A collage or a multi-monitor session is Premium Mode. Uses the cross-fade transition,
    /// which does not by itself make a session Premium Mode unless it is a Pro transition.
    /// </summary>
    public static bool IsPremiumModeSession(bool isCollageMode, bool isMultiMonitor)
    {
        return IsPremiumModeSession(isCollageMode, isMultiMonitor, TransitionStyle.CrossFade);
    }

    /// <summary>
    /// A collage, a multi-monitor session, or a Pro transition style is Premium Mode.
    /// </summary>
    public static bool IsPremiumModeSession(bool isCollageMode, bool isMultiMonitor, TransitionStyle transitionStyle)
    {
        // Collage or multi-monitor mode alone is enough; the transition style is only checked when
        // neither is set.
        if (isCollageMode || isMultiMonitor)
        {
            return true;
        }

        return TransitionStyles.IsPro(transitionStyle);
    }

    /// <summary>
    /// Whether a span of live slideshow windows constitutes a true multi-monitor surface.
    /// Multi-monitor spans one displayer per display, so the window count is the signal.
    /// Exactly one window returns <c>false</c>; zero windows is also <c>false</c>.
    /// </summary>
    public static bool IsMultiMonitor(int liveSlideshowWindowCount)
    {
        // Two or more windows count as multi-monitor; one or zero windows, and any negative count,
        // do not.
        return liveSlideshowWindowCount >= 2;
    }
}
