using Fennotec.DisplayEngine.Bundles;
using Obdania.Branding;
using Obdania.Presets;

namespace Obdania.Services;

/// <summary>Turns the shell's own branding into a <see cref="BundleBrandingRequest"/> for the
/// display engine, so engine code only ever sees its own engine types.</summary>
public static class BundleBrandingFactory
{
    /// <summary>Reads the process-wide shell values, the same ones the tray menu and Settings show.
    /// Returns null when no shell branding is configured.</summary>
    public static BundleBrandingRequest? FromCurrentShellBranding()
    {
        if (!ShellBranding.IsConfigured)
            return null;

        // Cloned so later changes to the shared branding can't alter the values copied into the
        // request.
        var branding = ShellBranding.Current.Clone();
        return new BundleBrandingRequest
        {
            DisplayName = branding.DisplayName,
            LogoSourcePath = ShellBranding.LogoPath,
            ShowOnHolding = branding.ShowOnHoldingScreen,
            Overlay = new BundleBrandOverlayRequest
            {
                Enabled = branding.Overlay.Enabled,
                Corner = PresetMapper.EngineCornerFor(branding.Overlay.Corner),
                SizePercent = branding.Overlay.SizePercent,
                Opacity = branding.Overlay.Opacity,
                MarginPercent = branding.Overlay.MarginPercent,
            },
        };
    }
}
