using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;

namespace Obdania.Presets;

/// <summary>
/// One place that turns the shell chooser's config into a reportable start
/// plan and applies it to the DisplayEngine stores the engine reads.
/// Everything the presets own is overwritten here on every launch.
/// </summary>
public static class PresetMapper
{
    /// <summary>Bounds for the per-photo seconds; config.json can be hand-edited
    /// between launches.</summary>
    public const double MinPhotoSeconds = 3, MaxPhotoSeconds = 30;

    public const double DefaultTransitionSeconds = 0.25;
    public const TransitionStyle DefaultTransition = TransitionStyle.KenBurns;

    /// <summary>Bounds for the manual transition seconds.</summary>
    public const double MinTransitionSeconds = 0, MaxTransitionSeconds = 2;

    public static EnginePlan Plan(ShellConfig config)
    {
        // The chooser's config is required; there is no default plan.
        ArgumentNullException.ThrowIfNull(config);

        // Resolve's id, not config's, is what reaches PresetId below.
        var preset = PresetCatalog.Resolve(config.PresetId);

        // Photo seconds: config override, else the brand's timing for this preset, else the
        // preset's own; then clamped to 3..30. A hand-edited 0 plays at 3, and 120 plays at 30.
        return new EnginePlan(
            preset.Mode,
            preset.Layout,
            Math.Clamp(config.PhotoSeconds ?? DefaultSecondsFor(preset), MinPhotoSeconds, MaxPhotoSeconds),
            preset.CycleTiles,
            config.IncludeVideos,
            config.UseEveryScreen)
        {
            PresetId = preset.Id,
            Order = config.Order,
            // Manual transition override: null means "no override, use the
            // default", never a clamp of nothing down to the bounds.
            TransitionSeconds = Math.Clamp(config.TransitionSeconds ?? DefaultTransitionSeconds, MinTransitionSeconds, MaxTransitionSeconds),
            Transition = TransitionStyles.FromRawValue(config.Transition) ?? DefaultTransition,
            PreventSamePhotoOnTwoScreens = config.PreventSamePhotoOnTwoScreens,
        };
    }

    /// <summary>Maps the chooser's photo order onto the engine's sort mode;
    /// anything else plays in random order.</summary>
    public static SortMode SortModeFor(PhotoOrder order) => order switch
    {
        PhotoOrder.Chronological => SortMode.CreationDate,
        PhotoOrder.ByName => SortMode.Sequential,
        _ => SortMode.Random,
    };

    /// <summary>
    /// A brand timing keyed by preset id wins over the catalogue value, but still passes through
    /// the clamp in Plan.
    /// </summary>
    private static double DefaultSecondsFor(DisplayPreset preset) =>
        Obdania.Branding.BrandProfile.Current.DefaultTimings.TryGetValue(preset.Id, out var s) ? s : preset.PhotoSeconds;

    /// <summary>
    /// Writes the plan into the engine's persisted settings, so the next
    /// slideshow session carries this launch's pace and transition.
    /// </summary>
    public static void Apply(EnginePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Load-modify-save: settings the presets don't own keep whatever the engine last stored.
        var settings = SlideshowSettings.Load();
        settings.DefaultDuration = plan.PhotoSeconds;
        // Advance, loop and fullscreen are forced on and progress and timer off, so nothing on
        // screen needs a viewer's input.
        settings.AutoAdvance = true;
        settings.LoopSlideshow = true;
        settings.AlwaysStartFullScreen = true;
        settings.ShowProgress = false;
        settings.ShowTimer = false;
        // Last write wins: the chooser's current sort order is what this
        // launch uses.
        settings.DefaultSortMode = SortModeFor(plan.Order);
        // Already clamped to 0..2 in Plan; Apply trusts the plan and does not clamp again.
        settings.TransitionDuration = plan.TransitionSeconds;
        settings.TransitionStyle = plan.Transition;
        settings.IncludeVideos = plan.IncludeVideos;
        settings.Save();

        // The global store is loaded and saved separately from SlideshowSettings; each Save
        // persists only its own block.
        var global = SlideshowGlobalSettings.Load();
        // Every screen is controlled as one, whatever UseEveryScreen says.
        global.ControlScope = ControlScope.All;
        global.DuplicateAvoidance = plan.PreventSamePhotoOnTwoScreens;
        global.HasShownMultiMonitorTip = true; // never a dialog on a venue machine
        global.Save();

        // The collage store keeps its own layout and interval, separate from
        // the shared SlideshowSettings.
        var collage = CollageSlideshowSettingsStore.Instance;
        // Uses the same PhotoSeconds as DefaultDuration, so collage tiles and single photos keep
        // the same pace.
        collage.DefaultLayout = plan.Layout;
        collage.ImageChangeInterval = plan.PhotoSeconds;
        collage.FlowAutoCycleTiles = plan.CycleTiles;
        // Tile hover controls have no use on an unattended screen, and the
        // flow never pauses for the pointer.
        collage.ShowTileHoverControls = false;
        // The collage store has no Save call here; these values live on its shared Instance.
        collage.FlowScrollPointerPause = 0;

        // Branding on the slideshow: a disabled block is written when there is
        // no usable logo or the overlay is off.
        ApplyBrandOverlay(Obdania.Branding.ShellBranding.Current, Obdania.Branding.ShellBranding.LogoPath);
    }

    /// <summary>
    /// Saves the overlay settings for the given branding and resolved logo path.
    /// </summary>
    public static void ApplyBrandOverlay(CustomerBranding branding, string? resolvedLogoPath) =>
        BrandOverlayFor(branding, resolvedLogoPath).Save();

    /// <summary>
    /// The branding overlay settings block a slideshow plan should hold,
    /// without writing it.
    /// </summary>
    public static BrandOverlaySettings BrandOverlayFor(CustomerBranding? branding, string? resolvedLogoPath)
    {
        var overlay = branding?.Overlay;
        // All three must hold: branding set up, overlay enabled, and a non-blank logo path.
        // Otherwise a default block is returned, and it is written as well, which replaces any
        // earlier enabled overlay.
        return branding is { IsConfigured: true } && overlay is { Enabled: true } && !string.IsNullOrWhiteSpace(resolvedLogoPath)
            ? new BrandOverlaySettings
            {
                Enabled = true,
                ImagePath = resolvedLogoPath,
                Corner = EngineCornerFor(overlay.Corner),
                SizePercent = overlay.SizePercent,
                Opacity = overlay.Opacity,
                MarginPercent = overlay.MarginPercent,
            }
            : new BrandOverlaySettings();
    }

    /// <summary>Maps the shell's overlay corner onto the engine's.</summary>
    public static Fennotec.DisplayEngine.Models.OverlayCorner EngineCornerFor(Obdania.Configuration.OverlayCorner corner) => corner switch
    {
        Obdania.Configuration.OverlayCorner.TopLeft => Fennotec.DisplayEngine.Models.OverlayCorner.TopLeft,
        Obdania.Configuration.OverlayCorner.TopRight => Fennotec.DisplayEngine.Models.OverlayCorner.TopRight,
        Obdania.Configuration.OverlayCorner.BottomLeft => Fennotec.DisplayEngine.Models.OverlayCorner.BottomLeft,
        _ => Fennotec.DisplayEngine.Models.OverlayCorner.BottomRight,
    };
}
