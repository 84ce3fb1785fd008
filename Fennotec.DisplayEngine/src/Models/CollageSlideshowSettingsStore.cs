/*
 * Holds the Collage Slideshow settings as one shared, bindable object. It loads values from
 * CollageSlideshowSettings on creation, and each generated property setter calls back into
 * Persist, which writes a fresh Snapshot through Save. Reload raises the _isLoading flag so that
 * the bulk reassignment does not trigger saves. FlowScrollPaused and FlowScrollReversed have no
 * change hooks and are neither loaded nor included in Snapshot, so they live only in memory and
 * start false in each new instance. The helper methods change state only through the properties,
 * so their effects are saved like any other edit.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Observable store for the Collage Slideshow dialog. Properties auto-save on change,
/// except the scroll pause and scroll direction toggles.
/// </summary>
public partial class CollageSlideshowSettingsStore : ObservableObject
{
    /// <summary>
    /// Created on the first read of Instance, which runs the private constructor and so the initial
    /// Reload.
    /// </summary>
    private static readonly Lazy<CollageSlideshowSettingsStore> _instance =
        new(() => new CollageSlideshowSettingsStore());

    public static CollageSlideshowSettingsStore Instance => _instance.Value;

    /// <summary>
    /// True only while Reload is copying loaded values in; Persist checks it so that loading does
    /// not immediately save each half-updated state back.
    /// </summary>
    private bool _isLoading;

    private CollageSlideshowSettingsStore()
    {
        Reload();
    }

    [ObservableProperty]
    private CollageLayout _defaultLayout;

    [ObservableProperty]
    private double _imageChangeInterval;

    [ObservableProperty]
    private bool _shuffleVariedLayout;

    [ObservableProperty]
    private double _variedLayoutInterval;

    [ObservableProperty]
    private bool _showTileHoverControls;

    [ObservableProperty]
    private FlowWeightMode _flowWeightMode;

    [ObservableProperty]
    private FlowOrientation _flowOrientation;

    [ObservableProperty]
    private int _flowTilesPerChange;

    [ObservableProperty]
    private bool _flowStaggerSwaps;

    [ObservableProperty]
    private int _flowColumnAdjustment;

    [ObservableProperty]
    private bool _flowInfiniteScroll;

    [ObservableProperty]
    private bool _flowScrollBidirectional;

    [ObservableProperty]
    private double _flowScrollSpeed;

    [ObservableProperty]
    private double _flowScrollPointerPause;

    [ObservableProperty]
    private bool _flowAutoCycleTiles;

    /// <summary>
    /// Session-only toggle: it has no change hook, no Reload line and no Snapshot entry, so its
    /// value is never saved.
    /// </summary>
    [ObservableProperty]
    private bool _flowScrollPaused;

    [ObservableProperty]
    private bool _flowScrollReversed;

    /// <summary>Nudge column override: -6..+6.</summary>
    public void AdjustFlowColumns(int delta)
    {
        // The sum is clamped to the settings' minimum and maximum. The generated setter ignores an
        // unchanged value, so nudging past a bound neither raises a change nor saves again.
        var next = FlowColumnAdjustment + delta;
        FlowColumnAdjustment = Math.Min(CollageSlideshowSettings.FlowColumnAdjustmentMax, Math.Max(CollageSlideshowSettings.FlowColumnAdjustmentMin, next));
    }

    /// <summary>Flip scroll direction.</summary>
    public void ToggleScrollDirection() => FlowScrollReversed = !FlowScrollReversed;

    /// <summary>
    /// Any value other than Vertical, Horizontal included, becomes Vertical, and Vertical becomes
    /// Horizontal.
    /// </summary>
    public void ToggleOrientation() =>
        FlowOrientation = FlowOrientation == FlowOrientation.Vertical
            ? FlowOrientation.Horizontal
            : FlowOrientation.Vertical;

    public void SetScrollSpeedPreset(string name)
    {
        // The preset is found by an exact, case-sensitive label match and the first match wins; an
        // unknown or null name leaves the speed unchanged.
        foreach (var (label, speed) in CollageSlideshowSettings.FlowScrollSpeedPresets)
        {
            if (label != name)
                continue;

            FlowScrollSpeed = speed;
            return;
        }
    }

    public void SetScrollPointerPausePreset(string name)
    {
        // Same lookup as the speed presets: the first exact label match sets the delay, and no
        // match changes nothing.
        foreach (var (label, delay) in CollageSlideshowSettings.FlowScrollPointerPausePresets)
        {
            if (label != name)
                continue;

            FlowScrollPointerPause = delay;
            return;
        }
    }

    internal void Reload()
    {
        // Each assignment below fires its change hook when the value differs. The flag makes those
        // calls return early, so the file is not rewritten up to fifteen times with a mix of old
        // and new values.
        _isLoading = true;
        var s = CollageSlideshowSettings.Load();
        DefaultLayout = s.DefaultLayout;
        ImageChangeInterval = s.ImageChangeInterval;
        ShuffleVariedLayout = s.ShuffleVariedLayout;
        VariedLayoutInterval = s.VariedLayoutInterval;
        ShowTileHoverControls = s.ShowTileHoverControls;
        FlowWeightMode = s.FlowWeightMode;
        FlowOrientation = s.FlowOrientation;
        FlowTilesPerChange = s.FlowTilesPerChange;
        FlowStaggerSwaps = s.FlowStaggerSwaps;
        FlowColumnAdjustment = s.FlowColumnAdjustment;
        FlowInfiniteScroll = s.FlowInfiniteScroll;
        FlowScrollBidirectional = s.FlowScrollBidirectional;
        FlowScrollSpeed = s.FlowScrollSpeed;
        FlowScrollPointerPause = s.FlowScrollPointerPause;
        FlowAutoCycleTiles = s.FlowAutoCycleTiles;
        _isLoading = false;
    }

    /// <summary>
    /// Built anew on every read, so editing the returned object does not change the store; it
    /// copies exactly the fifteen persisted properties.
    /// </summary>
    public CollageSlideshowSettings Snapshot => new()
    {
        DefaultLayout = DefaultLayout,
        ImageChangeInterval = ImageChangeInterval,
        ShuffleVariedLayout = ShuffleVariedLayout,
        VariedLayoutInterval = VariedLayoutInterval,
        ShowTileHoverControls = ShowTileHoverControls,
        FlowWeightMode = FlowWeightMode,
        FlowOrientation = FlowOrientation,
        FlowTilesPerChange = FlowTilesPerChange,
        FlowStaggerSwaps = FlowStaggerSwaps,
        FlowColumnAdjustment = FlowColumnAdjustment,
        FlowInfiniteScroll = FlowInfiniteScroll,
        FlowScrollBidirectional = FlowScrollBidirectional,
        FlowScrollSpeed = FlowScrollSpeed,
        FlowScrollPointerPause = FlowScrollPointerPause,
        FlowAutoCycleTiles = FlowAutoCycleTiles
    };

    private void Persist()
    {
        if (_isLoading)
            return;

        // Saves the whole settings set, not just the property that changed.
        Snapshot.Save();
    }

    /// <summary>
    /// The toolkit calls these hooks after a setter stores a new, different value. The value
    /// argument is unused because Persist reads every property.
    /// </summary>
    partial void OnDefaultLayoutChanged(CollageLayout value) => Persist();
    partial void OnImageChangeIntervalChanged(double value) => Persist();
    partial void OnShuffleVariedLayoutChanged(bool value) => Persist();
    partial void OnVariedLayoutIntervalChanged(double value) => Persist();
    partial void OnShowTileHoverControlsChanged(bool value) => Persist();
    partial void OnFlowWeightModeChanged(FlowWeightMode value) => Persist();
    partial void OnFlowOrientationChanged(FlowOrientation value) => Persist();
    partial void OnFlowTilesPerChangeChanged(int value) => Persist();
    partial void OnFlowStaggerSwapsChanged(bool value) => Persist();
    partial void OnFlowColumnAdjustmentChanged(int value) => Persist();
    partial void OnFlowInfiniteScrollChanged(bool value) => Persist();
    partial void OnFlowScrollBidirectionalChanged(bool value) => Persist();
    partial void OnFlowScrollSpeedChanged(double value) => Persist();
    partial void OnFlowScrollPointerPauseChanged(double value) => Persist();
    partial void OnFlowAutoCycleTilesChanged(bool value) => Persist();
}
