using System.IO;

namespace Obdania.Configuration;

/// <summary>
/// Where the customer branding lives. Every value is computed when read, so
/// nothing here reads the brand profile before the shell has loaded it.
/// </summary>
public static class BrandingPaths
{
    /// <summary>The brand's folder under %AppData%, beside config.json; the logo is stored below it.</summary>
    public static string StorageFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Obdania.Branding.BrandProfile.Current.StorageFolderName);

    public static string BrandingFile => Path.Combine(StorageFolder, "branding.json");

    /// <summary>
    /// True for a path that stays inside the storage folder, such as <c>branding/logo.png</c>:
    /// not blank, not rooted, and with no <c>..</c> step.
    /// </summary>
    public static bool IsSafeRelativeLogoPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && !Path.IsPathRooted(path)
        && !path.Split('/', '\\').Contains("..");
}

/// <summary>The corner the logo mark sits in, stored in branding.json.</summary>
public enum OverlayCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>The logo as a fixed corner mark over the slideshow.</summary>
public sealed class BrandOverlayConfig
{
    public bool Enabled { get; set; }

    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomRight;

    /// <summary>The mark's size as a percentage of the screen.</summary>
    public double SizePercent { get; set; } = 12;

    public double Opacity { get; set; } = 0.6;

    public double MarginPercent { get; set; } = 2;

    /// <summary>
    /// Keeps each value within the branding panel's slider bounds; a value that
    /// is not a finite number goes back to its default.
    /// </summary>
    public void Clamp()
    {
        var defaults = new BrandOverlayConfig();
        SizePercent = Bound(SizePercent, 3, 15, defaults.SizePercent);
        Opacity = Bound(Opacity, 0.15, 1, defaults.Opacity);
        MarginPercent = Bound(MarginPercent, 1, 5, defaults.MarginPercent);
    }

    private static double Bound(double value, double min, double max, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

public interface IBrandingStore
{
    CustomerBranding Load();

    void Save(CustomerBranding branding);
}
