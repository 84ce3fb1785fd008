using System;
using System.Collections.Generic;
using System.IO;

namespace Fennotec.DisplayEngine.Models
{
    /// <summary>
    /// Shared sets of video file extensions, grouped by support tier:
    /// - Tier1: best supported containers
    /// - Tier2: reasonably well supported containers
    /// - Tier3: best-effort (legacy containers, codecs that may fail).
    /// </summary>
    public static class VideoExtensions
    {
        /// <summary>
        /// Tiers are checked in order Tier1, Tier2, Tier3 by TierFor, so an extension added to two
        /// tiers always reports the lower-numbered one.
        /// </summary>
        public static readonly HashSet<string> Tier1 = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4",".mov",".m4v",".qt"
        };

        public static readonly HashSet<string> Tier2 = new(StringComparer.OrdinalIgnoreCase)
        {
            ".3gp",".3gpp",".mts",".m2ts"
        };

        public static readonly HashSet<string> Tier3 = new(StringComparer.OrdinalIgnoreCase)
        {
            ".avi",".mkv",".wmv",".webm",".flv",".rmvb"
        };

        /// <summary>
        /// Case-insensitive union of all three tiers. Used as the "is this a video?"
        /// check where the tier does not matter.
        /// </summary>
        public static readonly HashSet<string> All = BuildAll();

        /// <summary>
        /// Rebuilds the union with its own ignore-case comparer, so ".MP4" and ".mp4" match in All
        /// just as in the tier sets.
        /// </summary>
        private static HashSet<string> BuildAll()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Tier1) set.Add(e);
            foreach (var e in Tier2) set.Add(e);
            foreach (var e in Tier3) set.Add(e);
            return set;
        }

        /// <summary>
        /// Returns the tier for a given file extension (including the leading dot, e.g.
        /// ".mp4"), or null when the extension is not a recognised video format.
        /// </summary>
        public static VideoTier? TierFor(string? extension)
        {
            // Null or empty gives null rather than a lookup, since HashSet.Contains throws on a
            // null key.
            if (string.IsNullOrEmpty(extension)) return null;
            if (Tier1.Contains(extension)) return VideoTier.Tier1;
            if (Tier2.Contains(extension)) return VideoTier.Tier2;
            if (Tier3.Contains(extension)) return VideoTier.Tier3;
            return null;
        }

        /// <summary>
        /// True when <paramref name="filePath"/> has any recognised video extension.
        /// </summary>
        public static bool IsVideoFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            // Returns only the last extension with its dot, so "clip.backup.mp4" gives ".mp4"; a
            // name without a dot gives an empty string, which matches no entry.
            var ext = Path.GetExtension(filePath);
            return All.Contains(ext);
        }
    }
}
