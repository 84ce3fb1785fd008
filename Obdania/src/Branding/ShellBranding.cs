using System.IO;
using Obdania.Configuration;
using ErrorLog = Obdania.Diagnostics.ErrorLog;

namespace Obdania.Branding;

/// <summary>
/// The customer branding the shell runs with (branding.json), read by the
/// header, the slideshow overlay, the holding card and the export.
/// </summary>
public static class ShellBranding
{
    private static IBrandingStore? _store;

    /// <summary>Created on first use, after the shell definition has named the storage folder.</summary>
    private static IBrandingStore Store => _store ??= new JsonBrandingStore();

    public static CustomerBranding Current { get; private set; } = new();

    public static event Action? Changed;

    public static bool IsConfigured => Current.IsConfigured;

    public static bool ShowOnControlWindow => IsConfigured && Current.ShowOnControlWindow;

    /// <summary>The customer's name, else the brand's; blank while nothing is configured.</summary>
    public static string EffectiveName =>
        IsConfigured ? Current.DisplayName ?? BrandProfile.Current.Name : string.Empty;

    /// <summary>The stored logo's full path, or null with no logo or a missing file.</summary>
    public static string? LogoPath
    {
        get
        {
            if (Current.LogoFile is not { } file)
            {
                return null;
            }

            var path = Path.GetFullPath(Path.Combine(BrandingPaths.StorageFolder, file));
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>Loads branding.json and hands the holding card its branding.</summary>
    public static void Install()
    {
        HoldingBrandingSource.LogFailure = ErrorLog.WriteLine;
        HoldingBrandingSource.Provider = () => IsConfigured && Current.ShowOnHoldingScreen
            ? new HoldingBrandingSnapshot(EffectiveName, LogoPath)
            : null;
        Refresh();
    }

    /// <summary>Stores the branding and makes a copy of it current.</summary>
    public static void Save(CustomerBranding branding)
    {
        Store.Save(branding);
        Current = branding.Clone();
        Changed?.Invoke();
    }

    public static void Refresh()
    {
        Current = Store.Load();
        Changed?.Invoke();
    }
}
