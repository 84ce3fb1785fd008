using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Obdania.Branding;

/// <summary>
/// Customer-coloured service branding for the player UI.
///
/// This is deliberately a small type because a product family may
/// be sold by more than one customer. Add branding here first; do not
/// scatter product names and colours through windows.
/// </summary>
public sealed class BrandProfile
{
    /// <summary>Visible product/customer name, shown on the player's holding screen in the absence of a bundle's own branding.</summary>
    public string Name { get; init; } = "Obdania";

    /// <summary>Folder name under LocalAppData. Letters, digits and - . only.</summary>
    public string StorageFolderName { get; init; } = "Obdania";

    /// <summary>
    /// Copied into application resources only by ApplyAccentToApplicationResources; changing
    /// Current later needs another call to take effect.
    /// </summary>
    public Color Accent { get; init; } = Color.FromRgb(0xC8, 0xA1, 0x5A);

    public string IconUri { get; init; } = "pack://application:,,,/Branding/obdania.ico";

    public string HoldingLine { get; init; } = "Waiting for photos";

    public string OnboardingHeadline { get; init; } = "Choose the photos for this service.";

    public string OnboardingBody { get; init; } =
        "Pick the folder the family's photos are in. Everything inside it, including folders inside it, will be shown.";

    public string DefaultPresetId { get; init; } = "photo-wall";

    /// <summary>
    /// Default per-preset timing, in seconds, keyed by preset id.
    /// </summary>
    public IReadOnlyDictionary<string, double> DefaultTimings { get; init; }
        = new Dictionary<string, double>();

    /// <summary>
    /// Process-wide and settable, so set it before windows read it: HoldingWindow copies Name and
    /// HoldingLine once, in its constructor.
    /// </summary>
    public static BrandProfile Current { get; set; } = new();

    /// <summary>
    /// Refreshes accent resources after global branding changes.
    /// </summary>
    public static void ApplyAccentToApplicationResources(Application app)
    {
        // Frozen so the shared resource brush can be used from any thread and cannot be changed
        // after being published.
        var accentBrush = new SolidColorBrush(Current.Accent);
        accentBrush.Freeze();
        // Both the colour and a brush are published under separate keys for XAML that needs either
        // form.
        app.Resources["AccentColor"] = Current.Accent;
        app.Resources["Accent"] = accentBrush;
    }
}
