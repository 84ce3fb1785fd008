using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// The settings for the collage slideshow, persisted to AppData. The engine reads the
/// same file when it builds a wall.
/// </summary>
public class CollageSlideshowSettings
{
    // 2 minimum keeps bin-packing meaningful (1 column == vertical stack); 8 maximum is a
    // cap, not a technical wall.
    public const int FlowMinColumns = 2;
    public const int FlowMaxColumns = 8;
    // Range of the user's column-count adjustment.
    public const int FlowColumnAdjustmentMin = -6;
    public const int FlowColumnAdjustmentMax = 6;
    // Target column width in px that the effective column count divides out.
    public const double FlowTargetColumnWidth = 400;
    /// <summary>
    /// Nothing in this class reads the target row height; it is kept beside the column width as a
    /// matching constant.
    /// </summary>
    public const double FlowTargetRowHeight = 400;
    // Scroll speed bounds and default, in px/sec.
    public const double FlowScrollSpeedMin = 6;
    public const double FlowScrollSpeedMax = 72;
    public const double FlowScrollSpeedDefault = 18;
    public const double FlowScrollPointerPauseMin = 0;
    public const double FlowScrollPointerPauseMax = 5;
    public const double FlowScrollPointerPauseDefault = 0.5;

    // The rounded count of target-width columns plus the user's adjustment, clamped to
    // [FlowMinColumns, FlowMaxColumns]; a non-positive width gives the minimum.
    public static int EffectiveFlowColumnCount(double width, int adjustment, double targetWidth = FlowTargetColumnWidth)
    {
        if (width <= 0) return FlowMinColumns;
        // For example, a 1920 px width gives round(4.8) = 5, and an adjustment of -4 gives 1,
        // which is then raised to 2. Math.Round rounds halves to even, so 1000 px gives round(2.5)
        // = 2, not 3.
        var raw = (int)Math.Round(width / targetWidth) + adjustment;
        // The ±6 adjustment range is wider than the 2..8 span, so an extreme adjustment always
        // lands on a bound.
        return Math.Min(FlowMaxColumns, Math.Max(FlowMinColumns, raw));
    }

    /// <summary>The scroll-settings panel's four speed states, not a free
    /// numeric slider.</summary>
    public static readonly (string Label, double Speed)[] FlowScrollSpeedPresets =
    {
        ("Slow", 9),
        ("Normal", FlowScrollSpeedDefault),
        ("Fast", 36),
        ("Faster", 64),
    };

    public static readonly (string Label, double Seconds)[] FlowScrollPointerPausePresets =
    {
        ("Never", 0),
        ("Brief", FlowScrollPointerPauseDefault),
        ("Standard", 2),
        ("Long", 5),
    };

    /// <summary>
    /// Ties go to the earlier preset, because only a strictly closer one replaces the current best.
    /// For example, 13.5 is equally far from 9 and 18, so it reads "Slow". A NaN speed compares
    /// false everywhere and gives the first label.
    /// </summary>
    public static string NearestScrollSpeedPreset(double speed)
    {
        // The preset arrays are never empty, so index 0 is always a valid starting point.
        var best = FlowScrollSpeedPresets[0];
        foreach (var preset in FlowScrollSpeedPresets)
            if (Math.Abs(preset.Speed - speed) < Math.Abs(best.Speed - speed))
                best = preset;
        return best.Label;
    }

    /// <summary>
    /// This uses the same rule as the speed lookup: ties resolve to the earlier, shorter pause.
    /// </summary>
    public static string NearestPointerPausePreset(double seconds)
    {
        var best = FlowScrollPointerPausePresets[0];
        foreach (var preset in FlowScrollPointerPausePresets)
            if (Math.Abs(preset.Seconds - seconds) < Math.Abs(best.Seconds - seconds))
                best = preset;
        return best.Label;
    }

    /// <summary>Clamps a stored/decoded pause to its declared bounds; NaN falls back to
    /// the default.</summary>
    public static double ClampPointerPause(double seconds)
    {
        // NaN fails every comparison, so Math.Min/Max would not remove it; the check comes first.
        // Infinities clamp to the bounds.
        if (double.IsNaN(seconds)) return FlowScrollPointerPauseDefault;
        return Math.Min(FlowScrollPointerPauseMax, Math.Max(FlowScrollPointerPauseMin, seconds));
    }

