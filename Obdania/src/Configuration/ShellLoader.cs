using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obdania.Branding;
using ErrorLog = Obdania.Diagnostics.ErrorLog;

namespace Obdania.Configuration;

/// <summary>The controls a shell may leave out.</summary>
public enum ShellFeatureFlag
{
    AddAnotherFolder,
    RemovePhotosButton,
    IncludeVideosToggle,
    MultiDisplayToggle,
    AdvancedPanel,
    AutoStartToggle,
}

/// <summary>Which controls this shell offers. Every flag is on unless the shell definition switches it off.</summary>
public sealed class ShellFeatures
{
    public static ShellFeatures Current { get; set; } = new();

    public HashSet<ShellFeatureFlag> Off { get; init; } = new();

    public bool IsOn(ShellFeatureFlag flag) => !Off.Contains(flag);
}

/// <summary>
/// Loads the active shell: the optional <c>shell.json</c> beside the executable,
/// <c>{ "Brand": { BrandProfile's members }, "Features": { "Off": [ flag names ] } }</c>,
/// into <see cref="BrandProfile.Current"/> and <see cref="ShellFeatures.Current"/>.
/// A part that is absent keeps its defaults.
/// </summary>
public static class ShellLoader
{
    public const string DefinitionFileName = "shell.json";

    /// <summary>
    /// Runs first in the App constructor: it never throws and touches no WPF resource.
    /// </summary>
    public static void LoadActiveShellIntoCurrentProcess() =>
        Load(Path.Combine(AppContext.BaseDirectory, DefinitionFileName));

    public static void Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                ErrorLog.WriteLine($"No shell definition at {path}; using the default shell.");
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.TryGetProperty("Features", out var features))
            {
                ShellFeatures.Current = features.Deserialize<ShellFeatures>(Options) ?? new ShellFeatures();
            }

            if (document.RootElement.TryGetProperty("Brand", out var brand))
            {
                LoadBrand(brand);
            }
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Shell definition {path} could not be read; using the defaults: {exception.Message}");
        }
    }

    // Apart from Load, so a definition without a brand never touches BrandProfile.
    private static void LoadBrand(JsonElement brand) =>
        BrandProfile.Current = brand.Deserialize<BrandProfile>(Options) ?? BrandProfile.Current;

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
