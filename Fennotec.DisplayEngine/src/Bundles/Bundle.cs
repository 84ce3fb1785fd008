using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.ViewModels;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// The tolerant result of opening a bundle. Quiet imperfection warns and plays; unrecognized media and
/// broken physical playback are hard <see cref="Error"/>s only when zero playable items remain.
/// </summary>
public sealed class BundleOpenResult
{
    /// <summary>
    /// Construction goes only through Opened and Failed, which keeps Bundle and Error mutually
    /// exclusive: a failure has a null Bundle and a success has a null Error.
    /// </summary>
    private BundleOpenResult(OpenedBundle? bundle, BundleError? error, IReadOnlyList<BundleReport> reports, BundleIntegrity integrity)
    {
        Bundle = bundle;
        Error = error;
        Reports = reports;
        Integrity = integrity;
    }

    /// <summary>The usable bundle. <see langword="null"/> only on a hard error with zero remaining media.</summary>
    public OpenedBundle? Bundle { get; }

    /// <summary>Whether there is a bundle with items to play.</summary>
    public bool HasPlayableMedia => Bundle is not null;

    /// <summary>Why opening failed outright (no usable media, or the manifest could not be read).</summary>
    public BundleError? Error { get; }

    /// <summary>Ordered warnings and errors for the host notification.</summary>
    public IReadOnlyList<BundleReport> Reports { get; }

    /// <summary>Item-level integrity facts the Bundle Tools view consumes.</summary>
    public BundleIntegrity Integrity { get; }

    internal static BundleOpenResult Opened(OpenedBundle bundle, IReadOnlyList<BundleReport> reports, BundleIntegrity integrity) =>
        new(bundle, null, reports, integrity);

    /// <summary>
    /// A failure with no integrity data receives an empty integrity record instead of null, so
    /// consumers can always read Integrity.
    /// </summary>
    internal static BundleOpenResult Failed(BundleError error, IReadOnlyList<BundleReport> reports, BundleIntegrity? integrity = null) =>
        new(null, error, reports, integrity ?? new BundleIntegrity(0));
}

/// <summary>
/// A validated, playable bundle: manifest plus the items whose media can actually be reached.
/// </summary>
public sealed class OpenedBundle
{
    private readonly BundleOpenOptions _options;
    private readonly List<BundleReport> _reports;

    /// <summary>
    /// The reports list is kept by reference, not copied. Warnings added later by PlayOrder or
    /// ReportUndecodable are therefore visible to both the caller's list and Reports.
    /// </summary>
    internal OpenedBundle(
        string rootPath,
        BundleManifest manifest,
        BundlePlaybackPreferences playback,
        BundleDisplayPreferences display,
        BundleBranding branding,
        IReadOnlyList<BundleMediaItem> items,
        BundleIntegrity integrity,
        List<BundleReport> reports,
        BundleOpenOptions options)
    {
        RootPath = rootPath;
        Manifest = manifest;
        Playback = playback;
        Display = display;
        Branding = branding;
        Items = items;
        Integrity = integrity;
        _reports = reports;
        _options = options;
    }

    /// <summary>The absolute folder the manifest was opened from.</summary>
    public string RootPath { get; }

    /// <summary>The validated manifest, unknown fields preserved verbatim for round-tripping.</summary>
    public BundleManifest Manifest { get; }

    /// <summary>The user-visible title.</summary>
    public string Title => Manifest.Title;

    /// <summary>The stable bundle id.</summary>
    public string BundleId => Manifest.BundleId;

    /// <summary><see cref="BundleFlavor.WithPlayer"/> when the bundle carries a player (launchers included).</summary>
    public BundleFlavor Flavor => (Manifest.Players?.Count ?? 0) > 0
        ? BundleFlavor.WithPlayer
        : BundleFlavorNames.FromManifestValue(Manifest.Flavor);

    /// <summary>Whether <c>/original/</c> source copies shipped.</summary>
    public bool IncludesOriginals => Manifest.IncludeOriginals ?? false;

    /// <summary>Softly-validated playback preferences (defaults filled in).</summary>
    public BundlePlaybackPreferences Playback { get; }

    /// <summary>Softly-validated display preferences (defaults filled in).</summary>
    public BundleDisplayPreferences Display { get; }

    /// <summary>Presentation branding.</summary>
    public BundleBranding Branding { get; }

    /// <summary>The playable items, in manifest order (play order is a separate, independently-determined choice).</summary>
    public IReadOnlyList<BundleMediaItem> Items { get; }

    /// <summary>Item-level integrity for the Bundle Tools view.</summary>
    public BundleIntegrity Integrity { get; }

    /// <summary>Tolerant warnings gathered across the success and degraded paths.</summary>
    public IReadOnlyList<BundleReport> Reports => _reports;

    /// <summary>A deterministic shuffler seeded from the manifest (0 allowed).</summary>
    public BundleShuffler CreateShuffler() => new(Playback.ShuffleSeed ?? 0);

