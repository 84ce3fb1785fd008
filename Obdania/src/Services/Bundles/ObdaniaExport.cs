using System.IO;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Obdania.Branding;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.Presets;

namespace Obdania.Services.Bundles;

/// <summary>
/// What the caller supplies to an export besides the session itself.
/// </summary>
public sealed class ObdaniaExportOptions
{
    /// <summary>
    /// A folder that holds the built-in player, copied into the export.
    /// </summary>
    public string? PlayerPayloadDirectory { get; set; }

    public string DestinationDirectory { get; set; } = string.Empty;
}

/// <summary>
/// The product session → bundle seam. Builds the
/// <see cref="BundleWriteRequest"/> and reduces the result to wording; the
/// library's <see cref="BundleWriter"/> does the work.
/// </summary>
public static class ObdaniaBundleExport
{
    /// <summary>
    /// The folder name a new export defaults to, derived from the product's
    /// effective name when branding is configured and from the brand profile
    /// otherwise.
    /// </summary>
    public static string SuggestName()
    {
        // Before branding is configured there is no effective name to offer.
        if (!ShellBranding.IsConfigured)
        {
            // Null stands in for an effective name, leaving the brand profile name as the one
            // Sanitize has to work with.
            return BundleFolderNaming.Sanitize(null, BrandProfile.Current.Name);
        }

        return BundleFolderNaming.Sanitize(ShellBranding.EffectiveName, BrandProfile.Current.Name);
    }

