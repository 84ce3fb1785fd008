using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;

namespace Obdania.Player.Services;

/// <summary>
/// Puts a bundle's collage across every given screen through the engine's slideshow
/// pipeline: writes the engine's settings for a looping, auto-advancing wall, then
/// starts one collage window per screen.
/// </summary>
public sealed class PlayerCollageWall
{
    private readonly SlideshowManager _manager = SlideshowManager.Instance;

    /// <summary>True once <see cref="Show"/> left slideshows running.</summary>
    public bool IsUp { get; private set; }

    /// <summary>
    /// Starts one window per screen on <paramref name="items"/>. Does nothing when the
    /// style has no wall or there is nothing to show.
    /// </summary>
    public void Show(
        PlayerStyle style,
        IReadOnlyList<ImageItem> items,
        double intervalSeconds,
        IReadOnlyList<System.Windows.Forms.Screen> screens)
    {
        // Returns before stopping anything, so an empty publish or a style without a wall leaves
        // any current wall running.
        if (Plan(style, intervalSeconds) is not { } plan || items.Count == 0) return;

        // Stopping first keeps repeated calls from stacking windows on the same screens.
        _manager.StopAllSlideshows(); // a second publish replaces, never stacks
        // These settings are saved to the engine's store before any window is created, so each
        // window picks them up when it is created.
        var settings = SlideshowSettings.Load();
        settings.DefaultDuration = plan.Seconds;
        settings.AutoAdvance = true;
        settings.LoopSlideshow = true;
        settings.AlwaysStartFullScreen = true;
        settings.ShowProgress = false;
        settings.ShowTimer = false;
        settings.DefaultSortMode = SortMode.Sequential;
        settings.IncludeVideos = false; // the wall shows stills only
        settings.Save();

        var global = SlideshowGlobalSettings.Load();
        // With this scope, one pause or step from the strip reaches every wall window at once.
        global.ControlScope = ControlScope.All; // wall keys reach every window
        global.HasShownMultiMonitorTip = true;
        global.Save();

        var cfg = CollageSlideshowSettingsStore.Instance;
        cfg.DefaultLayout = plan.Layout;
        cfg.ImageChangeInterval = plan.Seconds;
        cfg.FlowAutoCycleTiles = plan.CycleTiles;
        cfg.ShowTileHoverControls = false;
        cfg.FlowScrollPointerPause = 0; // a wall is looked at, not touched

        foreach (var screen in screens)
        {
            var options = new SlideshowStartOptions
            {
                Images = items.ToList(),
                AllFolderImages = items.ToList(),
                OverrideSortMode = SortMode.Sequential,
            };
            var id = _manager.CreateSlideshow(options, screen, true);
            // An empty Guid means no slideshow was created for that screen; the loop skips it and
            // tries the rest.
            if (id == Guid.Empty) continue;
            _manager.EnterCollage(id, plan.Layout);
        }
        // Reflects what actually started, so IsUp stays false when every screen failed.
        IsUp = _manager.HasActiveSlideshows;
    }

    /// <summary>
    /// The display's pause — the operator's Space on the strip.
    /// </summary>
    public void TogglePause() => _manager.ScopedTogglePlayPause();

    /// <summary>The display's next/previous — the operator's arrows on the strip.</summary>
    public void Next() => _manager.ScopedCollageStep(CollageWallStep.Forward);

    public void Previous() => _manager.ScopedCollageStep(CollageWallStep.Back);

    public void Stop()
    {
        _manager.StopAllSlideshows();
        IsUp = false;
    }

    /// <summary>
    /// What each appliance layout asks of the engine's view settings.
    /// </summary>
    public readonly record struct CollagePlan(CollageLayout Layout, double Seconds, bool CycleTiles);

    /// <summary>
    /// How each appliance layout becomes a wall request; null for styles without a wall.
    /// The interval is clamped to 3–30 seconds, 8 when it isn't a finite number.
    /// </summary>
    public static CollagePlan? Plan(PlayerStyle style, double intervalSeconds)
    {
        // Example: 2 s becomes 3, 45 s becomes 30, and NaN or infinity becomes 8.
        var seconds = double.IsFinite(intervalSeconds)
            ? Math.Clamp(intervalSeconds, 3, 30)
            : 8;
        return style switch
        {
            PlayerStyle.PhotoWall => new CollagePlan(CollageLayout.Flow, seconds, CycleTiles: true),
            PlayerStyle.MemoryTable => new CollagePlan(CollageLayout.Scatter, seconds, CycleTiles: false),
            _ => null,
        };
    }
}