    /// <summary>
    /// The positions in <see cref="Items"/> to hand the engine, in play order. A created/modified sort that
    /// lacks a per-item timestamp falls back to manifest order with one report.
    /// </summary>
    public IReadOnlyList<int> PlayOrder()
    {
        // Ordering runs over the full manifest item list, including items that were dropped as
        // unplayable. The result is a list of manifest indices, not positions in Items.
        int[] order = BundleOrdering.Resolve(
            Manifest.Items ?? new List<BundleItem>(),
            Playback.Sort,
            Playback.ShuffleSeed,
            out bool degraded);
        // Each call that degrades appends another report, so calling PlayOrder repeatedly, as
        // CreateImageItems does, repeats this warning.
        if (degraded)
        {
            _reports.Add(new BundleReport(
                BundleReportCode.UnknownEnumValueDefaulted,
                "playback.sort needs a per-item timestamp that is missing on at least one item; played in manifest order instead.")
            {
                FieldPath = "playback.sort",
                UnrecognizedValue = Playback.Sort.ToString().ToLowerInvariant(),
                DefaultUsed = "sequential"
            });
        }

        // Playable list position for a typed item index, so play order maps onto the playable items.
        Dictionary<int, int> positionByIndex = new(Items.Count);
        for (int i = 0; i < Items.Count; i++)
        {
            // Manifest indices can have gaps where items were dropped, for example 0, 2 and 5.
            // That is why a lookup is needed instead of using the index as a position.
            positionByIndex[Items[i].ManifestIndex] = i;
        }

        List<int> result = new(Items.Count);
        foreach (int index in order)
        {
            // Manifest indices with no playable item are skipped, so the result can be shorter
            // than the resolved order.
            if (positionByIndex.TryGetValue(index, out int position))
            {
                result.Add(position);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the engine's ordered image list: one entry per playable item, best existing asset per item,
    /// original filenames as captions.
    /// </summary>
    public IReadOnlyList<ImageItem> CreateImageItems()
    {
        IReadOnlyList<int> order = PlayOrder();
        List<ImageItem> result = new(order.Count);
        // The counter advances only for items that convert, so the indices given to the engine
        // stay contiguous even when items are skipped.
        int originalIndex = 0;
        foreach (int position in order)
        {
            ImageItem? imageItem = Items[position].ToImageItem(_options, originalIndex);
            if (imageItem == null)
            {
                continue;
            }

            result.Add(imageItem);
            originalIndex++;
        }

        return result;
    }

    /// <summary>Builds slideshow start options for opening this bundle through the host's ordinary slideshow path.</summary>
    public SlideshowStartOptions CreateStartOptions()
    {
        // A single list serves as both the selection and the folder. The order is forced to
        // Sequential so the engine does not re-sort the already-resolved bundle order.
        List<ImageItem> imageList = new(CreateImageItems());
        return new SlideshowStartOptions
        {
            Images = imageList,
            AllFolderImages = imageList,
            OverrideSortMode = SortMode.Sequential
        };
    }

    /// <summary>
    /// Records an undecodable asset and demotes further down the ladder. Returns the replacement still
    /// path, or <see langword="null"/> once the ladder is exhausted (the item is skipped).
    /// </summary>
    public string? ReportUndecodable(string itemId, string assetPath)
    {
        // An unknown id returns null with no report, which looks the same to the caller as an
        // exhausted ladder.
        BundleMediaItem? item = FindItem(itemId);
        if (item == null)
        {
            return null;
        }

        // The asset must be marked before resolving the still path, or the ladder would return the
        // same broken path again.
        item.MarkUndecodable(assetPath);
        _reports.Add(new BundleReport(BundleReportCode.ItemAssetUndecodable,
            $"Item {itemId}: {assetPath} decoded as garbage; fell down the resolution ladder.")
        {
            ItemId = itemId,
            AssetPath = assetPath
        });

        string? replacement = item.ResolveStillPath();
        if (replacement == null)
        {
            // Integrity is demoted only when no still rung is left; the item stays in Items either
            // way.
            Integrity.DemotePlayable(new BundleMissingItem(itemId, BundleReportCode.ItemAssetUndecodable,
                "every rung of the resolution ladder failed to decode"));
        }

        return replacement;
    }

    /// <summary>Looks up a playable item by id.</summary>
    public BundleMediaItem? FindItem(string itemId)
    {
        foreach (BundleMediaItem item in Items)
        {
            if (string.Equals(item.Id, itemId, StringComparison.Ordinal))
            {
                return item;
            }
        }

        return null;
    }
}

/// <summary>
/// One resolved asset: the manifest record with its absolute path and magnitude.
/// </summary>
public sealed class BundleResolvedAsset
{
    internal BundleResolvedAsset(string key, BundleAsset asset, string absolutePath)
    {
        Key = key;
        Asset = asset;
        AbsolutePath = absolutePath;
    }

    /// <summary>The ladder key: <c>preview</c>, <c>full</c>, <c>tile</c>, <c>animated</c>, <c>original</c>, or <c>video</c>.</summary>
    public string Key { get; }

    /// <summary>The manifest record.</summary>
    public BundleAsset Asset { get; }

    /// <summary>The absolute path resolved inside the bundle root.</summary>
    public string AbsolutePath { get; }

    /// <summary>The derivative's width, or the source pixel width on <c>original</c>.</summary>
    public int? Width => Asset.Width;

    /// <summary>The derivative's height, or the source pixel height on <c>original</c>.</summary>
    public int? Height => Asset.Height;

    /// <summary>The asset's recorded bytes.</summary>
    public long? Bytes => Asset.Bytes;
}
