/*
 * Keeps CustomerBranding as indented camel-case JSON at a caller-given path or
 * BrandingPaths.BrandingFile. Load returns a fresh default when the file is missing, blank,
 * deserialises to null or throws, logging only thrown errors. Save writes a sibling .tmp file,
 * then moves it over the target.
 */
using System.IO;
using System.Text.Json;
using ErrorLog = Obdania.Diagnostics.ErrorLog;

namespace Obdania.Configuration;

/// <summary>
/// <c>branding.json</c> next to <c>config.json</c>, same atomic write and
/// same never-block-launch load. Deleting the file restores the unbranded
/// default.
/// </summary>
public sealed class JsonBrandingStore : IBrandingStore
{
    private readonly string _path;

    public JsonBrandingStore() : this(BrandingPaths.BrandingFile)
    {
    }

    public JsonBrandingStore(string path)
    {
        _path = path;
    }

    public string FilePath => _path;

    public CustomerBranding Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new CustomerBranding();
            }

            var json = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new CustomerBranding();
            }

            // Normalised changes and returns this same instance, so hand edits such as an unsafe
            // logo path are dropped before any caller sees them.
            return (JsonSerializer.Deserialize<CustomerBranding>(json, Options) ?? new CustomerBranding()).Normalised();
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine("Branding load failed, showing no branding: " + exception.Message);
            return new CustomerBranding();
        }
    }

    public void Save(CustomerBranding branding)
    {
        // A null record is skipped without logging.
        if (branding is null)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporaryPath = _path + ".tmp";
            // Normalised runs on the caller's own object, so the passed record is trimmed and
            // clamped too, not only the written copy.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(branding.Normalised(), Options));
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine("Branding save failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Case-insensitive names let Load read files whose keys aren't camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