    /// <summary>
    /// Whether <paramref name="bundleFolderName"/> already names a bundle in
    /// <paramref name="destinationDirectory"/>, by the library's own check, so
    /// a hand-made folder that merely uses the name is not one.
    /// </summary>
    public static bool HoldsBundle(string destinationDirectory, string bundleFolderName)
    {
        if (string.IsNullOrWhiteSpace(destinationDirectory) || string.IsNullOrWhiteSpace(bundleFolderName))
        {
            return false;
        }

        try
        {
            return BundleWriter.IsExistingBundle(Path.Combine(destinationDirectory, bundleFolderName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// What an export to this destination is about to do to folders already
    /// there, said before the export starts; null when there is nothing to say.
    /// </summary>
    public static string? DescribeDestination(string destinationDirectory, string bundleFolderName)
    {
        // A bundle already in the named folder is described as a replacement of the destination
        // itself, before the rename checks below.
        if (HoldsBundle(destinationDirectory, bundleFolderName))
        {
            return DescribeReplacement(destinationDirectory);
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory) || string.IsNullOrWhiteSpace(bundleFolderName))
        {
            return null;
        }

        try
        {
            if (!Directory.Exists(destinationDirectory))
            {
                return null;
            }

            // The library decides where the export actually lands; a name equal to the requested
            // one means no clash worth mentioning.
            string? landingFolderName = BundleWriter.ResolveBundleFolderName(destinationDirectory, bundleFolderName);
            if (landingFolderName is null || landingFolderName == bundleFolderName)
            {
                return null;
            }

            // If the library's landing folder is itself a bundle, saying "saved as" would hide
            // that an earlier export is replaced.
            return BundleWriter.IsExistingBundle(Path.Combine(destinationDirectory, landingFolderName))
                ? DescribeRenameReplacement(bundleFolderName, landingFolderName)
                : DescribeRename(bundleFolderName, landingFolderName);
        }
        catch
        {
            return null;
        }
    }

    public static string DescribeRename(string bundleFolderName, string landingFolderName) =>
        $"A folder called {bundleFolderName} is already there, so this will be saved as {landingFolderName}.";

    public static string DescribeRenameReplacement(string bundleFolderName, string landingFolderName) =>
        $"A folder called {bundleFolderName} is already there, so this replaces the slideshow already saved as {landingFolderName}.";

    public static string DescribeReplacement(string? destinationDirectory)
    {
        // Trailing separators are stripped so Path.GetFileName returns the last folder name; a
        // drive root such as "E:\" trims to "E:", has no file name, and is named as is.
        string trimmed = (destinationDirectory ?? string.Empty).TrimEnd('\\', '/');
        string? folderName = Path.GetFileName(trimmed);
        if (!string.IsNullOrEmpty(folderName))
        {
            return $"This replaces the slideshow already in {folderName}.";
        }

        if (!string.IsNullOrEmpty(trimmed))
        {
            return $"This replaces the slideshow already on {trimmed}.";
        }

        return "This replaces the slideshow already there.";
    }

    /// <summary>An export can start only when nothing plays or exports, there is media, and the player is present.</summary>
    public static bool CanStartExport(bool isPlaying, bool isExporting, bool hasMedia, bool hasPlayerPayload) =>
        !isPlaying && !isExporting && hasMedia && hasPlayerPayload;

    /// <summary>
    /// Builds the request from the running session: the images the engine is
    /// showing, the timings and transition that playback is using, and this
    /// product's name, branding and version.
    /// </summary>
    public static BundleWriteRequest CreateRequest(
        IEnumerable<ImageItem> images,
        ShellConfig config,
        ObdaniaExportOptions options,
        string appVersion)
    {
        if (images is null)
        {
            throw new ArgumentNullException(nameof(images));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // The same sanitised name is the folder name and the title, so the two always agree.
        string title = SuggestName();
        var request = new BundleWriteRequest
        {
            DestinationDirectory = options.DestinationDirectory,
            BundleFolderName = title,
            Title = title,
            Flavor = BundleFlavor.WithPlayer,
            IncludeOriginals = null,
            IncludeVideos = config.IncludeVideos,
            IncludeSourceNames = true,
            AppName = "Obdania",
            AppVersion = appVersion,
            PlayerPayloadDirectory = options.PlayerPayloadDirectory,
            Playback = CreatePlaybackPreferences(config),
            Branding = BundleBrandingFactory.FromCurrentShellBranding(),
        };

        foreach (ImageItem image in images)
        {
            // Null items and items with no path are skipped rather than failing the export.
            if (image?.FilePath is not null)
            {
                request.SourceFiles.Add(image.FilePath);
            }
        }

        return request;
    }

    /// <summary>
    /// The playback the export seeds. Extracted so the mapping — the
    /// product's plan turned into the bundle's preferences — has a test
    /// without a source-file round trip.
    /// </summary>
    public static BundlePlaybackPreferences CreatePlaybackPreferences(ShellConfig config)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        EnginePlan plan = PresetMapper.Plan(config);
        CollageSlideshowSettingsStore store = CollageSlideshowSettingsStore.Instance;

        // The product's order mapped into the library's sorts. Only a shuffle
        // carries a seed.
        BundleSort sort = BundlePlaybackPreferences.FromEngineSortMode(PresetMapper.SortModeFor(plan.Order));
        return new BundlePlaybackPreferences
        {
            Mode = plan.Mode,
            CollageLayout = plan.Layout,
            IntervalSeconds = plan.PhotoSeconds,
            AutoAdvance = true,
            Loop = true,
            ReshuffleOnLoop = false,
            Sort = sort,
            ShuffleSeed = sort == BundleSort.Random ? BundleWriter.NewShuffleSeed() : null,
            Crossfade = plan.Transition != TransitionStyle.None,
            TransitionSeconds = plan.TransitionSeconds,
            ShowImageInfo = false,
            ShowProgress = false,
            Flow = new BundleFlowPreferences
            {
                Orientation = store.FlowOrientation,
                ColumnAdjustment = store.FlowColumnAdjustment,
                InfiniteScroll = store.FlowInfiniteScroll,
                BidirectionalScroll = store.FlowScrollBidirectional,
                ScrollSpeed = store.FlowScrollSpeed,
                AutoCycleTiles = store.FlowAutoCycleTiles,
                TilesPerChange = store.FlowTilesPerChange,
                StaggerSwaps = store.FlowStaggerSwaps,
                WeightMode = store.FlowWeightMode,
            },
        };
    }

    /// <summary>The status line the screen shows for a finished export.</summary>
    public static string SummarizeResult(BundleWriteResult result)
    {
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        // Example: one item reads "1 item", three read "3 items"; N0 adds thousands separators.
        return $"{result.ItemsWritten:N0} item{(result.ItemsWritten == 1 ? "" : "s")}, {BundleExportCapacity.FormatBytes(result.TotalBytesWritten)} on the drive.";
    }

    /// <summary>Why an export did not write, in the same plain voice as the rest of the product.</summary>
    public static string DescribeFailure(BundleWriteResult result)
    {
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        return result.ErrorCode switch
        {
            BundleWriteErrorCode.NoSourceMedia =>
                "There are no photos to export yet. Choose a folder with photos in it.",
            BundleWriteErrorCode.DestinationUnwritable =>
                "Couldn't write to that folder. Choose another destination and try again.",
            BundleWriteErrorCode.Cancelled =>
                "Export cancelled. Nothing was left behind.",
            BundleWriteErrorCode.PlayerPayloadMissing =>
                "The built-in player is missing from this installation, so the slideshow couldn't be exported.",
            BundleWriteErrorCode.PlayerTooOldForBundle =>
                "The built-in player in this installation is too old to play this slideshow.",
            _ => string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "The export didn't finish. Nothing was left behind."
                : $"{result.ErrorMessage} Nothing was left behind.",
        };
    }
}
