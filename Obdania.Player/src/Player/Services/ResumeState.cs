using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdania.Player.Services
{
    /// <summary>
    /// The local place, exactly as it is on disk.
    /// </summary>
    public sealed class ResumeRecord
    {
        [JsonPropertyName("bundle_id")]
        public string? BundleId { get; set; }

        [JsonPropertyName("item_index")]
        public int ItemIndex { get; set; }

        [JsonPropertyName("saved_utc")]
        public DateTime SavedUtc { get; set; }

        /// <summary>The layout the operator had chosen, as the player names it.</summary>
        [JsonPropertyName("style")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Style { get; set; }
    }

    /// <summary>
    /// Where the Player left off, on this machine only: one small file per bundle,
    /// named by a hash of the bundle id.
    /// </summary>
    public static class ResumeState
    {
        public static string StorageDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaniaPlayer", "resume");

        public static string FileNameFor(string bundleId) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bundleId))).ToLowerInvariant() + ".json";

        /// <summary>The saved position for THIS bundle, or null when there is none.</summary>
        public static int? TryLoad(string bundleId, Func<string, string?>? readFile = null)
            => TryLoadRecord(bundleId, readFile)?.ItemIndex;

        /// <summary>
        /// The saved record for THIS bundle. A corrupt, empty or foreign record is the same
        /// as no record.
        /// </summary>
        public static ResumeRecord? TryLoadRecord(string bundleId, Func<string, string?>? readFile = null, string? directory = null)
        {
            if (string.IsNullOrEmpty(bundleId)) return null;
            try
            {
                var path = Path.Combine(directory ?? StorageDirectory, FileNameFor(bundleId));
                var text = readFile != null ? readFile(path) : File.Exists(path) ? File.ReadAllText(path) : null;
                if (string.IsNullOrEmpty(text)) return null;

                var record = JsonSerializer.Deserialize<ResumeRecord>(text);
                // The name is only a hash, so the id inside is checked to make sure the file
                // belongs to this bundle.
                if (record == null || !string.Equals(record.BundleId, bundleId, StringComparison.Ordinal)) return null;
                return record;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the place through a temporary file, so a crash never leaves half a record.
        /// Failures are swallowed: a lost place is not worth stopping playback for.
        /// </summary>
        public static void Save(string bundleId, int itemIndex, DateTime nowUtc, PlayerStyle? style = null, string? directory = null)
        {
            if (string.IsNullOrEmpty(bundleId)) return;
            try
            {
                var folder = directory ?? StorageDirectory;
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, FileNameFor(bundleId));
                var record = new ResumeRecord
                {
                    BundleId = bundleId,
                    ItemIndex = itemIndex,
                    SavedUtc = nowUtc,
                    Style = style?.Id(),
                };
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(record));
                // Overwrites in one move so a reader sees either the old record or the new one.
                File.Move(temporary, path, true);
            }
            catch
            {
            }
        }

        /// <summary>A saved index that is missing or out of range starts from the beginning.</summary>
        public static int Clamp(int? savedIndex, int playOrderCount)
        {
            // An empty play order always starts at zero.
            if (playOrderCount <= 0) return 0;
            if (savedIndex is int index && index >= 0 && index < playOrderCount) return index;
            return 0;
        }
    }
}
