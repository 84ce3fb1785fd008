using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// A JSON-file-backed <see cref="ILicenseStore"/>. Licensing documents are small, so
/// JSON files in a directory of the host's choosing are all the storage this needs;
/// a host with a container to write its documents into implements the interface
/// itself.
/// </summary>
public sealed class JsonLicenseStore : ILicenseStore
{
    /// <summary>
    /// Shared and built once, so every file is written and read with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildOptions();

    private static JsonSerializerOptions BuildOptions()
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        // Dates are read through the tolerant converter, in every document the store handles.
        options.Converters.Add(new LicensingJson.TolerantDateTimeConverter());
        return options;
    }

    /// <param name="directory">
    /// The directory the documents and the local state live in. Not created until
    /// the first save.
    /// </param>
    /// <param name="fingerprints">
    /// The fingerprint provider, whose fingerprint for this product keys the
    /// protection of the state file's values: a value a person can edit must not
    /// be able to turn the trial back on.
    /// </param>
    public JsonLicenseStore(string directory, IMachineFingerprintProvider? fingerprints = null)
    {
        _directory = directory;
        // The fingerprint is read once, at construction; a fingerprint change later needs a new
        // store for state to read.
        _protector = new LocalStateProtector(
            (fingerprints ?? new WindowsMachineFingerprintProvider()).Current(LicensingConfig.ProductId));
    }

    /// <summary>
    /// The default directory: the licensing/ directory under the storage folder a
    /// host names, in the user's application data.
    /// </summary>
    public static string DefaultDirectory(string storageFolderName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            storageFolderName, "licensing");

    public string Directory => _directory;

    public StoredLicense? LoadLicense() => Read<StoredLicense>("license.json");

    public void SaveLicense(StoredLicense license) => Write("license.json", license);

    public void DeleteLicense() => Delete("license.json");

    public SignedDocument? LoadTrial() => Read<SignedDocument>("trial.json");

    public void SaveTrial(SignedDocument trial) => Write("trial.json", trial);

    public LicenseLocalState LoadState()
    {
        string? text = ReadText("state.json");
        // A missing, empty or unreadable state file all give a fresh state.
        if (string.IsNullOrWhiteSpace(text))
        {
            // No state file yet: a fresh state.
            return new LicenseLocalState();
        }
        // A file the protector cannot read at all counts as a fresh state.
        return _protector.Unprotect(text, Options) ?? new LicenseLocalState();
    }

    public bool SaveState(LicenseLocalState state)
    {
        if (state.Untrusted)
        {
            // Signing over a file the gate refused to trust would erase the only
            // marker that keeps tampering from restoring the trial (see
            // LicenseLocalState.Untrusted).
            LicensingLog.Write("Licensing state: refusing to re-sign a state file that failed verification.");
            // The refusal is reported to the caller, which uses it to keep a verdict for this run
            // only.
            return false;
        }
        state.Version = LicenseLocalState.CurrentVersion;
        return WriteText("state.json", _protector.Protect(state, Options));
    }

    // ── io ───────────────────────────────────────────────────────────────────

    private T? Read<T>(string name) where T : class
    {
        string? text = ReadText(name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            // Licence and trial files are plain JSON; their integrity comes from the signature,
            // checked elsewhere.
            return JsonSerializer.Deserialize<T>(text, Options);
        }
        catch (Exception exception)
        {
            // An unreadable document is simply not there; the server answers again.
            LicensingLog.Write("Licensing read failed for " + name + ": " + exception.Message);
            return null;
        }
    }

    private string? ReadText(string name)
    {
        try
        {
            string path = Path.Combine(_directory, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception exception)
        {
            LicensingLog.Write("Licensing read failed for " + name + ": " + exception.Message);
            return null;
        }
    }

    private void Write<T>(string name, T value)
    {
        WriteText(name, JsonSerializer.Serialize(value, Options));
    }

    private bool WriteText(string name, string text)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_directory);
            string path = Path.Combine(_directory, name);
            // Written to a temporary file and moved over the real one, so a crash mid-write never
            // leaves a half-written file.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            // overwrite: true replaces an existing file in one move.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception)
        {
            LicensingLog.Write("Licensing write failed for " + name + ": " + exception.Message);
            return false;
        }
    }

    private void Delete(string name)
    {
        try
        {
            string path = Path.Combine(_directory, name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            // Unlike the other io failures, this one writes straight to the console, not through
            // LicensingLog.
            Console.WriteLine("[Obdania] Licensing delete failed for " + name + ": " + exception.Message);
        }
    }

    private readonly string _directory;
    private readonly LocalStateProtector _protector;
}

/// <summary>An in-memory <see cref="ILicenseStore"/>, for tests and for hosts with no file to provide.</summary>
public sealed class InMemoryLicenseStore : ILicenseStore
{
    private StoredLicense? _license;
    private SignedDocument? _trial;
    private LicenseLocalState _state = new();

    /// <summary>
    /// A test dial: when on, <see cref="SaveState"/> declines every write — the twin
    /// of a state file with no writable home.
    /// </summary>
    public bool StateIsUnwritable { get; set; }

    /// <summary>Writes refused, while <see cref="StateIsUnwritable"/> was on or for an untrusted state.</summary>
    public int RefusedStateWrites { get; private set; }

    public StoredLicense? LoadLicense() => _license;

    public void SaveLicense(StoredLicense license) => _license = license;

    public void DeleteLicense() => _license = null;

    public SignedDocument? LoadTrial() => _trial;

    public void SaveTrial(SignedDocument trial) => _trial = trial;

    /// <summary>
    /// Every load hands out a fresh copy.
    /// </summary>
    public LicenseLocalState LoadState()
    {
        // Copies out, like the file store (which reads the file afresh on every load):
        // a caller editing the returned state must not reach past a refused write.
        return _state.Copy();
    }

    public bool SaveState(LicenseLocalState state)
    {
        if (StateIsUnwritable || state.Untrusted)
        {
            RefusedStateWrites += 1;
            return false;
        }
        // Stores a copy, so later edits by the caller do not change the saved state.
        _state = state.Copy();
        return true;
    }

    /// <summary>Seeds a prior state for tests that model another session reading one.</summary>
    public void SetState(LicenseLocalState state) => _state = state.Copy();
}
