using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Settings for slideshow behavior. Persisted to the roaming app data settings file.
/// </summary>
public class SlideshowSettings : INotifyPropertyChanged
{
    // MARK: - Transition effect

    private TransitionStyle _transitionStyle = TransitionStyle.CrossFade;

    /// <summary>
    /// The style used when advancing between photos. <c>Random</c> picks a different style on each
    /// change. Defaults to cross-fade; <c>None</c> is a hard cut.
    ///
    /// Settings written by an older build may store only the legacy boolean <c>EnableTransitions</c>,
    /// which is handled separately by <see cref="MigrateLegacyTransitionToggle"/>.
    /// </summary>
    public TransitionStyle TransitionStyle
    {
        get => _transitionStyle;
        set
        {
            if (_transitionStyle == value)
                return;
            _transitionStyle = value;
            OnPropertyChanged();
            // EnableTransitions and TransitionSpeed are computed from other state, so they are
            // raised here by hand; bindings to them would otherwise go stale.
            OnPropertyChanged(nameof(EnableTransitions));
            // TransitionSpeed is raised here even though the duration does not change when only
            // the style changes.
            OnPropertyChanged(nameof(TransitionSpeed));
        }
    }

    /// <summary>
    /// Legacy boolean toggle, kept so older call sites still bind. Backed by
    /// <see cref="TransitionStyle"/>: true is cross-fade, false is none. Not persisted on its own.
    /// </summary>
    [JsonIgnore]
    public bool EnableTransitions
    {
        // Any style except None counts as on, so Random, Slide and the others all read as true.
        get => TransitionStyle != TransitionStyle.None;
        set
        {
            // Turning it on when a non-None style is already chosen keeps that style; only a hard
            // cut is upgraded to cross-fade.
            if (value && TransitionStyle == TransitionStyle.None)
                TransitionStyle = TransitionStyle.CrossFade;
            else if (!value)
                TransitionStyle = TransitionStyle.None;
        }
    }

    /// <summary>
    /// Starts at the Normal preset's seconds (0.6), so TransitionSpeed reads Normal on a fresh
    /// instance.
    /// </summary>
    private double _transitionDuration = TransitionSpeeds.Seconds(TransitionSpeed.Normal);

    /// <summary>
    /// How long a photo-to-photo transition plays, in seconds. Canonical value behind
    /// <see cref="TransitionSpeed"/>.
    /// </summary>
    public double TransitionDuration
    {
        get => _transitionDuration;
        set
        {
            // Exact double equality: a value that differs only by rounding still counts as a
            // change and raises notifications.
            if (_transitionDuration.Equals(value))
                return;
            _transitionDuration = value;
            OnPropertyChanged();
            // TransitionSpeed has no field of its own, so it must be raised whenever the duration
            // moves.
            OnPropertyChanged(nameof(TransitionSpeed));
        }
    }

    /// <summary>
    /// Friendly speed preset derived from <see cref="TransitionDuration"/>. Not serialized - the
    /// duration is the source of truth, so settings written before the preset existed load cleanly.
    /// Picking a preset writes <see cref="TransitionDuration"/>; reading it maps the duration back to
    /// the nearest preset.
    /// </summary>
    [JsonIgnore]
    public TransitionSpeed TransitionSpeed
    {
        // Lossy: a stored 0.8 reads as Slow (distance 0.2 against Normal's 0.2; the first preset
        // found at that distance wins), but the stored duration stays 0.8 until a preset is
        // picked.
        get => TransitionSpeeds.Closest(TransitionDuration);
        set => TransitionDuration = TransitionSpeeds.Seconds(value);
    }

    // MARK: - Playback settings

    /// <summary>
    /// Default duration for each image in seconds
    /// </summary>
    public double DefaultDuration { get; set; } = 5.0;

    /// <summary>
    /// Whether to auto-advance to the next image
    /// </summary>
    public bool AutoAdvance { get; set; } = true;

