/*
 * Opens a folder bundle by finding bundle.json, deserializing and validating the manifest, then
 * walking each item's assets through path, presence, size, decode and optional hash checks.
 * Structural faults end the open at once with a failed result, while asset problems only drop or
 * degrade the one item and add reports. A single reports list is threaded through the mapper
 * calls, branding resolution and the unknown-member scan, and is handed to both failed and opened
 * results. BundleIntegrity accumulates item counts, original counts and byte totals along the way,
 * and an empty playable set turns the whole open into a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Caller-supplied switches for one open; the same object is passed to each item's HasPlayableAsset
/// check and kept by the OpenedBundle.
/// </summary>
public sealed class BundleOpenOptions
{
    /// <summary>
    /// Whether this host can play video. Set by the caller; the engine never names a video decoder itself.
    /// </summary>
    public bool SupportsVideo { get; set; } = true;

    public bool SupportsAnimation { get; set; } = true;

    /// <summary>
    /// SizeAndCount turns the decode probe off, Full adds a sha256 comparison on top of decoding,
    /// and any other value decodes without hashing.
    /// </summary>
    public BundleVerification Verification { get; set; }

    /// <summary>The readability check. Null uses <see cref="WicBundleAssetProbe"/>.</summary>
    public IBundleAssetProbe? AssetProbe { get; set; }
}

/// <summary>
/// Opens a folder bundle, asking only whether a usable asset exists for every item.
/// </summary>
public static class BundleReader
{
    /// <summary>
    /// Checks run in a fixed order and the first structural failure returns, carrying whatever
    /// reports were gathered up to that point.
    /// </summary>
    public static BundleOpenResult Open(string bundlePath, BundleOpenOptions? options = null)
    {
        // A null options argument gets a fresh default instance, so video and animation support
        // both count as available.
        options ??= new BundleOpenOptions();
        var reports = new List<BundleReport>();

        if (string.IsNullOrWhiteSpace(bundlePath))
            return BundleOpenResult.Failed(
                new BundleError(BundleErrorCode.NotABundle, "No path supplied.") { Path = bundlePath }, reports, null);

        // Accept either the bundle folder or a direct path to bundle.json.
        var root = bundlePath;
        // A path to bundle.json itself, matched case-insensitively, is narrowed to its folder; any
        // other file path stays as is, so the manifest lookup below fails and gives NotABundle.
        if (File.Exists(bundlePath) && string.Equals(Path.GetFileName(bundlePath), "bundle.json", StringComparison.OrdinalIgnoreCase))
            root = Path.GetDirectoryName(bundlePath) ?? bundlePath;

        var manifestPath = Path.Combine(root, "bundle.json");
        if (!File.Exists(manifestPath))
            return BundleOpenResult.Failed(
                new BundleError(BundleErrorCode.NotABundle, "No bundle.json at this path.") { Path = root }, reports, null);

        // Manifest.
        string json;
        // Any read exception, not only I/O ones, becomes ManifestUnreadable with the exception
        // kept as the cause.
        try { json = File.ReadAllText(manifestPath); }
        catch (Exception ex)
        {
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestUnreadable,
                $"Could not read the manifest: {ex.Message}") { Path = manifestPath, Cause = ex }, reports, null);
        }

        BundleManifest? manifest;
        // Only JsonException is turned into a result here; other exceptions from deserialization
        // propagate to the caller.
        try { manifest = JsonSerializer.Deserialize<BundleManifest>(json, BundleFormat.SerializerOptions); }
        catch (JsonException ex)
        {
            // Carries the JSON path of the token that failed, so a support file can point at the bad
            // member.
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                $"Manifest is not valid JSON: {ex.Message}")
            { Path = manifestPath, JsonPath = ex.Path, Cause = ex }, reports, null);
        }

        // A manifest whose JSON is the literal null deserializes without error but yields null, so
        // it needs this separate check.
        if (manifest == null)
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                "Manifest deserialized to nothing.") { Path = manifestPath }, reports, null);

        // The comparison is ordinal, so a different letter case counts as a wrong format.
        if (!string.Equals(manifest.Format, "obdania.bundle", StringComparison.Ordinal))
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                $"format is '{manifest.Format}', expected 'obdania.bundle'.")
            { Path = root, JsonPath = "$.format" }, reports, null);

        if (manifest.FormatVersion == null)
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                "format_version is required.") { Path = root, JsonPath = "$.format_version" }, reports, null);

        // format_version is only required to be present; only min_reader_version decides whether
        // this reader may open the bundle.
        if (manifest.MinReaderVersion == null)
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                "min_reader_version is required.") { Path = root, JsonPath = "$.min_reader_version" }, reports, null);

        // Version dispatch. min_reader_version is the refuse-to-open gate; format_version alone
        // would let a future bundle open and silently behave like v1.
        if (manifest.MinReaderVersion.Value > 1)
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.UnsupportedFutureVersion,
                $"Bundle requires reader version {manifest.MinReaderVersion.Value}; this reader is version 1.")
            {
                Path = root,
                RequiredReaderVersion = manifest.MinReaderVersion.Value,
                SupportedReaderVersion = 1,
            }, reports, null);

        // An empty items list passes here but later reaches the zero-playable branch and fails as
        // NoPlayableMedia.
        if (manifest.Items == null)
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                "items is required.") { Path = root, JsonPath = "$.items" }, reports, null);

        // Forward compatibility: note unknown members, ignore them.
        ReportUnknownMembers(manifest, reports);

        // The mapper and branding calls append their own reports to the shared list instead of
        // failing the open.
        var playback = BundleManifestMapper.ReadPlayback(manifest.Playback, reports);
        var display = BundleManifestMapper.ReadDisplay(manifest.Display, reports);
        var branding = ResolveBranding(manifest.Branding, root, reports);
        // Integrity is sized from every manifest entry, including those later skipped as
        // unsupported or dropped as unplayable.
        var integrity = new BundleIntegrity(manifest.Items.Count);
        var items = new List<BundleMediaItem>(manifest.Items.Count);

        // SizeAndCount skips the decode probe; Full adds the hash check on top of decoding.
        var probe = options.AssetProbe ?? WicBundleAssetProbe.Instance;
        var canRead = options.Verification != BundleVerification.SizeAndCount;

        // expectedAssetBytes sums declared sizes of non-original assets whether or not they
        // resolve; resolvedAssetBytes adds real lengths only for those passing every check.
        long expectedAssetBytes = 0;
        long resolvedAssetBytes = 0;

        for (var index = 0; index < manifest.Items.Count; index++)
        {
            var entry = manifest.Items[index];
            // A null entry or a blank id aborts the whole open, unlike asset faults, which only
            // affect their own item.
            if (entry == null)
            {
                return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                    "items contains a null entry.") { Path = root, JsonPath = $"$.items[{index}]" }, reports, null);
            }
            if (string.IsNullOrWhiteSpace(entry.Id))
            {
                return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                    "an item is missing its id.") { Path = root, JsonPath = $"$.items[{index}].id" }, reports, null);
            }

            var mediaType = BundleManifestMapper.ReadMediaType(entry.MediaType);
            if (mediaType == null)
            {
                // Unknown media_type: counted, reported, skipped. Silently accepting it would corrupt
                // any count display; silently dropping it unreported would hide a reader/bundle
                // version disagreement.
                integrity.UnsupportedMediaCount++;
                integrity.AddMissing(new BundleMissingItem(entry.Id, BundleReportCode.UnsupportedMediaSkipped,
                    $"media_type '{entry.MediaType}' is not supported by this reader."));
                reports.Add(new BundleReport(BundleReportCode.UnsupportedMediaSkipped,
                    $"Item {entry.Id}: media_type '{entry.MediaType}' is unknown to this reader; skipped.")
                { ItemId = entry.Id });
                continue;
            }

            // The item is built before its assets are checked; AddResolved below fills in only the
            // assets that survive.
            var item = new BundleMediaItem(entry, mediaType.Value, root, index);

            var assetUndecodable = false;
            if (entry.Assets != null)
            {
                foreach (var kvp in entry.Assets)
                {
                    var assetKey = kvp.Key;
                    var asset = kvp.Value;
                    // Asset entries with a null value or null path are skipped without a report
                    // and are not counted anywhere.
                    if (asset?.Path == null) continue;

                    // An escaping path fails the entire bundle rather than just this item.
                    if (!IsSafeRelativePath(asset.Path))
                    {
                        return BundleOpenResult.Failed(new BundleError(BundleErrorCode.ManifestMalformed,
                            $"asset path '{asset.Path}' escapes the bundle root.")
                        { Path = root, JsonPath = $"$.items[{index}].assets.{assetKey}.path" }, reports, null);
                    }

                    var isOriginal = string.Equals(assetKey, "original", StringComparison.Ordinal);
                    // Manifest paths use forward slashes and are converted to the platform
                    // separator before joining with the root.
                    var absolutePath = Path.Combine(root, asset.Path.Replace('/', Path.DirectorySeparatorChar));

                    // Originals are counted as expected before any existence check, so a missing
                    // original still raises the expected count; originals never add to either byte
                    // total.
                    if (isOriginal)
                    {
                        integrity.ExpectedOriginalCount++;
                    }
                    else if (asset.Bytes != null)
                    {
                        expectedAssetBytes += asset.Bytes.Value;
                    }

                    var info = new FileInfo(absolutePath);
                    // A missing file does not set assetUndecodable, so an item whose assets are
                    // all absent is recorded as ItemAssetMissing.
                    if (!info.Exists)
                    {
                        AddAssetReport(reports, BundleReportCode.ItemAssetMissing,
                            entry.Id, asset.Path, isOriginal ? "original is absent" : "asset file is absent");
                        continue;
                    }

                    // The size check applies only when the manifest declares bytes; an asset
                    // without a declared size passes on existence alone.
                    if (asset.Bytes != null && info.Length != asset.Bytes.Value)
                    {
                        AddAssetReport(reports, BundleReportCode.ItemAssetMissing, entry.Id, asset.Path,
                            $"expected {asset.Bytes.Value} bytes, found {info.Length}");
                        continue;
                    }

                    // Presence and size are not decodability: defective thumbnails commonly are complete,
                    // exactly-sized files that just will not decode.
                    if (canRead && IsDecodableKind(assetKey) && !probe.CanDecode(absolutePath))
                    {
                        // The decode probe also runs on originals, since only the "video" key is
                        // exempt, so an undecodable original is rejected here as well.
                        assetUndecodable = true;
                        AddAssetReport(reports, BundleReportCode.ItemAssetUndecodable, entry.Id, asset.Path,
                            "file is present and exactly the right size but does not decode");
                        continue;
                    }

                    // The file is hashed only under Full and only when the manifest gives a
                    // sha256, and the hex comparison ignores case.
                    if (options.Verification == BundleVerification.Full
                        && !string.IsNullOrEmpty(asset.Sha256)
                        && !string.Equals(BundleHash.Sha256Hex(absolutePath), asset.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        assetUndecodable = true;
                        AddAssetReport(reports, BundleReportCode.ItemAssetUndecodable, entry.Id, asset.Path,
                            "sha256 does not match the manifest");
                        continue;
                    }

                    // An asset is attached only after passing existence, size, decode and hash
                    // checks, so resolved assets have all been verified.
                    item.AddResolved(assetKey, new BundleResolvedAsset(assetKey, asset, absolutePath));

                    if (isOriginal)
                        integrity.ResolvedOriginalCount++;
                    else
                        resolvedAssetBytes += info.Length;
                }
            }

            // Availability is per item, never per bundle: one truncated original must not brick the
            // playlist. An item with no surviving asset at all is dropped and reported individually.
            if (!item.HasPlayableAsset(options))
            {
                // If any of the item's assets failed decoding or hashing, the item is recorded as
                // undecodable even when others were simply absent.
                integrity.AddMissing(new BundleMissingItem(entry.Id,
                    assetUndecodable ? BundleReportCode.ItemAssetUndecodable : BundleReportCode.ItemAssetMissing,
                    "no usable asset survived the resolution ladder"));
            }
            else
            {
                integrity.CountPlayable();
                items.Add(item);
            }
        }

        // A byte count recorded in the manifest's counts block takes precedence over the sum built
        // from per-asset declarations.
        integrity.ExpectedAssetBytes = manifest.Counts?.AssetBytes ?? expectedAssetBytes;
        integrity.ResolvedAssetBytes = resolvedAssetBytes;

        // A manifest that says originals are included but recorded no count is checked against the
        // items that declared one.
        if (manifest.IncludeOriginals == true && integrity.ExpectedOriginalCount == 0)
        {
            // This fallback only applies when no item declared an "original" asset; with no counts
            // block the expected number stays zero.
            integrity.ExpectedOriginalCount = manifest.Counts?.OriginalFiles ?? 0;
        }

        // This only adds a report; missing originals never turn the open into a failure.
        if (integrity.OriginalsIncomplete)
        {
            reports.Add(new BundleReport(BundleReportCode.OriginalsMissing,
                $"{integrity.MissingOriginalCount} of {integrity.ExpectedOriginalCount} originals are absent or short. " +
                $"Playback is unaffected."));
        }

        // An empty opened set proves the bundle unusable; a non-empty set proves nothing about the
        // items that were not resolved.
        if (items.Count == 0)
        {
            // The failure still carries the integrity tallies, so a caller can show how many items
            // were declared and why none survived.
            return BundleOpenResult.Failed(new BundleError(BundleErrorCode.NoPlayableMedia,
                $"Manifest declared {integrity.ManifestItemCount} items; none of them resolved to a usable asset.")
            { Path = root, Integrity = integrity }, reports, integrity);
        }

        // Missing originals are not a failure: originals exist for export, not playback.
        var opened = new OpenedBundle(root, manifest, playback, display, branding, items, integrity, reports, options);
        // The same reports list instance goes into both the opened bundle and the result.
        return BundleOpenResult.Opened(opened, reports, integrity);
    }

    /// <summary>
    /// Returns the branding even when the logo is rejected or absent; LogoAbsolutePath is set only
    /// when the file exists, and an unsafe logo path is reported rather than fatal, unlike asset
    /// paths.
    /// </summary>
    private static BundleBranding? ResolveBranding(BundleBrandingJson? json, string root, ICollection<BundleReport> reports)
    {
        var branding = BundleManifestMapper.ReadBranding(json, reports);
        if (branding?.LogoAssetRelativePath == null) return branding;

        if (!IsSafeRelativePath(branding.LogoAssetRelativePath))
        {
            reports.Add(new BundleReport(BundleReportCode.BrandingLogoMissing,
                $"branding.logo_asset '{branding.LogoAssetRelativePath}' escapes the bundle root; showing no logo."));
            return branding;
        }

        var absolute = Path.Combine(root, branding.LogoAssetRelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(absolute))
        {
            branding.LogoAbsolutePath = absolute;
        }
        else
        {
            reports.Add(new BundleReport(BundleReportCode.BrandingLogoMissing,
                $"branding.logo_asset '{branding.LogoAssetRelativePath}' is absent; showing the name only."));
        }
        return branding;
    }

    /// <summary>
    /// Whether a manifest path stays inside the bundle root: not rooted, no drive letter and no ".."
    /// segment in either slash spelling.
    /// </summary>
    internal static bool IsSafeRelativePath(string path)
    {
        // A blank path is unsafe; for example "thumbs/a.jpg" passes while "/a.jpg", "C:a.jpg",
        // "../a.jpg" and "x\..\a.jpg" all fail.
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal)) return false;
        if (path.Contains(':')) return false; // drive letters, rooted or relative
        foreach (var segment in path.Split('/', '\\'))
        {
            // Only an exact ".." segment is rejected, so names such as "..a" or "." segments are
            // allowed.
            if (segment == "..") return false;
        }
        return true;
    }

    /// <summary>
    /// Assets the decoder is asked to open. Video is proven only by size: decoding it belongs to the
    /// playback path.
    /// </summary>
    private static bool IsDecodableKind(string assetKey)
        => !string.Equals(assetKey, "video", StringComparison.Ordinal);

    /// <summary>
    /// Builds a one-line message of the form "Item id: path — detail." and also sets the item id
    /// and asset path on the report for structured lookup.
    /// </summary>
    private static void AddAssetReport(ICollection<BundleReport> reports, BundleReportCode code, string itemId, string assetPath, string detail)
    {
        reports.Add(new BundleReport(code, $"Item {itemId}: {assetPath} — {detail}.")
        {
            ItemId = itemId,
            AssetPath = assetPath,
        });
    }

    /// <summary>
    /// Sums unknown members across the root, each known sub-object and every item, and emits at
    /// most one aggregated report, none when the total is zero.
    /// </summary>
    private static void ReportUnknownMembers(BundleManifest manifest, ICollection<BundleReport> reports)
    {
        var unknown = manifest.UnknownMembers?.Count ?? 0;
        unknown += manifest.Playback?.UnknownMembers?.Count ?? 0;
        unknown += manifest.Display?.UnknownMembers?.Count ?? 0;
        unknown += manifest.Derivatives?.UnknownMembers?.Count ?? 0;
        unknown += manifest.Counts?.UnknownMembers?.Count ?? 0;
        unknown += manifest.Branding?.UnknownMembers?.Count ?? 0;
        unknown += manifest.Branding?.Overlay?.UnknownMembers?.Count ?? 0;
        if (manifest.Items != null)
        {
            foreach (var item in manifest.Items) unknown += item?.UnknownMembers?.Count ?? 0;
        }

        if (unknown > 0)
        {
            reports.Add(new BundleReport(BundleReportCode.UnknownFieldsIgnored,
                $"{unknown} unrecognized manifest member(s) were ignored (forward compatibility)."));
        }
    }

    /// <summary>
    /// A string without an offset is taken as UTC and the result is normalized to UTC; blank or
    /// unparseable input gives null rather than throwing.
    /// </summary>
    internal static DateTimeOffset? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }
}
