using System.Text.Json.Serialization;

namespace Obdania.Configuration;

/// <summary>
/// Persisted per-venue presentation: display name, uploaded logo reference,
/// and the <em>on-screen logo overlay</em> (position, size, opacity). Pure
/// data on purpose.
/// </summary>
public sealed class CustomerBranding
{
    /// <summary>
    /// Written to disk but never checked on load.
    /// </summary>
    public int Version { get; set; } = 1;

    public string? DisplayName { get; set; }

    /// <summary>
    /// Relative path of the uploaded logo inside <see cref="BrandingPaths.StorageFolder"/>
    /// (<c>branding/logo.png</c>); null = no logo.
    /// </summary>
    public string? LogoFile { get; set; }

    public string? LogoOriginalName { get; set; }

    public bool ShowOnHoldingScreen { get; set; } = true;

    public bool ShowOnControlWindow { get; set; } = true;

    /// <summary>
    /// "Branding on the slideshow": the logo as a fixed corner overlay over
    /// the slideshow surfaces.
    /// </summary>
    public BrandOverlayConfig Overlay { get; set; } = new();

    /// <summary>
    /// Whether a display name or a logo is set.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => DisplayName is not null || LogoFile is not null;

    /// <summary>Trim and drop unsafe logo names (defence against hand edits).</summary>
    public CustomerBranding Normalised()
    {
        // Blank or whitespace-only values become null rather than an empty string.
        DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName.Trim();
        LogoOriginalName = string.IsNullOrWhiteSpace(LogoOriginalName) ? null : LogoOriginalName.Trim();
        if (!BrandingPaths.IsSafeRelativeLogoPath(LogoFile))
        {
            // An unsafe path is dropped, not repaired; the branding then counts as having no logo.
            LogoFile = null;
        }
        // JSON "overlay": null would otherwise leave Overlay null.
        Overlay ??= new BrandOverlayConfig();
        Overlay.Clamp();
        return this;
    }

    public void AdoptLogo(string relativePath, string originalName)
    {
        // A first-ever logo for this brand turns the overlay on by default; an
        // existing brand's logo swap leaves the operator's own overlay setting
        // alone (their choice of corner/size/opacity survives).
        bool firstLogo = LogoFile is null;
        LogoFile = relativePath;
        LogoOriginalName = originalName;
        Overlay ??= new BrandOverlayConfig();
        if (firstLogo)
        {
            Overlay.Enabled = true;
        }
    }

    public void ClearLogo()
    {
        LogoFile = null;
        LogoOriginalName = null;
        Overlay ??= new BrandOverlayConfig();
        // Clearing the logo also turns the overlay off, so a later first logo turns it back on.
        Overlay.Enabled = false;
    }

    /// <summary>
    /// Deep copy, so a panel draft can diverge from the live record until Save
    /// without mutating the one written to disk behind its back.
    /// </summary>
    public CustomerBranding Clone() => new()
    {
        Version = Version,
        DisplayName = DisplayName,
        LogoFile = LogoFile,
        LogoOriginalName = LogoOriginalName,
        ShowOnHoldingScreen = ShowOnHoldingScreen,
        ShowOnControlWindow = ShowOnControlWindow,
        Overlay = new BrandOverlayConfig
        {
            Enabled = Overlay?.Enabled ?? false,
            Corner = Overlay?.Corner ?? OverlayCorner.BottomRight,
            SizePercent = Overlay?.SizePercent ?? 12,
            Opacity = Overlay?.Opacity ?? 0.6,
            MarginPercent = Overlay?.MarginPercent ?? 2,
        },
    };
}
