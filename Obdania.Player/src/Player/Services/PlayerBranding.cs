using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Obdania.Branding;

namespace Obdania.Player.Services;

/// <summary>
/// Manifest branding → the two existing rendering paths. Pure mapping.
/// </summary>
public static class PlayerBranding
{
    /// <summary>
    /// The slideshow's own brand overlay settings from the manifest switch; null when the
    /// manifest doesn't turn it on — absence stays non-fatal.
    /// </summary>
    public static BrandOverlaySettings? OverlayFor(BundleBranding? branding)
    {
        var overlay = branding?.Overlay;
        // A missing branding block, a missing overlay, or a disabled overlay all yield null rather
        // than an error.
        if (overlay is null || !overlay.Enabled) return null;
        return new BrandOverlaySettings
        {
            Enabled = true,
            ImagePath = branding!.LogoAbsolutePath,
            Corner = overlay.Corner,
            SizePercent = overlay.SizePercent,
            Opacity = overlay.Opacity,
            MarginPercent = overlay.MarginPercent,
        };
    }

    /// <summary>Holding-screen model from the manifest; null when the holding screen should stay undecorated.</summary>
    public static HoldingBrandingSnapshot? HoldingFor(BundleBranding? branding, string vendorName)
        => branding is { Holding: true }
            ? new HoldingBrandingSnapshot(branding.DisplayName ?? vendorName, branding.LogoAbsolutePath)
            : null;
}
