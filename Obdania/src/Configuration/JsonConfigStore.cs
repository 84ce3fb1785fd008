using System.IO;
using System.Text.Json;
using ErrorLog = Obdania.Diagnostics.ErrorLog;

namespace Obdania.Configuration;

/// <summary>
/// Stores <c>config.json</c> next to the operator's other per-user data. A
/// missing or corrupt file yields fresh defaults, because a venue box must
/// never fail to launch over a bad config.
/// </summary>
public sealed class JsonConfigStore : IConfigStore
{
    private readonly string _path;

    /// <summary>
    /// The same folder as ErrorLog.FilePath, so config.json and errors.log sit side by side.
    /// </summary>
    public JsonConfigStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Obdania.Branding.BrandProfile.Current.StorageFolderName,
            "config.json"))
    {
    }

    public JsonConfigStore(string path)
    {
        _path = path;
    }

    public string FilePath => _path;

    public ShellConfig Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new ShellConfig();
            }

            var json = File.ReadAllText(_path);
            // A JSON literal null deserializes to null and also falls back to defaults.
            return string.IsNullOrWhiteSpace(json)
                ? new ShellConfig()
                : JsonSerializer.Deserialize<ShellConfig>(json, Options) ?? new ShellConfig();
        }
        catch (Exception exception)
        {
            // Log so a bad or missing config is visible at the venue instead
            // of silently reverting to defaults. The load itself must never
            // fail: a venue box with nobody at the keyboard still has to start.
            ErrorLog.WriteLine("Config load failed, using defaults: " + exception.Message);
            return new ShellConfig();
        }
    }

    public void Save(ShellConfig config)
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write-then-move so a power cut mid-save can never leave a truncated config.
            var temporaryPath = _path + ".tmp";
            // A crash between the write and the move can leave a stale .tmp file behind; the next
            // save overwrites it.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(config, Options));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception exception)
        {
            // A failed save loses the operator's last edit, so it must be
            // visible on a machine with nobody watching it.
            ErrorLog.WriteLine("Config save failed: " + exception.Message);
        }
    }

    /// <summary>
    /// No naming policy, so the properties are read and written in PascalCase.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
