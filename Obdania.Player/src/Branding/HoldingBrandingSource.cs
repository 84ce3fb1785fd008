using System;

namespace Obdania.Branding;

/// <summary>
/// A snapshot of the customer branding to show on the player's holding screen —
/// the bundle's own name, with the client's brand profile as a fallback.
/// </summary>
public readonly struct HoldingBrandingSnapshot
{
    /// <summary>
    /// LogoPath null means show no logo; EffectiveName is shown as given.
    /// </summary>
    public HoldingBrandingSnapshot(string effectiveName, string? logoPath)
    {
        this.EffectiveName = effectiveName;
        this.LogoPath = logoPath;
    }

    public string EffectiveName { get; }

    public string? LogoPath { get; }
}

/// <summary>
/// A wiring point, set at startup: the player provides a way for the holding
/// screen to learn the bundle's own branding at the moment it needs it.
/// </summary>
public static class HoldingBrandingSource
{
    /// <summary>
    /// Supplies the branding to show right now, or <c>null</c> if there is none.
    /// </summary>
    public static Func<HoldingBrandingSnapshot?>? Provider { get; set; }

    /// <summary>
    /// Notified with a short message whenever the customer's logo could not be
    /// shown. Purely diagnostic — the holding screen still renders without it.
    /// </summary>
    public static Action<string>? LogFailure { get; set; }
}