    /// <summary>
    /// Whether to loop the slideshow when it reaches the end
    /// </summary>
    public bool LoopSlideshow { get; set; } = true;

    private bool _reshuffleOnLoop = false;

    /// <summary>
    /// Whether to reshuffle playlist on each loop
    /// </summary>
    public bool ReshuffleOnLoop
    {
        get => _reshuffleOnLoop;
        set
        {
            // Unlike TransitionStyle, this setter raises PropertyChanged even when the value is
            // unchanged.
            _reshuffleOnLoop = value;
            OnPropertyChanged();
        }
    }

    // MARK: - Display settings

    private string _backgroundColor = "black"; // Default background color

    /// <summary>
    /// Background color for images (e.g., "black", "white", "transparent")
    /// </summary>
    public string BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            _backgroundColor = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Plain auto-property, so changes raise no PropertyChanged.
    /// </summary>
    public SlideshowImageSource ImageSource { get; set; } = SlideshowImageSource.EntireFolder;

    private ImageScalingMode _imageScaling = ImageScalingMode.FitToScreen;

    /// <summary>
    /// How fully-zoomed images are scaled to fit the display
    /// </summary>
    public ImageScalingMode ImageScaling
    {
        get => _imageScaling;
        set
        {
            _imageScaling = value;
            OnPropertyChanged();
        }
    }

    private bool _showImageInfo = true;

    /// <summary>
    /// Whether to show image information (path, index, etc.) while a photo is on screen. Follows the
    /// photo: shown during the timer countdown, hidden while it's paused or a note is being edited.
    /// Presentation windows only - the control window keeps its own filename header (that's what the
    /// "controls show filename" setting is about).
    /// </summary>
    public bool ShowImageInfo
    {
        get => _showImageInfo;
        set
        {
            _showImageInfo = value;
            OnPropertyChanged();
        }
    }

    private bool _alwaysShowImageInfo = false;

    /// <summary>
    /// When true, the image info and note stay visible for the whole slideshow regardless of
    /// pause / timer state.
    /// </summary>
    public bool AlwaysShowImageInfo
    {
        get => _alwaysShowImageInfo;
        set
        {
            _alwaysShowImageInfo = value;
            OnPropertyChanged();
        }
    }
    private FileDisplayFormat _fileDisplayFormat = FileDisplayFormat.ParentPlusFilename;

    /// <summary>
    /// How image names are displayed in slideshow info and control panel
    /// </summary>
    public FileDisplayFormat FileDisplayFormat
    {
        get => _fileDisplayFormat;
        set
        {
            _fileDisplayFormat = value;
            OnPropertyChanged();
        }
    }

    // MARK: - Control window settings

    /// <summary>
    /// Whether to show the progress bar in the control window
    /// </summary>
    public bool ShowProgress { get; set; } = true;

    /// <summary>
    /// Seconds of mouse inactivity before the primary window's control panel fades. Separate from
    /// the control window's own auto-hide, which is fixed: the control window is a utility you
    /// drive, so it doesn't vanish.
    /// </summary>
    public double ControlHideDelay { get; set; } = 5.0;

    /// <summary>
    /// Dictionary of action -> key binding
    /// </summary>
    public Dictionary<SlideshowAction, ShortcutBinding> KeyBindings { get; set; }

    // MARK: - Startup behavior

    /// <summary>
    /// Whether to always start slideshow in fullscreen mode
    /// </summary>
    public bool AlwaysStartFullScreen { get; set; } = true;

    /// <summary>
    /// Size of the presentation windows' control panel (buttons, fonts, bottom-bar height).
    /// Named ControlSizeValue because ControlSize is a pre-existing enum type.
    /// </summary>
    public ControlSize ControlSizeValue { get; set; } = ControlSize.Medium;

    private double _controlOpacity = 0.4; // Default 40%

