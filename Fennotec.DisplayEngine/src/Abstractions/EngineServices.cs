using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Abstractions;

/// <summary>
/// Composition root for the engine's host contracts. Hosts call the <c>Install</c> methods at startup; the
/// defaults are inert (free-only, no-op analytics, a no-op shell) so the engine type-checks and runs unhosted.
/// </summary>
public static class EngineServices
{
    /// <summary>
    /// The default leaf folder under each Roaming/Local AppData root. Hosts can override this with
    /// <see cref="AppDataFolderName"/>.
    /// </summary>
    public const string DefaultAppDataFolderName = "Rando";

    /// <summary>
    /// The leaf folder under each Roaming/Local AppData root. Defaults to <see cref="DefaultAppDataFolderName"/>.
    /// </summary>
    public static string AppDataFolderName
    {
        // The setter replaces null, empty or whitespace values with the default, so this getter
        // never yields a blank folder name.
        get => _appDataFolderName;
        // Falling back instead of throwing means a host that clears the name gets the default
        // folder rather than a path rooted directly in AppData.
        set => _appDataFolderName = string.IsNullOrWhiteSpace(value)
            ? DefaultAppDataFolderName
            : value;
    }

    /// <summary>
    /// Resolves <c>%AppData%</c> joined with <see cref="AppDataFolderName"/> and any further sub-path parts.
    /// </summary>
    public static string RoamingAppDataPath(params string[] parts) => BuildPath(Environment.SpecialFolder.ApplicationData, parts);

    /// <summary>
    /// Resolves <c>%LocalAppData%</c> joined with <see cref="AppDataFolderName"/> and any further sub-path parts.
    /// </summary>
    public static string LocalAppDataPath(params string[] parts) => BuildPath(Environment.SpecialFolder.LocalApplicationData, parts);

    /// <summary>
    /// The result has the form root, then the app folder, then each part in order, e.g.
    /// LocalAppDataPath("cache", "thumbs") gives LocalAppData\Rando\cache\thumbs. No directory is
    /// created here.
    /// </summary>
    private static string BuildPath(Environment.SpecialFolder root, string[] parts)
    {
        // Two extra slots are reserved for the AppData root and the app folder, so the caller's
        // parts are copied in starting at index 2.
        string[] segments = new string[parts.Length + 2];
        segments[0] = Environment.GetFolderPath(root);
        segments[1] = AppDataFolderName;
        Array.Copy(parts, 0, segments, 2, parts.Length);
        // Path.Combine restarts at any rooted segment, so a rooted entry in parts would discard
        // the AppData prefix.
        return Path.Combine(segments);
    }

    /// <summary>The active entitlement provider.</summary>
    public static IEntitlementProvider Entitlements
    {
        get => _entitlements;
        // A null assignment installs a fresh free-only provider, so readers never need to
        // null-check this property. The same rule holds for each service below.
        set => _entitlements = value ?? new NullEntitlementProvider();
    }

    /// <summary>The active analytics sink.</summary>
    public static IAnalyticsSink Analytics
    {
        get => _analytics;
        set => _analytics = value ?? new NullAnalyticsSink();
    }

    /// <summary>The engine's settings source.</summary>
    public static ISettingsProvider Settings
    {
        get => _settings;
        set => _settings = value ?? new InMemorySettingsProvider();
    }

    /// <summary>The host shell.</summary>
    public static IHostShell Shell
    {
        get => _shell;
        set => _shell = value ?? new NullHostShell();
    }

    /// <summary>Resets every service to its inert default. Tests can call this between runs.</summary>
    public static void ResetToDefaults()
    {
        // Each service is reset to a new instance, so any state an earlier in-memory settings
        // provider held, such as counts and the tip flag, is discarded.
        _appDataFolderName = DefaultAppDataFolderName;
        _entitlements = new NullEntitlementProvider();
        _analytics = new NullAnalyticsSink();
        _settings = new InMemorySettingsProvider();
        _shell = new NullHostShell();
    }

    /// <summary>
    /// These initializers must match ResetToDefaults, so a fresh process and a reset both start
    /// from the same state.
    /// </summary>
    private static string _appDataFolderName = DefaultAppDataFolderName;
    private static IEntitlementProvider _entitlements = new NullEntitlementProvider();
    private static IAnalyticsSink _analytics = new NullAnalyticsSink();
    private static ISettingsProvider _settings = new InMemorySettingsProvider();
    private static IHostShell _shell = new NullHostShell();
}
