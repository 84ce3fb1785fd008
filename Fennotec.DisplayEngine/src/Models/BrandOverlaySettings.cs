using System.IO;
using System.Text.Json;
using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Models;

public sealed class BrandOverlaySettings
{
    // Slider bounds; the size floor and ceiling keep the brand mark small.
    public const double MinSizePercent = 3;
    public const double MaxSizePercent = 15;
    public const double MinMarginPercent = 1;
    public const double MaxMarginPercent = 5;
    public const double MinOpacity = 0.15;
    public const double MaxOpacity = 1.0;

    // The settings file lives in the user's roaming AppData, which every interactive test
    // run shares -- so a test driving the Brand picker round-trips the user's REAL overlay
    // settings through Load/Save. Pointing this at a temp file isolates the test. Null in
    // production.
    internal static string? SettingsPathOverride;

    /// <summary>Whether the overlay is on.</summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// No check is made here that the path exists.
    /// </summary>
    public string? ImagePath { get; set; }
    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomRight;

    // Size, opacity and margin clamp on assignment so any read reflects the effective,
    // bounded value -- the slider setter and JSON deserialization both flow through here.
    private double _sizePercent = 6;
    private double _opacity = 0.6;
    private double _marginPercent = 2;

    public double SizePercent {
        get => _sizePercent;
        // Values that are NaN or infinite fall back to the default of 6 rather than to a bound;
        // for example 20 becomes 15 and 1 becomes 3.
        set => _sizePercent = Clamp(value, MinSizePercent, MaxSizePercent, 6);
    }

    public double Opacity {
        get => _opacity;
        set => _opacity = Clamp(value, MinOpacity, MaxOpacity, 0.6);
    }

    public double MarginPercent {
        get => _marginPercent;
        set => _marginPercent = Clamp(value, MinMarginPercent, MaxMarginPercent, 2);
    }

    private static double Clamp(double value, double min, double max, double fallback) {
        // NaN would slip through both range checks below, because comparisons with NaN are always
        // false, so it is caught first.
        if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static string DefaultSettingsPath => EngineServices.RoamingAppDataPath("brand_overlay.json");

    private static string SettingsPath => SettingsPathOverride ?? DefaultSettingsPath;

    /// <summary>
    /// Case-insensitive names let a hand-edited file with different casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Once this is set, Load returns it and never reads the file, so changes on disk are not seen.
    /// </summary>
    public static BrandOverlaySettings? Current { get; set; }

    /// <summary>
    /// Never throws and never returns null: a missing, unreadable or null file gives default
    /// settings, and nothing found on disk is stored in Current.
    /// </summary>
    public static BrandOverlaySettings Load() {
        if (Current is { } current) {
            return current;
        }

        try {
            if (File.Exists(SettingsPath)) {
                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<BrandOverlaySettings>(json, SerializerOptions);
                if (settings is not null) {
                    return settings;
                }
            }
        }
        catch (Exception ex) {
            Console.WriteLine($"[BrandOverlaySettings] Error loading: {ex.Message}");
        }

        return new BrandOverlaySettings();
    }

    public void Save() {
        try {
            var directory = Path.GetDirectoryName(SettingsPath);
            if (directory is not null && !Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(this, SerializerOptions);
            // The file is overwritten in place, so a failure mid-write can leave it partly
            // written; Load then falls back to defaults.
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex) {
            Console.WriteLine($"[BrandOverlaySettings] Error saving: {ex.Message}");
        }
    }

    /// <summary>
    /// The copy goes back through the clamping setters; the values are already in range, so they
    /// come out unchanged.
    /// </summary>
    public BrandOverlaySettings Clone() => new() {
        Enabled = Enabled,
        ImagePath = ImagePath,
        Corner = Corner,
        SizePercent = SizePercent,
        Opacity = Opacity,
        MarginPercent = MarginPercent,
    };
}
