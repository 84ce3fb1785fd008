/*
 * Builds one plan per connected monitor, with ordinals starting at 1; each plan takes its mode and
 * layout from per-screen display preferences where set, or else from bundle-wide playback
 * settings.
 */
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;

namespace Obdania.Player.Services;

/// <summary>
/// Resolves the per-monitor plan for a Player Session at Wall open.
/// </summary>
public static class ScreenAssignment
{
    public static IReadOnlyList<ScreenPlan> Resolve(
        int connectedScreenCount,
        BundlePlaybackPreferences playback,
        BundleDisplayPreferences display)
    {
        var plans = new List<ScreenPlan>();
        // A zero or negative count, or no playback settings, gives an empty list.
        if (connectedScreenCount <= 0 || playback is null)
        {
            return plans;
        }

        for (var screenOrdinal = 1; screenOrdinal <= connectedScreenCount; screenOrdinal++)
        {
            var perScreen = display?.ForScreenOrdinal(screenOrdinal);
            // Each field falls back on its own: screen 2 overriding only its layout still gets
            // playback.Mode.
            var mode = perScreen?.PreferredMode ?? playback.Mode;
            var layout = perScreen?.PreferredCollageLayout ?? playback.CollageLayout;
            plans.Add(new ScreenPlan(screenOrdinal, mode, layout));
        }

        return plans;
    }

    public readonly record struct ScreenPlan(
        int Ordinal,
        SlideshowDisplayMode Mode,
        CollageLayout CollageLayout);
}
