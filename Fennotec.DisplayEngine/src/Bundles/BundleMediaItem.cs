using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// One playable bundle item: media type, source caption, and the existing resolved assets.
/// </summary>
public sealed class BundleMediaItem
{
    private readonly Dictionary<string, BundleResolvedAsset> _assets = new(StringComparer.Ordinal);
    private readonly HashSet<string> _undecodable = new(StringComparer.Ordinal);

    internal BundleMediaItem(BundleItem raw, MediaType mediaType, string rootPath, int manifestIndex)
    {
        Raw = raw;
        Id = raw.Id;
        MediaType = mediaType;
        RootPath = rootPath;
        ManifestIndex = manifestIndex;
        SourceCreatedUtc = BundleReader.ParseUtc(raw.SourceCreatedUtc);
        SourceModifiedUtc = BundleReader.ParseUtc(raw.SourceModifiedUtc);
        CapturedUtc = BundleReader.ParseUtc(raw.CapturedUtc);
    }

    /// <summary>The verbatim manifest record.</summary>
    public BundleItem Raw { get; }

    /// <summary>The stable item id.</summary>
    public string Id { get; }

    /// <summary>The mirrored media type.</summary>
    public MediaType MediaType { get; }

    /// <summary>The absolute bundle root.</summary>
    public string RootPath { get; }

    /// <summary>The item's index in the manifest's original item array (order-independent identity).</summary>
    public int ManifestIndex { get; }

    /// <summary>The caption the engine shows (the original filename).</summary>
    public string SourceName => Raw.SourceName;

    /// <summary>Original source size, when known.</summary>
    public long? SourceBytes => Raw.SourceBytes;

    /// <summary>Original source creation time — the primary created-sort key.</summary>
    public DateTimeOffset? SourceCreatedUtc { get; }

    /// <summary>Original source modified time — the primary modified-sort key.</summary>
    public DateTimeOffset? SourceModifiedUtc { get; }

    /// <summary>Export capture time — the last-resort sort key.</summary>
    public DateTimeOffset? CapturedUtc { get; }

    /// <summary>Whether the item is animated and its animated asset resolved.</summary>
    public bool IsAnimated => (Raw.Animated ?? false) && _assets.ContainsKey("animated");

    /// <summary>Every resolved asset, by ladder key.</summary>
    public IReadOnlyDictionary<string, BundleResolvedAsset> Assets => _assets;

    /// <summary>The video asset, when it resolved.</summary>
    public BundleResolvedAsset? Video => _assets.TryGetValue("video", out BundleResolvedAsset? value) ? value : null;

    internal void AddResolved(string key, BundleResolvedAsset asset) => _assets[key] = asset;

    /// <summary>Marks an asset path as undecodable so the ladder skips it.</summary>
    internal void MarkUndecodable(string assetPath)
    {
        foreach (KeyValuePair<string, BundleResolvedAsset> pair in _assets)
        {
            // The comparison is case-insensitive and checks both the manifest-relative path and
            // the absolute path, so callers may report either form. Every key that shares the path
            // is marked.
            if (string.Equals(pair.Value.Asset.Path, assetPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Value.AbsolutePath, assetPath, StringComparison.OrdinalIgnoreCase))
            {
                _undecodable.Add(pair.Key);
            }
        }
    }

    /// <summary>
    /// Resolves the still image for a given preferred tier, descending the ladder from that tier.
    /// Returns <see langword="null"/> when no still rung resolved (e.g. a video with no poster/source).
    /// </summary>
    public string? Resolve(string preferredTier)
    {
        // Any tier other than "tile" uses the full ladder, including unknown or misspelled tiers.
        string[] ladder = string.Equals(preferredTier, "tile", StringComparison.Ordinal)
            ? BundleFormat.LadderFromTile
            : BundleFormat.LadderFromFull;
        foreach (string key in ladder)
        {
            // Undecodable rungs are skipped instead of ending the search, so resolution continues
            // to the next rung down.
            if (_undecodable.Contains(key))
            {
                continue;
            }

            if (_assets.TryGetValue(key, out BundleResolvedAsset? asset))
            {
                return asset.AbsolutePath;
            }
        }

        return null;
    }

    /// <summary>Resolves the still path the engine should hand its image slot (always <c>full</c>-tier rungs).</summary>
    public string? ResolveStillPath() => Resolve("full");

    /// <summary>Whether this item can be put on screen with the given capabilities at all.</summary>
    internal bool HasPlayableAsset(BundleOpenOptions options)
    {
        if (ResolveStillPath() != null)
        {
            return true;
        }

        // A video counts as playable only when the host supports video; otherwise the item needs a
        // still rung.
        return options.SupportsVideo && Video != null;
    }

    /// <summary>Converts the item to the engine's <see cref="ImageItem"/>, or <see langword="null"/> when it has no usable asset.</summary>
    internal ImageItem? ToImageItem(BundleOpenOptions options, int originalIndex)
    {
        // When the source name is empty, the item id is used as the caption, so the caption is
        // never blank.
        string caption = string.IsNullOrEmpty(SourceName) ? Id : SourceName;

        if (MediaType == MediaType.Video)
        {
            BundleResolvedAsset? video = Video;
            if (options.SupportsVideo && video != null)
            {
                // The tier comes only from the file extension; an extension that is not recognized
                // yields a null tier.
                VideoTier? tier = VideoExtensions.TierFor(Path.GetExtension(video.AbsolutePath));
                return new ImageItem(
                    video.AbsolutePath,
                    caption,
                    originalIndex,
                    false,
                    AnimationType.None,
                    null,
                    null,
                    MediaType.Video,
                    tier)
                {
                    Metadata = new ImageMetadata(caption)
                };
            }

            // When video is unsupported or has no resolved file, the video item falls back to a
            // still image, typed as Image so the engine does not try to play it.
            string? posterPath = ResolveStillPath();
            if (posterPath == null)
            {
                return null;
            }

            return new ImageItem(posterPath, caption, originalIndex, false, AnimationType.None, null, null, MediaType.Image, null)
            {
                Metadata = new ImageMetadata(caption)
            };
        }

        // Image / live photo.
        if (IsAnimated && options.SupportsAnimation && _assets.TryGetValue("animated", out BundleResolvedAsset? animated)
            && !_undecodable.Contains("animated"))
        {
            // Only a .webp extension, in any case, counts as WebP; every other animated extension
            // is treated as GIF.
            AnimationType animationType = Path.GetExtension(animated.AbsolutePath).ToLowerInvariant() == ".webp"
                ? AnimationType.WebP
                : AnimationType.Gif;
            return new ImageItem(animated.AbsolutePath, caption, originalIndex, true, animationType, null, null, MediaType.Image, null)
            {
                Metadata = new ImageMetadata(caption)
            };
        }

        // This is reached when animation is unsupported, missing, or marked undecodable.
        string? stillPath = ResolveStillPath();
        if (stillPath == null)
        {
            return null;
        }

        return new ImageItem(stillPath, caption, originalIndex, false, AnimationType.None, null, null, MediaType.Image, null)
        {
            Metadata = new ImageMetadata(caption)
        };
    }
}
