/*
 * Plain data holders for branding a bundle. The request types carry what the caller supplies: a
 * display name, a logo source path, a holding flag and overlay settings. The read types carry what
 * came back from a bundle, with the logo kept as both a relative and an absolute path. Both
 * overlay classes default to the bottom-right corner, 6 size percent, 0.6 opacity and 2 margin
 * percent.
 */
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleBrandingRequest
{
    public string? DisplayName { get; set; }
    public string? LogoSourcePath { get; set; }
    public bool ShowOnHolding { get; set; }
    public BundleBrandOverlayRequest? Overlay { get; set; }
}

public sealed class BundleBrandOverlayRequest
{
    public bool Enabled { get; set; }
    /// <summary>
    /// The four defaults here match the read-side overlay below, so a missing setting means the
    /// same thing on either side.
    /// </summary>
    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomRight;
    public double SizePercent { get; set; } = 6;
    public double Opacity { get; set; } = 0.6;
    public double MarginPercent { get; set; } = 2;
}

/// <summary>
/// Branding read from a bundle. The logo's absolute path is set only when the file is present.
/// </summary>
public sealed class BundleBranding
{
    public string? DisplayName { get; set; }
    public string? LogoAssetRelativePath { get; set; }
    public string? LogoAbsolutePath { get; set; }
    public bool Holding { get; set; }
    public BundleBrandOverlay? Overlay { get; set; }
}

public sealed class BundleBrandOverlay
{
    public bool Enabled { get; set; }
    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomRight;
    public double SizePercent { get; set; } = 6;
    public double Opacity { get; set; } = 0.6;
    public double MarginPercent { get; set; } = 2;
}
