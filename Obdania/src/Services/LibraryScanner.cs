using System.IO;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Obdania.Diagnostics;

namespace Obdania.Services;

/// <summary>What <c>LibraryScanner.ScanAsync</c> found for a set of folders — and, just as importantly,
/// the folders it couldn't read.</summary>
/// <remarks>
/// <see cref="MissingFolders"/> is what lets the caller say which folders have gone missing
/// instead of just showing a zero-photo count.
/// </remarks>
public readonly record struct LibraryScanResult(
    IReadOnlyList<ImageItem> Items,
    IReadOnlyList<string> MissingFolders)
{
    public static readonly LibraryScanResult Empty =
        new(Array.Empty<ImageItem>(), Array.Empty<string>());

    /// <summary>
    /// Each count walks the whole list on every read.
    /// </summary>
    public int PhotoCount => Items.Count(i => !i.IsVideo);
    public int VideoCount => Items.Count(i => i.IsVideo);
}

/// <summary>Walks folders for images plus, optionally, video, reusing the display engine's formats,
/// animation detection, and hidden-folder rules.</summary>
public static class LibraryScanner
{
    public static Task<LibraryScanResult> ScanAsync(
        IEnumerable<string> folders, bool includeVideos, CancellationToken ct = default)
    {
        // Snapshot before Task.Run so a collection that changes mid-enumeration can't throw.
        var folderList = folders?.ToList() ?? new List<string>();
        // Passing the token to Task.Run also means a token that is already cancelled never starts
        // the scan.
        return Task.Run(() => Scan(folderList, includeVideos, ct), ct);
    }

    public static LibraryScanResult Scan(
        IEnumerable<string> folders, bool includeVideos, CancellationToken ct = default)
    {
        if (folders is null)
            return LibraryScanResult.Empty;

        var items = new List<ImageItem>();
        var missing = new List<string>();
        // Two sources can name the same file, and overlapping roots can meet in a third folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sortOrder = 0;
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();

            // Directory.Exists returns false for inaccessible paths as well as absent ones, so
            // those are reported as missing too.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                // A blank entry isn't a folder that "can't be read" — it's no folder at all, and
                // would only produce a row with no name to show the user.
                if (!string.IsNullOrWhiteSpace(folder))
                    missing.Add(folder);
                continue;
            }

            IEnumerable<string> files;
            try
            {
                // EnumerateFiles is lazy; this call only validates the root, and errors from
                // deeper folders surface while iterating.
                files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories);
            }
            catch (Exception exception)
            {
                // A vanished, unmounted, or ACL-denied folder has no contents to contribute — but
                // skipping it silently is what made a removed folder look like an empty library.
                ErrorLog.WriteLine($"{DateTime.UtcNow:u} [Scan] Cannot read {folder}: {exception.Message}");
                missing.Add(folder);
                continue;
            }

            // Windows will happily hand back a path it refuses to open (a directory it can list but
            // not traverse) — that throw belongs to MoveNext, not the call above.
            using var entries = files.GetEnumerator();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                string file;
                try
                {
                    if (!entries.MoveNext())
                        break;
                    file = entries.Current;
                }
                catch (Exception exception)
                {
                    ErrorLog.WriteLine($"{DateTime.UtcNow:u} [Scan] Stopped reading {folder}: {exception.Message}");
                    // A failure mid-enumeration ends this root but keeps every file already
                    // collected; the folder is not added to missing.
                    break;
                }

                // The root folder's own hidden flag is not checked; only the file and folders
                // below the root are.
                if (IsHidden(file, folder))
                    continue;

                var extension = Path.GetExtension(file);
                var isImage = ImageExtensions.All.Contains(extension);
                // The tier is computed even when videos are excluded; an image extension always
                // wins over a video tier.
                var videoTier = VideoExtensions.TierFor(extension.ToLowerInvariant());
                var isVideo = videoTier.HasValue;
                if (!isImage && !(isVideo && includeVideos))
                    continue;

                // Deduplicates by exact path, ignoring case, so the first root that reaches a file
                // decides its relative path and sort order.
                if (!seen.Add(file))
                    continue;

                var animation = AnimationTypeFor(extension, isImage, file);
                // sortOrder increases only for accepted items, so the values stay contiguous from
                // 0 across all folders.
                items.Add(new ImageItem(
                    file,
                    Path.GetRelativePath(folder, file),
                    sortOrder++,
                    animation != AnimationType.None,
                    animation,
                    mediaType: isVideo ? MediaType.Video : MediaType.Image,
                    videoTier: videoTier));
            }
        }

        return new LibraryScanResult(items, missing);
    }

    private static AnimationType AnimationTypeFor(string extension, bool isImage, string file)
    {
        if (!isImage)
            return AnimationType.None;
        if (extension.Equals(".gif", StringComparison.OrdinalIgnoreCase))
            return AnimationType.Gif;
        // Only WebP needs a content check; every GIF is treated as animated.
        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            && WebPAnimationDetector.IsAnimated(file))
            return AnimationType.WebP;

        return AnimationType.None;
    }

    private static bool IsHidden(string path, string root)
    {
        try
        {
            var file = new FileInfo(path);
            if (file.Attributes.HasFlag(FileAttributes.Hidden))
                return true;

            var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // Walks upward from the file's folder and stops at the root, or at the drive root if
            // the file somehow lies outside it.
            for (var dir = file.Directory; dir != null; dir = dir.Parent)
            {
                if (string.Equals(
                        dir.FullName.TrimEnd(Path.DirectorySeparatorChar),
                        normalizedRoot,
                        StringComparison.OrdinalIgnoreCase)
                    || dir.Parent == null)
                    break;

                if (dir.Attributes.HasFlag(FileAttributes.Hidden))
                    return true;
            }

            return false;
        }
        catch
        {
            // Any error reading attributes counts as not hidden, so the file is kept instead of
            // failing the scan.
            return false;
        }
    }
}
