using System.IO;
using System.Text;
using System.Text.Json;
using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Machine-local store of the scrubber's per-source frame-time overrides, in
/// <see cref="EngineServices.LocalAppDataPath"/>.
///
/// Stored as a map of source key -> seconds, keyed by a stable content fingerprint
/// (file path + mtime + length). Loaded lazily on first touch and memoized in memory;
/// writes go through immediately.
/// </summary>
public sealed class VideoPreviewFrameStore {
    /// <summary>
    /// Lazy construction gives one process-wide store, so every caller shares the same in-memory
    /// map and the same file.
    /// </summary>
    private static readonly Lazy<VideoPreviewFrameStore> _shared = new(() => new VideoPreviewFrameStore());
    public static VideoPreviewFrameStore Shared => _shared.Value;

    private readonly string _storePath;
    private readonly object _lock = new();
    private bool _loaded;
    private Dictionary<string, double> _memo = new();

    /// <summary>
    /// The optional path lets a caller point the store at another file; without it the store lives
    /// under local AppData.
    /// </summary>
    internal VideoPreviewFrameStore(string? overridePath = null) {
        _storePath = overridePath ?? EngineServices.LocalAppDataPath("VideoPreviewFrames", "frame-overrides.json");
    }

    /// <summary>
    /// Returns null when the path is empty, the file is gone or unreadable, or no frame time was
    /// ever picked for this exact file version.
    /// </summary>
    public double? GetTimestamp(string? filePath) {
        EnsureLoaded();
        // The key is built before the lock because it touches the file system, and holding the
        // lock during that would block other callers.
        var key = KeyFor(filePath);
        if (key == null) return null;
        lock (_lock) return _memo.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// Each set is written to disk straight away, so the file reflects the map after every change.
    /// </summary>
    public void SetTimestamp(string? filePath, double seconds) {
        EnsureLoaded();
        var key = KeyFor(filePath);
        if (key == null) return;
        lock (_lock) {
            // The same source picked again overwrites the earlier time rather than adding a second
            // entry.
            _memo[key] = seconds;
            Persist();
        }
    }

    public void RemoveTimestamp(string? filePath) {
        EnsureLoaded();
        var key = KeyFor(filePath);
        if (key == null) return;
        lock (_lock) {
            // Only a key that was actually present triggers a write, so removing an unknown source
            // costs no disk I/O.
            if (_memo.Remove(key)) Persist();
        }
    }

    /// <summary>
    /// Empties the map and writes the empty map to disk, so the cleared state also survives a
    /// restart.
    /// </summary>
    public void Clear() {
        lock (_lock) {
            _memo.Clear();
            Persist();
        }
    }

    private void EnsureLoaded() {
        // This first check skips the lock on every call after the first load; the second check
        // inside the lock stops two threads from both loading.
        if (_loaded) return;
        lock (_lock) {
            if (_loaded) return;
            try {
                if (File.Exists(_storePath)) {
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(_storePath));
                    // A file holding JSON null leaves the existing empty map in place rather than
                    // setting the map to null.
                    if (parsed != null) _memo = parsed;
                }
            }
            catch (Exception) {
                // A corrupt or unreadable file starts the store empty instead of failing every
                // lookup; the next write replaces that file.
                _memo = new Dictionary<string, double>();
            }
            // This is set even after a failed read, so a bad file is read only once per process.
            _loaded = true;
        }
    }

    private void Persist() {
        try {
            var dir = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_memo);
            // Writing to a side file and then moving it over the real one means a crash mid-write
            // leaves the previous file whole.
            var tmp = _storePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _storePath, overwrite: true);
        }
        catch (Exception) {
            // A failed store write just means the picked frame doesn't survive a
            // restart; the in-memory map keeps it, so never block on this.
        }
    }

    private static string? KeyFor(string? filePath) {
        if (string.IsNullOrEmpty(filePath)) return null;
        try {
            var info = new FileInfo(filePath);
            if (!info.Exists) return null;
            // The path, write time and length all go into the key, so re-encoding or replacing a
            // file at the same path gives a new key and the old picked frame no longer applies.
            return Fnv1aHash($"{info.FullName}|{info.LastWriteTimeUtc.Ticks}|{info.Length}");
        }
        catch {
            // A path the file system rejects is treated like a missing file: it has no key, so
            // get, set and remove all do nothing.
            return null;
        }
    }

    // FNV-1a: a path can grow large enough to be a wasteful dictionary key, and this
    // hash is stable across processes while string.GetHashCode is not.
    private static string Fnv1aHash(string s) {
        // These are the standard 64-bit FNV-1a offset basis and prime, and the result is the hash
        // as lower-case hex.
        ulong hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(s)) {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return hash.ToString("x");
    }
}
