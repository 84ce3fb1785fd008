using Fennotec.DisplayEngine.Abstractions;

namespace Obdania.EngineHost;

/// <summary>
/// Runs once per shell process, strictly before any <c>SlideshowRunner.Start</c>
/// call, replacing the engine's null service defaults.
/// </summary>
public static class ShellEngineComposition
{
    public static void Install()
    {
        // Set first, so the engine's data folder matches the one the config, branding and error
        // log use.
        EngineServices.AppDataFolderName = Obdania.Branding.BrandProfile.Current.StorageFolderName;
        EngineServices.Entitlements = new LicensedEntitlementProvider();
        EngineServices.Analytics = new NoOpAnalyticsSink();
        EngineServices.Settings = new ShellSettingsProvider();
        EngineServices.Shell = new ObdaniaHostShell();
    }
}