    /// <summary>Whether auto-scroll is held rather than advancing -- either a
    /// tile interaction within its cooldown, or a pointer move within the configured
    /// pause. <paramref name="pointerPauseSeconds"/> of 0 (the "Never" preset) opts out
    /// of only the pointer rule, never the separate tile rule.</summary>
    public static bool ScrollHeldByInteraction(double sinceTileInteraction, double sincePointerMove,
        double pointerPauseSeconds, double tileCooldownSeconds)
    {
        // The tile cooldown is checked first and on its own, so "Never" cannot release a hold
        // caused by a tile.
        if (sinceTileInteraction < tileCooldownSeconds) return true;
        if (pointerPauseSeconds > 0 && sincePointerMove < pointerPauseSeconds) return true;
        return false;
    }

    /// <summary>
    /// With the string enum converter these are stored as names, and an unknown name makes the
    /// whole Load fall back to defaults.
    /// </summary>
    public FlowWeightMode FlowWeightMode { get; set; }
    public FlowOrientation FlowOrientation { get; set; }
    /// <summary>
    /// The stored adjustment is not clamped on load; EffectiveFlowColumnCount still bounds the
    /// resulting column count.
    /// </summary>
    public int FlowColumnAdjustment { get; set; }
    public bool FlowAutoCycleTiles { get; set; }

    [JsonIgnore] private static string DefaultSettingsPath => EngineServices.RoamingAppDataPath("collage_settings.json");

    /// <summary>Test seam only: points the settings file at a temp file, never the
    /// user's real AppData.</summary>
    internal static string? SettingsPathOverride;

    [JsonIgnore] private static string SettingsPath => SettingsPathOverride ?? DefaultSettingsPath;

    /// <summary>The layout a collage profile comes up in when it doesn't name one --
    /// the collage's own settings, separate from any display's.</summary>
    public CollageLayout DefaultLayout { get; set; } = CollageLayout.Flow;

    /// <summary>Dwell per cut, in seconds: how long each swap holds before the next one
    /// runs.</summary>
    public double ImageChangeInterval { get; set; } = 4;

    /// <summary>When on, the engine varies the layout every <see cref="VariedLayoutInterval"/>
    /// seconds.</summary>
    public bool ShuffleVariedLayout { get; set; } = true;

    /// <summary>How long a collage holds one layout before the engine next varies it,
    /// when a varied layout is on.</summary>
    public double VariedLayoutInterval { get; set; } = 60;

    /// <summary>
    /// Desktop hover menu and the non-flow Zoom control. Default <c>true</c>.
    /// </summary>
    public bool ShowTileHoverControls { get; set; } = true;

    /// <summary>
    /// How many tiles change per flow swap.
    /// </summary>
    public int FlowTilesPerChange { get; set; } = 2;

    /// <summary>
    /// Stagger the tiles that do swap, instead of flipping them together.
    /// </summary>
    public bool FlowStaggerSwaps { get; set; } = true;

    /// <summary>
    /// At either end of the flow order, continue onto the other end -- off, the run
    /// simply stops there instead.
    /// </summary>
    public bool FlowInfiniteScroll { get; set; } = true;

    /// <summary>
    /// Scroll both ways along a rail.
    /// </summary>
    public bool FlowScrollBidirectional { get; set; } = true;

    /// <summary>
    /// Scroll speed in px/sec (6-72).
    /// </summary>
    public double FlowScrollSpeed { get; set; } = FlowScrollSpeedDefault;

    /// <summary>Seconds after a pointer move before auto-scroll resumes; 0 = off.</summary>
    public double FlowScrollPointerPause { get; set; } = FlowScrollPointerPauseDefault;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static CollageSlideshowSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<CollageSlideshowSettings>(json, JsonOptions);
                if (settings is not null)
                {
                    // Speed and pause are the only fields clamped on load. A stored NaN speed
                    // survives Math.Min/Max, unlike the pause, which has its own NaN check.
                    settings.FlowScrollSpeed = Math.Min(FlowScrollSpeedMax, Math.Max(FlowScrollSpeedMin, settings.FlowScrollSpeed));
                    settings.FlowScrollPointerPause = ClampPointerPause(settings.FlowScrollPointerPause);
                    return settings;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CollageSlideshowSettings] Error loading: {ex.Message}");
        }
        // Never returns null and never throws; any failure gives fresh defaults and does not touch
        // the file.
        return new CollageSlideshowSettings();
    }

    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath);
            if (directory is not null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The file is overwritten in place rather than through a temporary file, and the
            // engine reads this same file.
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CollageSlideshowSettings] Error saving: {ex.Message}");
        }
    }
}
