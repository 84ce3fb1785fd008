using System;
using System.Collections.Generic;
using System.IO;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// What a bundle of this selection will occupy. An estimate, shown before the write starts.
/// </summary>
public sealed class BundleSizeEstimate
{
    public int ImageCount { get; internal set; }
    public int VideoCount { get; internal set; }
    public int ItemCount => ImageCount + VideoCount;

    public long SourceBytes { get; internal set; }
    public long DerivativeBytes { get; internal set; }
    public long VideoBytes { get; internal set; }
    public long OriginalBytes { get; internal set; }
    public long PlayerBytes { get; internal set; }

    public bool IncludesOriginals { get; internal set; }

    /// <summary>
    /// SourceBytes is kept for display only; it is not part of TotalBytes, since originals are
    /// counted separately.
    /// </summary>
    public long TotalBytes => DerivativeBytes + VideoBytes + OriginalBytes + PlayerBytes;

    /// <summary>
    /// The figure the producer UI compares its chosen destination against: the folder bundle plus 15 %
    /// headroom.
    /// </summary>
    public long RecommendedFreeSpaceBytes => (long)(TotalBytes * 1.15);

    /// <summary>
    /// Above this the producer UI shows a performance warning rather than refusing.
    /// </summary>
    public bool ExceedsRecommendedItemCount => ItemCount > 20000;
}

public static class BundleSizeEstimator
{
    /// <summary>
    /// Per-image derivative sizes are fixed averages, so the estimate ignores actual image
    /// dimensions.
    /// </summary>
    private const long TileBytesPerImage = 76_000;

    private const long FullBytesPerImage = 200_000;

    /// <summary>A video's poster is written at both derivative sizes.</summary>
    private const long PosterBytesPerVideo = TileBytesPerImage + FullBytesPerImage;

    public static BundleSizeEstimate Estimate(BundleWriteRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        // Sizes are walked from the same collection the writer enumerates, so the estimate and the
        // write cannot disagree about how many items there are.
        var sources = BundleWriter.CollectSources(request);
        return Estimate(sources,
            includeOriginals: request.IncludeOriginals ?? request.Flavor == BundleFlavor.WithPlayer,
            playerPayloadDirectory: request.Flavor == BundleFlavor.WithPlayer ? request.PlayerPayloadDirectory : null,
            playerEntryFileName: request.PlayerEntryFileName);
    }

    /// <summary>
    /// Estimates from an explicit source list. Files that do not exist contribute nothing.
    /// <paramref name="playerEntryFileName"/> is the payload's launcher, which the writer copies
    /// again to the bundle root (the write request's default).
    /// </summary>
    public static BundleSizeEstimate Estimate(
        IReadOnlyList<string> sourceFiles,
        bool includeOriginals,
        string? playerPayloadDirectory = null,
        string playerEntryFileName = "Play Slideshow.exe")
    {
        var estimate = new BundleSizeEstimate { IncludesOriginals = includeOriginals };

        foreach (var sourceFile in sourceFiles ?? Array.Empty<string>())
        {
            long length;
            // Files that vanish or cannot be read between listing and sizing are skipped, so
            // counts can fall below the source list length.
            try
            {
                var info = new FileInfo(sourceFile);
                if (!info.Exists) continue;
                length = info.Length;
            }
            catch
            {
                continue;
            }

            estimate.SourceBytes += length;

            // One extension table decides what counts as a video.
            if (VideoExtensions.IsVideoFile(sourceFile))
            {
                estimate.VideoCount++;
                estimate.VideoBytes += length;
                // A video adds its full length as VideoBytes plus both poster sizes, 276,000
                // bytes.
                estimate.DerivativeBytes += PosterBytesPerVideo;
            }
            else
            {
                estimate.ImageCount++;
                // Example: 10 images add 2,760,000 derivative bytes regardless of their source
                // sizes.
                estimate.DerivativeBytes += TileBytesPerImage + FullBytesPerImage;
            }

            // Originals add the full source length again, so a video with originals is counted
            // twice in TotalBytes.
            if (includeOriginals) estimate.OriginalBytes += length;
        }

        if (!string.IsNullOrWhiteSpace(playerPayloadDirectory) && Directory.Exists(playerPayloadDirectory))
        {
            var rootEntry = new FileInfo(Path.Combine(playerPayloadDirectory, playerEntryFileName));
            estimate.PlayerBytes = DirectoryBytes(playerPayloadDirectory) + (rootEntry.Exists ? rootEntry.Length : 0);
        }

        return estimate;
    }

    private static long DirectoryBytes(string path)
    {
        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                // Per-file failures are skipped so one vanished file does not zero the whole
                // payload total.
                try { total += new FileInfo(file).Length; } catch { /* skip vanished files */ }
            }
        }
        catch { /* unreadable directory contributes what it could count */ }
        return total;
    }
}

/// <summary>
/// What the destination filesystem promises, so a folder bundle cannot be written onto a disk that
/// FAT32 will truncate part-way through.
/// </summary>
public sealed class BundleDestinationInfo
{
    public BundleDestinationInfo(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public bool Exists { get; internal set; }

    /// <summary>Whether the writer could create a bundle under this destination at all.</summary>
    public bool IsWritable { get; internal set; }

    /// <summary>
    /// The limit that breaks folder bundles. Unlimited here except on FAT32, which gives 2^32 - 1.
    /// </summary>
    public long? MaxSingleFileBytes => HasFourGigabyteFileLimit ? (long?)uint.MaxValue : null;

    public long AvailableFreeBytes { get; internal set; }
    public string FileSystem { get; internal set; }

    /// <summary>
    /// Only the exact name "FAT32" sets the limit; other filesystem names are treated as unlimited.
    /// </summary>
    public bool HasFourGigabyteFileLimit =>
        string.Equals(FileSystem, "FAT32", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares against the 15 % headroom figure, not the raw total; a null estimate never fits.
    /// </summary>
    public bool CanHold(BundleSizeEstimate estimate)
        => estimate != null && AvailableFreeBytes >= estimate.RecommendedFreeSpaceBytes;
}