    /// <summary>
    /// Opacity of the control panel in the slideshow (0.2 to 1.0, where 1.0 is fully opaque)
    /// </summary>
    public double ControlOpacity
    {
        get => _controlOpacity;
        set
        {
            _controlOpacity = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether to prevent zooming out past 1x (100%)
    /// </summary>
    public bool PreventZoomOutPast1x { get; set; } = true;

    /// <summary>
    /// Whether to show the countdown timer in the control window
    /// </summary>
    public bool ShowTimer { get; set; } = false;

    /// <summary>
    /// Whether to limit slideshows to the number of connected monitors (1 per monitor max)
    /// When true, only the primary slideshow is available if there's only one monitor.
    /// When false, all slideshows render on the primary monitor (for testing/development).
    /// </summary>
    public bool LimitSlideshowsToMonitorCount { get; set; } = true;
    /// <summary>
    /// Default sort mode for new slideshows
    /// </summary>
    public SortMode DefaultSortMode { get; set; } = SortMode.Random;

    /// <summary>
    /// Sort mode for non-primary (secondary) slideshows.
    /// </summary>
    public SortMode SecondarySlideshowSortMode { get; set; } = SortMode.Random;

    /// <summary>
    /// Whether secondary (non-primary) slideshows start paused when created.
    /// The primary slideshow always autoplays.
    /// </summary>
    public bool SecondarySlideshowStartsPaused { get; set; } = false;

    /// <summary>
    /// Whether to zoom in/out with mouse scroll wheel centered at cursor position
    /// </summary>
    public bool EnableScrollToZoom { get; set; } = true;

    /// <summary>
    /// Sensitivity for scroll wheel zoom (higher values = faster zoom)
    /// </summary>
    public double ScrollZoomSensitivity { get; set; } = 0.01; // Default sensitivity
    /// <summary>
    /// Whether to enable smart zoom (detail zoom toggle)
    /// </summary>
    public bool EnableSmartZoom { get; set; } = true;

    private double _smartZoomLevel = 2.0;

    /// <summary>
    /// Zoom level (multiplier on fit-to-view) for detail zoom, clamped to 1.5–4.
    /// </summary>
    public double SmartZoomLevel
    {
        get => _smartZoomLevel;
        // Out-of-range values, including ones read from JSON, are clamped silently; 5.0 is stored
        // as 4.0 and 1.0 as 1.5. A NaN passes through Math.Clamp unchanged.
        set => _smartZoomLevel = Math.Clamp(value, 1.5, 4.0);
    }

    /// <summary>
    /// Whether to include video files in the slideshow.
    /// </summary>
    public bool IncludeVideos { get; set; } = true;

    /// <summary>
    /// Preferred video player: "system_default" or "slideshow_internal"
    /// </summary>
    public string PreferredVideoPlayer { get; set; } = "system_default";

    /// <summary>
    /// How videos are included in mixed folders
    /// </summary>
    public VideoInclusionMode VideoInclusionMode { get; set; } = VideoInclusionMode.AlwaysInclude;

    /// <summary>
    /// Path to settings file
    /// </summary>
    private static string SettingsPath => EngineServices.RoamingAppDataPath("slideshow_settings.json");

    // MARK: - Constructor

    public SlideshowSettings()
    {
        // A file that omits KeyBindings keeps these defaults; an explicit null replaces them and
        // is repaired in Load.
        KeyBindings = GetDefaultKeyBindings();
    }

    // MARK: - Default Key Bindings

    private static Dictionary<SlideshowAction, ShortcutBinding> GetDefaultKeyBindings()
    {
        // A new dictionary on every call, so editing one settings instance's bindings never alters
        // another's defaults.
        return new Dictionary<SlideshowAction, ShortcutBinding>
        {
            { SlideshowAction.ToggleFullScreen, new ShortcutBinding(Key.F, ModifierKeys.Control) },            // Ctrl+F
            { SlideshowAction.StartStop, new ShortcutBinding(Key.Space, ModifierKeys.None) },                 // Space
            { SlideshowAction.NextImage, new ShortcutBinding(Key.Right, ModifierKeys.None) },                 // Right arrow
            { SlideshowAction.PreviousImage, new ShortcutBinding(Key.Left, ModifierKeys.None) },              // Left arrow
            { SlideshowAction.IncreaseInterval, new ShortcutBinding(Key.OemCloseBrackets, ModifierKeys.Control) }, // Ctrl+]
            { SlideshowAction.DecreaseInterval, new ShortcutBinding(Key.OemOpenBrackets, ModifierKeys.Control) },  // Ctrl+[
            { SlideshowAction.ToggleSortMode, new ShortcutBinding(Key.R, ModifierKeys.None) },                // R
            { SlideshowAction.ToggleTransitions, new ShortcutBinding(Key.T, ModifierKeys.None) },             // T
            { SlideshowAction.ZoomIn, new ShortcutBinding(Key.OemPlus, ModifierKeys.Control) },                // Ctrl+=
            { SlideshowAction.ZoomOut, new ShortcutBinding(Key.OemMinus, ModifierKeys.Control) },              // Ctrl+-
            { SlideshowAction.ResetZoom, new ShortcutBinding(Key.D0, ModifierKeys.Control) },                  // Ctrl+0
            { SlideshowAction.Exit, new ShortcutBinding(Key.Escape, ModifierKeys.None) },                      // Esc
            { SlideshowAction.MoveToTrash, new ShortcutBinding(Key.Delete, ModifierKeys.None) }                // Delete
        };
    }

    /// <summary>
    /// Reset all settings to default values
    /// </summary>
    public void ResetToDefaults()
    {
        Console.WriteLine("[SlideshowSettings] Resetting to defaults...");
        
        DefaultDuration = 5.0;
        // Style is set before duration; both setters raise TransitionSpeed, and the last
        // notification sees the final Normal value.
        TransitionStyle = TransitionStyle.CrossFade;
        TransitionDuration = TransitionSpeeds.Seconds(TransitionSpeed.Normal);
        AutoAdvance = true;
        LoopSlideshow = true;
        ReshuffleOnLoop = false;
        BackgroundColor = "black";
        ImageScaling = ImageScalingMode.FitToScreen;
        ImageSource = SlideshowImageSource.EntireFolder;
        ShowImageInfo = true;
        AlwaysShowImageInfo = false;
        FileDisplayFormat = FileDisplayFormat.ParentPlusFilename;
        ShowProgress = true;
        ControlHideDelay = 5.0;
        
        // Replaces the dictionary reference; KeyBindings raises no change notification, so holders
        // of the old dictionary keep seeing the old bindings.
        KeyBindings = GetDefaultKeyBindings();

        AlwaysStartFullScreen = true;
        ControlSizeValue = ControlSize.Medium;
        ControlOpacity = 0.4;
        PreventZoomOutPast1x = true;
        ShowTimer = false;
        DefaultSortMode = SortMode.Random;
        SecondarySlideshowSortMode = SortMode.Random;
        SecondarySlideshowStartsPaused = false;
        LimitSlideshowsToMonitorCount = true;
        EnableScrollToZoom = true;
        ScrollZoomSensitivity = 0.01; // Reset to default
        
        EnableSmartZoom = true;
        // Goes through the clamp, which leaves 2.0 unchanged.
        SmartZoomLevel = 2.0;
        
        IncludeVideos = true;
        PreferredVideoPlayer = "system_default";
        VideoInclusionMode = VideoInclusionMode.AlwaysInclude;

        Console.WriteLine("[SlideshowSettings] Reset complete");
    }

    public void ResetKeyBindingsToDefaults()
    {
        Console.WriteLine("[SlideshowSettings] Resetting key bindings to defaults...");
        KeyBindings = GetDefaultKeyBindings();
        Console.WriteLine("[SlideshowSettings] Key bindings reset complete");
    }

    // MARK: - Load/Save

    /// <summary>
    /// Load settings from disk, or return defaults if not found or the file can't be read.
    /// </summary>
    public static SlideshowSettings Load()
    {
        Console.WriteLine($"[SlideshowSettings] Loading from: {SettingsPath}");

        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // Deserialize runs every property setter, so the SmartZoomLevel clamp and the
                // change notifications also fire during loading.
                var settings = JsonSerializer.Deserialize<SlideshowSettings>(json);

                if (settings != null)
                {
                    // If KeyBindings is null (old settings file), use defaults
                    if (settings.KeyBindings == null)
                    {
                        // A file can hold "KeyBindings": null; without this, callers would meet a
                        // null dictionary.
                        settings.KeyBindings = GetDefaultKeyBindings();
                    }

                    // Runs after deserialization so that it can overwrite the default CrossFade
                    // style left in place when the file has no TransitionStyle key.
                    MigrateLegacyTransitionToggle(json, settings);

                    Console.WriteLine($"[SlideshowSettings] Loaded successfully - Duration: {settings.DefaultDuration}s, ControlSize: {settings.ControlSizeValue}, ScrollZoomSensitivity: {settings.ScrollZoomSensitivity}");
                    return settings;
                }

                // The literal JSON null deserializes to null and falls back to defaults without
                // logging.
                return new SlideshowSettings();
            }
            else
            {
                Console.WriteLine("[SlideshowSettings] Settings file not found, using defaults");
                return new SlideshowSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SlideshowSettings] Error loading: {ex.Message}");
            // Any read or parse failure yields defaults. The broken file is left on disk and is
            // overwritten at the next Save.
            return new SlideshowSettings();
        }
    }

    /// <summary>
    /// Supports settings files written by an older build. <c>EnableTransitions</c> was a boolean
    /// behind a checkbox; it's now the <see cref="TransitionStyle"/> enum (<c>TransitionStyle</c>).
    /// If the modern key is absent, map the old boolean onto the closest style. Writes under the
    /// modern key on next <see cref="Save"/>.
    /// </summary>
    public static void MigrateLegacyTransitionToggle(string json, SlideshowSettings settings)
    {
        // No-op on empty input or a null target, so it is safe to call on any loaded text.
        if (string.IsNullOrWhiteSpace(json) || settings is null)
            return;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return;

            // The mere presence of the modern key wins, whatever its value, so an old boolean left
            // next to it is ignored.
            if (root.TryGetProperty("TransitionStyle", out _))
                return;

            // Only true JSON booleans are honoured; "true" as a string or 1 leaves the style
            // untouched.
            if (root.TryGetProperty("EnableTransitions", out var legacy)
                && (legacy.ValueKind == JsonValueKind.True || legacy.ValueKind == JsonValueKind.False))
            {
                settings.TransitionStyle = legacy.GetBoolean() ? TransitionStyle.CrossFade : TransitionStyle.None;
            }
        }
        catch (JsonException)
        {
            // Malformed file: leave the loaded settings as they are.
        }
    }

    /// <summary>
    /// Save current settings to disk. Write failures are logged, not thrown.
    /// </summary>
    public void Save()
    {
        Console.WriteLine($"[SlideshowSettings] Saving to: {SettingsPath}");
        Console.WriteLine($"[SlideshowSettings] Current values - Duration: {DefaultDuration}s, ControlSize: {ControlSizeValue}, ScrollZoomSensitivity: {ScrollZoomSensitivity}");

        try
        {
            // GetDirectoryName can return null for a root path; in that case the write is
            // attempted without creating a directory.
            var directory = Path.GetDirectoryName(SettingsPath);
            if (directory is not null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var options = new JsonSerializerOptions { WriteIndented = true };
            // EnableTransitions and TransitionSpeed are JsonIgnore, so only TransitionStyle and
            // TransitionDuration reach the file.
            var json = JsonSerializer.Serialize(this, options);
            // Overwrites in place; a failure partway through can leave a truncated file, which
            // Load then treats as unreadable and replaces with defaults.
            File.WriteAllText(SettingsPath, json);

            Console.WriteLine("[SlideshowSettings] Saved successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SlideshowSettings] Error saving: {ex.Message}");
        }
    }

    // MARK: - INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
