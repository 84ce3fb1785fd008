using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Writes one self-contained export folder: tiered media derivatives, video and animated
/// assets, optional originals, an optional with-player payload, optional branding and one
/// bundle.json. <see cref="Write"/> applies <see cref="BundleWriteRequest.EmitSha256"/>,
/// <see cref="BundleWriteRequest.IncludeOriginals"/> and <see cref="BundleWriteRequest.Branding"/>.
/// </summary>
public static class BundleWriter
{
    /// <summary>
    /// Ceiling for the " 2"…" 999" suffixes tried against an existing folder of the
    /// same name.
    /// </summary>
    public const int MaxFolderNameSuffix = 999;

    /// <summary>
    /// Runs a bundle export. The caller owns threading; <paramref name="progress"/> is
    /// reported from the calling thread. Never throws for handled problems — outcomes are
    /// in the returned result.
    /// </summary>
    public static BundleWriteResult Write(
        BundleWriteRequest request,
        IProgress<BundleWriteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A null request is a caller bug and throws; every other problem below comes back as a
        // failed result.
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        var reports = new List<BundleWriteReport>();

        // This is checked before anything is scanned or hashed, so an empty destination costs no
        // disk work.
        if (string.IsNullOrWhiteSpace(request.DestinationDirectory))
        {
            return BundleWriteResult.Failed(BundleWriteErrorCode.DestinationUnwritable,
                "No destination directory.");
        }

        // Preflight.
        var includeOriginals = request.IncludeOriginals
                               ?? request.Flavor == BundleFlavor.WithPlayer;

        if (request.Flavor == BundleFlavor.WithPlayer)
        {
            if (string.IsNullOrWhiteSpace(request.PlayerPayloadDirectory) ||
                !Directory.Exists(request.PlayerPayloadDirectory))
            {
                return BundleWriteResult.Failed(BundleWriteErrorCode.PlayerPayloadMissing,
                    "A with-player export needs a player payload directory.");
            }

            // The manifest below is written with MinReaderVersion 1. A bundled player that reads
            // less than that would reject its own bundle, so the export stops before any file is
            // written.
            if (request.PlayerReaderCapabilityVersion < 1)
            {
                return BundleWriteResult.Failed(BundleWriteErrorCode.PlayerTooOldForBundle,
                    $"The bundled player reads format version {request.PlayerReaderCapabilityVersion}, " +
                    "but this bundle requires 1. " +
                    "Refusing to write a stick whose own player would reject it.");
            }
        }

        // Scan.
        progress?.Report(new BundleWriteProgress(BundleWritePhase.Scanning, 0, 0, null));
        // The sources come back as full paths with no repeats, files first and then each folder's
        // files in sorted order. That order decides which copy wins the content dedupe below.
        var sourcePaths = CollectSources(request);
        if (sourcePaths.Count == 0)
        {
            return BundleWriteResult.Failed(BundleWriteErrorCode.NoSourceMedia,
                "No supported media found in the sources.");
        }

        var records = new List<SourceRecord>(sourcePaths.Count);
        // Items are grouped by short id so that any short id shared by two different hashes can be
        // found once every file is hashed.
        var shortIndex = new Dictionary<string, List<SourceRecord>>(StringComparer.Ordinal);
        var byHash = new Dictionary<string, SourceRecord>(StringComparer.Ordinal);

        // Hash each file with SHA-256 and dedupe.
        var hashed = 0;
        foreach (var path in sourcePaths)
        {
            // Nothing is staged yet, so a cancel here has nothing to clean up.
            if (cancellationToken.IsCancellationRequested)
            {
                return BundleWriteResult.Failed(BundleWriteErrorCode.Cancelled, "Cancelled.", reports);
            }

            // Progress is reported before the file is hashed, so the current count is the number
            // of files already handled: 0 of N for the first file.
            progress?.Report(new BundleWriteProgress(BundleWritePhase.Hashing, hashed,
                sourcePaths.Count, Path.GetFileName(path)));
            hashed++;

            string sha256;
            FileInfo info;
            try
            {
                info = new FileInfo(path);
                // A file that vanished between the scan and this point is skipped without a
                // report.
                if (!info.Exists)
                    continue;
                sha256 = BundleHash.Sha256Hex(path);
            }
            catch (Exception ex)
            {
                reports.Add(new BundleWriteReport(BundleWriteReportCode.SourceUndecodable,
                    Path.GetFileName(path) + " could not be read: " + ex.Message) { SourcePath = path });
                continue;
            }

            // Dedupe is by full SHA-256 of the content, not by path. The first path in scan order
            // is kept, and later identical files only add a report.
            if (byHash.ContainsKey(sha256))
            {
                // The identical file is already in the bundle once — keep the first copy.
                reports.Add(new BundleWriteReport(BundleWriteReportCode.DuplicateSourceMerged,
                    Path.GetFileName(path) + " has the same content as " +
                    Path.GetFileName(byHash[sha256].Path) + "; exported once.") { SourcePath = path });
                continue;
            }

            var record = new SourceRecord(path, info, sha256);
            byHash[sha256] = record;
            records.Add(record);

            // Every distinct hash joins the group for its short id. A group with more than one
            // record means the short form would be ambiguous.
            var shortId = BundleHash.ShortId(sha256);
            if (!shortIndex.TryGetValue(shortId, out var group))
            {
                group = new List<SourceRecord>();
                shortIndex[shortId] = group;
            }

            group.Add(record);
        }

        // Resolve ids: collisions extend that item to 32 hex and report it.
        foreach (var (shortId, group) in shortIndex)
        {
            // A unique short id stays as the item id, the same value SourceRecord starts with.
            if (group.Count == 1)
            {
                group[0].Id = shortId;
                continue;
            }

            // Every member of a colliding group moves to the long id, not just the later ones, so
            // no item keeps an ambiguous short id.
            foreach (var record in group)
            {
                record.Id = BundleHash.LongId(record.Sha256);
            }

            reports.Add(new BundleWriteReport(BundleWriteReportCode.HashCollisionExtended,
                $"{group.Count} items shared the short id {shortId}; " +
                "all extended to 32 hex."));
        }

        // The injected encoder and video source take priority; the built-in ones are used only
        // when the request leaves them null.
        var encoder = request.DerivativeEncoder ?? MagickDerivativeEncoder.Instance;
        var videoSource = request.VideoSource ?? MediaFoundationVideoSource.Instance;

        // The result is created now so the per-item writers can add their counters to it. The
        // manifest counts below are read back from it after every item is written, and BundlePath
        // is set again to the folder name actually used.
        var result = BundleWriteResult.Ok(
            Path.Combine(request.DestinationDirectory, request.BundleFolderName), reports);

        // Stage the bundle, then write each item's tiers, with-player copy and manifest.
        string partialPath;
        try
        {
            // Everything is written into a separate staging folder. The final name is only touched
            // by the move at the end.
            partialPath = ClaimStagingDirectory(request.DestinationDirectory, request.BundleFolderName);
            Directory.CreateDirectory(Path.Combine(partialPath, "media", "tile"));
            Directory.CreateDirectory(Path.Combine(partialPath, "media", "full"));
        }
        catch (Exception ex)
        {
            return BundleWriteResult.Failed(BundleWriteErrorCode.DestinationUnwritable,
                "Could not prepare the destination: " + ex.Message, reports);
        }

        var items = new List<BundleItem>(records.Count);
        var written = 0;
        // Set while an earlier bundle stands aside in a staging folder for a re-export, so a
        // failure puts it back.
        string? replacedBundle = null, setAside = null;

        try
        {
            foreach (var record in records)
            {
                // From here on a staging folder exists, so a cancel deletes it before returning.
                if (cancellationToken.IsCancellationRequested)
                {
                    SafeDelete(partialPath);
                    return BundleWriteResult.Failed(BundleWriteErrorCode.Cancelled, "Cancelled.", reports);
                }

                progress?.Report(new BundleWriteProgress(BundleWritePhase.WritingDerivatives,
                    written, records.Count, Path.GetFileName(record.Path)));

                var item = WriteItem(record, request, partialPath, encoder, videoSource,
                    reports, result, includeOriginals);
                // An item that produced no usable asset has already been reported and is left out.
                // It is not counted in written.
                if (item is null)
                    continue;

                items.Add(item);
                written++;
            }

            // Sources were found, but none survived decoding or poster extraction. The empty
            // staging folder is removed rather than turned into an empty bundle.
            if (items.Count == 0)
            {
                SafeDelete(partialPath);
                return BundleWriteResult.Failed(BundleWriteErrorCode.NoSourceMedia,
                    "Nothing could be exported: no source file produced a usable derivative.", reports);
            }

            // With-player payload.
            List<BundlePlayerEntry>? players = null;
            if (request.Flavor == BundleFlavor.WithPlayer)
            {
                progress?.Report(new BundleWriteProgress(BundleWritePhase.CopyingPlayer, written, records.Count, null));
                players = CopyPlayerPayload(request, partialPath, result);
            }

            // Branding logo asset — copied into the bundle under a fixed, portable name.
            string? brandingLogoAsset = null;
            var logoSource = request.Branding?.LogoSourcePath;
            // The logo is optional. A missing or failed copy only adds a report; the branding
            // section is still written, just without a logo asset.
            if (logoSource is not null)
            {
                try
                {
                    if (File.Exists(logoSource))
                    {
                        Directory.CreateDirectory(Path.Combine(partialPath, "assets/branding".Replace('/', Path.DirectorySeparatorChar)));
                        var logoTarget = Path.Combine(partialPath, "assets/branding/logo.png".Replace('/', Path.DirectorySeparatorChar));
                        File.Copy(logoSource, logoTarget, overwrite: true);
                        // The manifest records a forward-slash path no matter which separator the
                        // file system uses.
                        brandingLogoAsset = "assets/branding/logo.png";
                    }
                    else
                    {
                        reports.Add(new BundleWriteReport(BundleWriteReportCode.BrandingLogoUnavailable,
                            "Branding logo '" + Path.GetFileName(logoSource) + "' was not found; the section was written without a logo.") { SourcePath = logoSource });
                    }
                }
                catch (Exception ex)
                {
                    reports.Add(new BundleWriteReport(BundleWriteReportCode.BrandingLogoUnavailable,
                        "Branding logo could not be copied: " + ex.Message) { SourcePath = logoSource });
                }
            }

            // bundle.json, the one manifest for the folder.
            progress?.Report(new BundleWriteProgress(BundleWritePhase.WritingManifest, written, records.Count, null));

            var playback = request.Playback ?? new BundlePlaybackPreferences();
            // A Shuffle sort with no seed gets a new random seed here. Once it is written to the
            // manifest, every player of this bundle shows the same order.
            if (playback.Sort == BundleSort.Random && playback.ShuffleSeed is null)
            {
                // A fresh order per export; freezing it here is what lets a stick promise one
                // stable order.
                playback.ShuffleSeed = NewShuffleSeed();
            }

            // The seed is reported only for Shuffle. Any other sort reports null even if the
            // preferences carried a seed.
            result.ShuffleSeed = playback.Sort == BundleSort.Random ? playback.ShuffleSeed : null;

            // This must be built after the item loop and the player copy: Counts reads the asset,
            // original and byte totals those steps added to the result.
            var manifest = new BundleManifest
            {
                Format = "obdania.bundle",
                FormatVersion = 2,
                MinReaderVersion = 1,
                BundleId = Guid.NewGuid().ToString(),
                Title = string.IsNullOrWhiteSpace(request.Title) ? request.BundleFolderName : request.Title,
                CreatedUtc = FormatUtc(DateTimeOffset.UtcNow),
                CreatedBy = new BundleCreatedBy
                {
                    App = request.AppName,
                    AppVersion = request.AppVersion,
                    Platform = "windows",
                    WriterVersion = 2,
                },
                Flavor = BundleFlavorNames.ToManifestValue(request.Flavor),
                IncludeOriginals = includeOriginals ? true : null,
                Counts = new BundleCounts
                {
                    Items = items.Count,
                    AssetFiles = result.AssetFilesWritten,
                    AssetBytes = result.AssetBytesWritten,
                    OriginalFiles = includeOriginals ? result.OriginalsWritten : null,
                    OriginalBytes = includeOriginals ? result.OriginalBytesWritten : null,
                },
                Derivatives = new BundleDerivatives
                {
                    Tiers = new List<BundleTier>
                    {
                        new() { Name = "tile", TargetLongEdge = 1200, Dir = "media/tile" },
                        new() { Name = "full", TargetLongEdge = 2160, Dir = "media/full" },
                    },
                    FiltersBakedIn = false,
                    OrientationBakedIn = true,
                    MetadataStripped = true,
                },
                Playback = BundleManifestMapper.WritePlayback(playback),
                Display = BundleManifestMapper.WriteDisplay(request.Display),
                Branding = BundleManifestMapper.WriteBranding(request.Branding, brandingLogoAsset),
                Players = players,
                Items = items,
            };

            // Write bundle.json into the staging folder, then move the folder to its final name.
            WriteManifest(manifest, Path.Combine(partialPath, "bundle.json"));
            // The README reads the finished manifest for its title, item count and creation time,
            // so it is written after it.
            if (request.WriteReadme)
            {
                WriteReadmeFile(manifest, Path.Combine(partialPath, "README.txt"), request.Flavor);
            }

            progress?.Report(new BundleWriteProgress(BundleWritePhase.Finalizing, written, records.Count, null));

            // The final name is worked out only now, just before the move, so a folder that
            // appeared while the export ran is still seen.
            var finalName = ResolveBundleFolderName(request.DestinationDirectory, request.BundleFolderName)
                            ?? throw new IOException($"Every folder name from '{request.BundleFolderName}' to " +
                                                     $"'{request.BundleFolderName} {MaxFolderNameSuffix}' is already taken.");
            var finalPath = Path.Combine(request.DestinationDirectory, finalName);

            // The marker must go before the move. Otherwise the finished bundle would carry it,
            // and a later export could take the bundle for a leftover staging folder.
            File.Delete(Path.Combine(partialPath, ".bundle-staging")); // our own, never part of a bundle
            // IsExistingBundle is checked again here, right before the replace. Only a folder whose
            // bundle.json carries the format tag is ever replaced.
            if (IsExistingBundle(finalPath))
            {
                // RE-EXPORT: only a folder that already carries a bundle.json is replaced. A folder
                // that is NOT a bundle never reaches this branch: ResolveBundleFolderName already
                // walked past it to the next free name. The old bundle is moved aside into a marked
                // staging folder, and deleted only once the new one stands under its name.
                replacedBundle = finalPath;
                setAside = ClaimStagingDirectory(request.DestinationDirectory, request.BundleFolderName);
                Directory.Move(finalPath, Path.Combine(setAside, "replaced"));
                result.ReplacedExistingBundle = true;
            }

            // The final folder either does not exist or was just moved aside, so the move does not
            // land inside an existing folder.
            Directory.Move(partialPath, finalPath);
            if (setAside is not null)
                SafeDelete(setAside);

            result.BundlePath = finalPath;
            result.ItemsWritten = items.Count;
            return result;
        }
        catch (Exception ex)
        {
            // Only the staging folder is removed — never the final destination. A bundle moved
            // aside for a re-export goes back under its name.
            SafeDelete(partialPath);
            if (setAside is not null)
            {
                try
                {
                    if (!Directory.Exists(replacedBundle))
                        Directory.Move(Path.Combine(setAside, "replaced"), replacedBundle!);
                    SafeDelete(setAside);
                }
                catch (Exception) { }
            }
            // A failure after staging keeps the reports gathered so far, so skipped and merged
            // items are still visible.
            return BundleWriteResult.Failed(BundleWriteErrorCode.WriteFailed, ex.Message, reports);
        }
    }

    // ---- sources ---------------------------------------------------------

    /// <summary>
    /// Files and folders the user chose, expanded to a flat, supported, de-duplicated list.
    /// Images are always supported; videos only with <see cref="BundleWriteRequest.IncludeVideos"/>.
    /// </summary>
    public static List<string> CollectSources(BundleWriteRequest request)
    {
        // Paths are compared case-insensitively on their full form, so the same file given as a
        // file and again inside a folder is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        void Consider(string path)
        {
            if (!IsSupported(path, request.IncludeVideos))
                return;
            var full = Path.GetFullPath(path);
            if (seen.Add(full))
                result.Add(full);
        }

        // A listed file that does not exist is dropped silently. It never reaches the hashing step
        // or the reports.
        foreach (var file in request.SourceFiles)
        {
            if (File.Exists(file))
                Consider(file);
        }

        foreach (var folder in request.SourceFolders)
        {
            if (!Directory.Exists(folder))
                continue;
            // Recursive, in a stable order; a subfolder that cannot be read is passed over.
            var files = Directory.GetFiles(folder, "*",
                new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 });
            // The sort makes the export order the same from run to run, whatever order the file
            // system lists files in.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
                Consider(file);
        }

        return result;
    }

    private static bool IsSupported(string path, bool includeVideos)
    {
        if (ImageExtensions.IsImageFile(path))
            return true;
        return includeVideos && VideoExtensions.IsVideoFile(path);
    }

    // ---- per-item --------------------------------------------------------

    private static BundleItem? WriteItem(
        SourceRecord record,
        BundleWriteRequest request,
        string partialPath,
        IBundleDerivativeEncoder encoder,
        IBundleVideoSource videoSource,
        List<BundleWriteReport> reports,
        BundleWriteResult result,
        bool includeOriginals)
    {
        // A video file always takes the poster path, even if the image check would also accept its
        // extension.
        var isVideo = VideoExtensions.IsVideoFile(record.Path);
        var assets = new Dictionary<string, BundleAsset>(StringComparer.Ordinal);

        var item = new BundleItem
        {
            Id = record.Id,
            MediaType = BundleManifestMapper.WriteMediaType(isVideo ? MediaType.Video : MediaType.Image),
            SourceName = request.IncludeSourceNames ? SanitizeSourceName(Path.GetFileName(record.Path)) : null,
            SourceBytes = record.Info.Length,
            SourceCreatedUtc = FormatUtc(record.Info.CreationTimeUtc),
            SourceModifiedUtc = FormatUtc(record.Info.LastWriteTimeUtc),
            Assets = assets,
        };

        if (isVideo)
        {
            var inspection = videoSource.Inspect(record.Path);
            // A video with no poster is left out entirely. Its file is never copied, because the
            // item would have nothing to show in the Tile and Full tiers.
            if (inspection.Outcome == BundlePosterOutcome.Unavailable || inspection.Poster is null)
            {
                result.VideoPosterUnavailableCount++;
                reports.Add(new BundleWriteReport(BundleWriteReportCode.VideoPosterUnavailable,
                    Path.GetFileName(record.Path) + " could not produce a poster frame and was left out.")
                { SourcePath = record.Path });
                return null;
            }

            // A poster from the fallback timestamp is still used. It is only counted and reported.
            if (inspection.Outcome == BundlePosterOutcome.FallbackTimestamp)
            {
                result.VideoPosterFallbackCount++;
                reports.Add(new BundleWriteReport(BundleWriteReportCode.VideoPosterFallbackUsed,
                    Path.GetFileName(record.Path) + ": poster came from the fallback timestamp.")
                { SourcePath = record.Path });
            }

            if (!WritePosterTiers(inspection.Poster, record, partialPath, assets, request, result))
            {
                result.VideoPosterUnavailableCount++;
                reports.Add(new BundleWriteReport(BundleWriteReportCode.VideoPosterUnavailable,
                    Path.GetFileName(record.Path) + ": poster frame could not be written; item left out.")
                { SourcePath = record.Path });
                return null;
            }

            // The original video, byte-for-byte. Never re-encoded.
            Directory.CreateDirectory(Path.Combine(partialPath,
                "media/video".Replace('/', Path.DirectorySeparatorChar)));
            // The video is stored under its content id. Two sources with the same file name cannot
            // clash, and the lower-cased extension keeps the container recognisable.
            var ext = Path.GetExtension(record.Path).ToLowerInvariant();
            var relVideo = "media/video/" + record.Id + ext;
            var videoTarget = Path.Combine(partialPath, relVideo.Replace('/', Path.DirectorySeparatorChar));
            File.Copy(record.Path, videoTarget, overwrite: true);
            var videoFile = new FileInfo(videoTarget);

            // Width, height and duration are written only when positive. A zero or unknown value
            // from the inspection is left out rather than written as 0.
            assets["video"] = new BundleAsset
            {
                Path = relVideo,
                Width = inspection.Width is > 0 ? inspection.Width : null,
                Height = inspection.Height is > 0 ? inspection.Height : null,
                Bytes = videoFile.Length,
                // A whole-file hash belongs on the asset that holds the whole file.
                Sha256 = request.EmitSha256 ? record.Sha256 : null,
                DurationSeconds = inspection.DurationSeconds is > 0 ? inspection.DurationSeconds : null,
                Container = BundleContainers.FromExtension(record.Path),
                VideoCodec = inspection.VideoCodec ?? BundleContainers.UnknownCodec,
                AudioCodec = inspection.HasAudio ? inspection.AudioCodec ?? BundleContainers.UnknownCodec : BundleContainers.NoAudio,
                HasAudio = inspection.HasAudio,
            };
            result.AssetFilesWritten++;
            result.AssetBytesWritten += videoFile.Length;
        }
        else
        {
            // For images, one written tier is enough to keep the item. Posters, by contrast, need
            // both tiers.
            if (!WriteImageTiers(record, partialPath, encoder, assets, request, result))
            {
                result.UndecodableSourceCount++;
                reports.Add(new BundleWriteReport(BundleWriteReportCode.SourceUndecodable,
                    Path.GetFileName(record.Path) + " could not be decoded and was left out.")
                { SourcePath = record.Path });
                return null;
            }

            // An animated GIF / WebP keeps its own motion as a third asset, beside the still
            // tiers above; above the size cap the export keeps only the still and says so.
            if (TryWriteAnimatedAsset(record, partialPath, assets, request, result, reports))
                item.Animated = true;
        }

        // The true original: the unmodified source, not a re-encode.
        if (includeOriginals)
        {
            Directory.CreateDirectory(Path.Combine(partialPath, "originals"));
            var ext = Path.GetExtension(record.Path).ToLowerInvariant();
            var relOriginal = "originals/" + record.Id + ext;
            var originalTarget = Path.Combine(partialPath, relOriginal.Replace('/', Path.DirectorySeparatorChar));
            File.Copy(record.Path, originalTarget, overwrite: true);
            var originalFile = new FileInfo(originalTarget);

            assets["original"] = new BundleAsset
            {
                Path = relOriginal,
                Bytes = originalFile.Length,
                // A whole-file hash of the original file.
                Sha256 = request.EmitSha256 ? record.Sha256 : null,
            };
            result.OriginalsWritten++;
            result.OriginalBytesWritten += originalFile.Length;
        }

        return item;
    }

    /// <summary>
    /// Images get two encodes — the bounded derivatives (Tile 1200 / Full 2160).
    /// </summary>
    private static bool WriteImageTiers(
        SourceRecord record,
        string partialPath,
        IBundleDerivativeEncoder encoder,
        Dictionary<string, BundleAsset> assets,
        BundleWriteRequest request,
        BundleWriteResult result)
    {
        var wroteAny = false;
        // The tier names and edges must match the Tiers list in the manifest: tile 1200, full
        // 2160.
        foreach (var (tier, edge) in new[] { ("tile", 1200), ("full", 2160) })
        {
            var dir = Path.Combine(partialPath, ("media/" + tier).Replace('/', Path.DirectorySeparatorChar));
            var basePath = Path.Combine(dir, record.Id);

            // The encoder picks the output extension, so a tier's file type can differ from the
            // source's.
            var encoded = encoder.WriteDerivative(record.Path, basePath, edge, out var extension);
            // A failed tier is skipped, and the other tier can still keep the item.
            if (encoded is null)
                continue;

            var relPath = "media/" + tier + "/" + record.Id + extension;
            assets[tier] = new BundleAsset
            {
                Path = relPath,
                Width = encoded.Width,
                Height = encoded.Height,
                Bytes = encoded.Bytes,
                Sha256 = request.EmitSha256
                    ? BundleHash.Sha256Hex(Path.Combine(partialPath, relPath.Replace('/', Path.DirectorySeparatorChar)))
                    : null,
            };
            result.AssetFilesWritten++;
            result.AssetBytesWritten += encoded.Bytes;
            wroteAny = true;
        }

        // No tier written means the image could not be decoded.
        return wroteAny;
    }

    /// <summary>
    /// Poster frames are always written as JPEG. The Tile and Full tiers must both write;
    /// otherwise the video is reported unavailable.
    /// </summary>
    private static bool WritePosterTiers(
        System.Windows.Media.Imaging.BitmapSource poster,
        SourceRecord record,
        string partialPath,
        Dictionary<string, BundleAsset> assets,
        BundleWriteRequest request,
        BundleWriteResult result)
    {
        var wroteAny = false;
        foreach (var (tier, edge) in new[] { ("tile", 1200), ("full", 2160) })
        {
            var dir = Path.Combine(partialPath, ("media/" + tier).Replace('/', Path.DirectorySeparatorChar));
            var basePath = Path.Combine(dir, record.Id);

            var encoded = BundlePosterWriter.Write(poster, basePath, edge);
            if (encoded is null)
                continue;

            // The extension is fixed to .jpg here because the poster writer always writes JPEG.
            var relPath = "media/" + tier + "/" + record.Id + ".jpg";
            assets[tier] = new BundleAsset
            {
                Path = relPath,
                Width = encoded.Width,
                Height = encoded.Height,
                Bytes = encoded.Bytes,
                Sha256 = request.EmitSha256
                    ? BundleHash.Sha256Hex(Path.Combine(partialPath, relPath.Replace('/', Path.DirectorySeparatorChar)))
                    : null,
            };
            result.AssetFilesWritten++;
            result.AssetBytesWritten += encoded.Bytes;
            wroteAny = true;
        }

        // A poster needs both tiers. A lone tier is taken back out of the bundle and its counts.
        if (wroteAny && assets.ContainsKey("tile") && assets.ContainsKey("full"))
            return true;
        foreach (var lone in assets.Values)
        {
            File.Delete(Path.Combine(partialPath, lone.Path!.Replace('/', Path.DirectorySeparatorChar)));
            result.AssetFilesWritten--;
            result.AssetBytesWritten -= lone.Bytes ?? 0;
        }
        return false;
    }

    /// <summary>
    /// Copies an animated source verbatim as the third asset. A source over the
    /// 25 MB animation cap is left as a still and reported.
    /// </summary>
    private static bool TryWriteAnimatedAsset(
        SourceRecord record,
        string partialPath,
        Dictionary<string, BundleAsset> assets,
        BundleWriteRequest request,
        BundleWriteResult result,
        List<BundleWriteReport> reports)
    {
        // Only animated WebP and multi-frame GIF get a third asset. A still GIF or WebP keeps just
        // its tiers.
        if (!IsAnimatedSource(record.Path))
            return false;

        // The cap is 25 MB in binary units: 25 × 1,048,576 = 26,214,400 bytes.
        if (record.Info.Length > 26214400L)
        {
            result.AnimatedDowngradedCount++;
            reports.Add(new BundleWriteReport(BundleWriteReportCode.AnimatedAssetOmitted,
                $"{Path.GetFileName(record.Path)} is {record.Info.Length / 1048576} MB, over the " +
                "25 MB animation cap; exported as a still.")
            { SourcePath = record.Path });
            return false;
        }

        Directory.CreateDirectory(Path.Combine(partialPath,
            "media/animated".Replace('/', Path.DirectorySeparatorChar)));
        var ext = Path.GetExtension(record.Path).ToLowerInvariant();
        var relPath = "media/animated/" + record.Id + ext;
        var target = Path.Combine(partialPath, relPath.Replace('/', Path.DirectorySeparatorChar));

        File.Copy(record.Path, target, overwrite: true);
        var file = new FileInfo(target);

        assets["animated"] = new BundleAsset
        {
            Path = relPath,
            Bytes = file.Length,
            Sha256 = request.EmitSha256 ? record.Sha256 : null,
        };
        result.AssetFilesWritten++;
        result.AssetBytesWritten += file.Length;
        return true;
    }

    /// <summary>
    /// True for an animated WebP, or a GIF with more than one frame.
    /// An unreadable or still file is <c>false</c>.
    /// </summary>
    public static bool IsAnimatedSource(string path)
    {
        // A path with no extension gives an empty string and falls through to false.
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        try
        {
            if (ext == ".webp")
                return WebPAnimationDetector.IsAnimated(path);
            if (ext != ".gif")
                return false;

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoder = new System.Windows.Media.Imaging.GifBitmapDecoder(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // Loading the whole GIF lets the frame count be read. A still GIF has exactly one
            // frame.
            return decoder.Frames.Count > 1;
        }
        catch (Exception)
        {
            // An unreadable or corrupt file counts as not animated, so it is exported only as a
            // still.
            return false;
        }
    }

    // ---- with-player -----------------------------------------------------

    private static List<BundlePlayerEntry> CopyPlayerPayload(
        BundleWriteRequest request, string partialPath, BundleWriteResult result)
    {
        // The payload lives under player/<platform>, and the manifest records that same
        // forward-slash path as PayloadDir.
        var payloadRel = "player/" + request.PlayerPlatform;
        var payloadDir = Path.Combine(partialPath, payloadRel.Replace('/', Path.DirectorySeparatorChar));
        var bytes = CopyDirectory(request.PlayerPayloadDirectory!, payloadDir);

        // The entry file, also reachable at the bundle root, so a stick has one obvious launcher.
        var rootEntry = Path.Combine(payloadDir, request.PlayerEntryFileName);
        // The root copy is made only if the payload actually contains the entry file. Its bytes
        // are added to the player total.
        if (File.Exists(rootEntry))
        {
            var atRoot = Path.Combine(partialPath, request.PlayerEntryFileName);
            File.Copy(rootEntry, atRoot, overwrite: true);
            bytes += new FileInfo(atRoot).Length;
        }

        result.PlayerBytesWritten = bytes;

        return new List<BundlePlayerEntry>
        {
            new()
            {
                Platform = request.PlayerPlatform,
                Entry = request.PlayerEntryFileName,
                PayloadDir = payloadRel,
                PlayerVersion = request.PlayerVersion,
                ReaderCapabilityVersion = request.PlayerReaderCapabilityVersion,
                Bytes = bytes,
            },
        };
    }

    private static long CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        long bytes = 0;

        // Files are copied before subfolders are recursed into. The returned total is the byte
        // size of every copied file at every depth.
        foreach (var file in Directory.GetFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target, overwrite: true);
            bytes += new FileInfo(target).Length;
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            bytes += CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
        }

        return bytes;
    }

    // ---- manifest + README ----------------------------------------------

    /// <summary>Writes the manifest as UTF-8 without a BOM, with LF line endings.</summary>
    internal static void WriteManifest(BundleManifest manifest, string path)
    {
        // The replace below turns any CRLF line breaks in the JSON into LF, so the file is
        // byte-identical on every platform.
        var json = JsonSerializer.Serialize(manifest, BundleFormat.SerializerOptions);

        // LF line endings, the same on every platform.
        json = json.Replace("\r\n", "\n");
        // A UTF-8 encoder built with false writes no byte-order mark.
        var bytes = new UTF8Encoding(false).GetBytes(json);
        File.WriteAllBytes(path, bytes);
    }

    private static void WriteReadmeFile(BundleManifest manifest, string path, BundleFlavor flavor)
    {
        var sb = new StringBuilder();
        sb.Append(manifest.Title).Append('\n');
        // The underline is as long as the title in UTF-16 chars. A null title gives an empty line.
        sb.Append(new string('=', (manifest.Title ?? string.Empty).Length)).Append('\n').Append('\n');
        sb.Append("This folder is a Obdania slideshow bundle.\n\n");
        sb.Append($"Photos and videos: {manifest.Items?.Count ?? 0}\n");
        sb.Append($"Created: {manifest.CreatedUtc}\n\n");

        if (flavor == BundleFlavor.WithPlayer)
        {
            sb.Append("To play it: double-click \"Play Slideshow.exe\" in this folder.\n");
            sb.Append("Nothing is installed, and nothing is changed on your computer.\n\n");
        }
        else
        {
            sb.Append("To play it: open this folder in Rando or Obdania.\n\n");
        }

        sb.Append("You can copy this whole folder anywhere — a USB stick, another computer,\n");
        sb.Append("or a cloud drive. Keep the folder together; the files inside refer to each other.\n");

        File.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(sb.ToString()));
    }

    // ---- helpers ---------------------------------------------------------

    /// <summary>A fresh shuffle seed: non-negative, JS-safe (below 2^53).</summary>
    public static long NewShuffleSeed()
    {
        Span<byte> bytes = stackalloc byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        // The remainder is smaller in magnitude than 2^53 − 1, which keeps Math.Abs away from
        // long.MinValue. The seed falls in 0 … 2^53 − 2, which a JavaScript number holds exactly.
        return Math.Abs(BitConverter.ToInt64(bytes) % 9007199254740991L);
    }

    /// <summary>
    /// The exported file name as it goes on the record: a lone UTF-16 surrogate becomes
    /// U+FFFD, and the name is cut to 255 chars without splitting a surrogate pair.
    /// </summary>
    internal static string? SanitizeSourceName(string? name)
    {
        // Null and empty names are returned unchanged.
        if (string.IsNullOrEmpty(name))
            return name;

        var sb = new StringBuilder(name.Length);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsHighSurrogate(c))
            {
                // A valid pair is copied as two chars, and i skips the low half so it is not seen
                // again as a lone low surrogate.
                if (i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                {
                    sb.Append(c).Append(name[i + 1]);
                    i++;
                }
                else
                {
                    sb.Append('\uFFFD'); // a high surrogate with no pair after it
                }
            }
            else if (char.IsLowSurrogate(c))
            {
                sb.Append('\uFFFD'); // a low surrogate with no pair before it
            }
            else
            {
                sb.Append(c);
            }
        }

        // The limit counts UTF-16 chars, not code points.
        if (sb.Length <= 255)
            return sb.ToString();

        var cut = 255;
        // If char 254 is a high surrogate, the cut would separate it from its low half, so 254
        // chars are kept instead of 255.
        if (char.IsHighSurrogate(sb[cut - 1]))
            cut--; // never split the pair the cut would leave behind
        return sb.ToString(0, cut);
    }

    /// <summary>
    /// The output is always UTC, to whole seconds, with a literal Z, for example
    /// 2000-01-02T03:04:05Z.
    /// </summary>
    internal static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is labelled UTC without being converted, so it must already be UTC, as
    /// CreationTimeUtc and LastWriteTimeUtc are.
    /// </summary>
    internal static string FormatUtc(DateTime value) =>
        FormatUtc(new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)));

    /// <summary>
    /// True only when <paramref name="directory"/> is an existing folder whose
    /// <c>bundle.json</c> carries the Obdania format tag. A folder that merely HAS
    /// that name is the user's.
    /// </summary>
    public static bool IsExistingBundle(string? directory)
    {
        try
        {
            // The format tag is checked, not just the file's presence, so a folder with some other
            // bundle.json is never claimed.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return false;

            var manifest = Path.Combine(directory, "bundle.json");
            if (!File.Exists(manifest))
                return false;

            using var stream = File.OpenRead(manifest);
            using var doc = JsonDocument.Parse(stream);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("format", out var format)
                   && format.ValueKind == JsonValueKind.String
                   && format.GetString() == "obdania.bundle";
        }
        catch (Exception)
        {
            return false;   // an unreadable folder is the user's, not ours to take
        }
    }

    /// <summary>
    /// The bundle folder name to use: <paramref name="requestedName"/>, or the first of
    /// "<paramref name="requestedName"/> 2", " 3", … that is free — each unused, or an existing
    /// bundle to be REPLACED. A folder with that name already there that is not a bundle is the
    /// user's and is walked past, never replaced. Null when every name up to
    /// <see cref="MaxFolderNameSuffix"/> is taken by non-bundle folders.
    /// </summary>
    public static string? ResolveBundleFolderName(string destinationDirectory, string requestedName)
    {
        // n = 1 tries the bare name. After that come "Name 2" … "Name 999", so at most 999 names
        // are tried.
        for (var n = 1; n <= MaxFolderNameSuffix; n++)
        {
            var candidateName = n == 1 ? requestedName : $"{requestedName} {n}";
            var candidate = Path.Combine(destinationDirectory, candidateName);
            // A free name, or an existing bundle, is returned. Anything else at that path,
            // including a plain file, is skipped.
            if (!PathIsOccupied(candidate) || IsExistingBundle(candidate))
                return candidateName;
        }

        return null;
    }

    /// <summary>
    /// Claims the staging folder for a new export and marks it with a ".bundle-staging" file.
    /// A folder of that name holding the marker is a leftover of an earlier export and is
    /// replaced; any other occupant is walked past.
    /// </summary>
    private static string ClaimStagingDirectory(string destinationDirectory, string requestedName)
    {
        for (var n = 1; n <= MaxFolderNameSuffix; n++)
        {
            // Staging names run "Name.partial", "Name.2.partial" …, so they never match a final
            // bundle name.
            var folderName = n == 1 ? requestedName + ".partial" : $"{requestedName}.{n}.partial";
            var candidate = Path.Combine(destinationDirectory, folderName);

            if (PathIsOccupied(candidate))
            {
                // A file, or a folder without the marker, is not ours and is skipped.
                if (!Directory.Exists(candidate) || !File.Exists(Path.Combine(candidate, ".bundle-staging")))
                    continue;  // something else's folder with this name — never touched
                Directory.Delete(candidate, recursive: true);
            }

            Directory.CreateDirectory(candidate);
            // The empty marker is what lets a later run recognise this folder as an abandoned
            // staging folder and delete it.
            File.WriteAllBytes(Path.Combine(candidate, ".bundle-staging"), Array.Empty<byte>());
            return candidate;
        }

        throw new IOException("No free staging folder name for '" + requestedName + "'.");
    }

    /// <summary>Exists as a file OR a folder. <see cref="Directory.Exists"/> misses a file.</summary>
    private static bool PathIsOccupied(string path)
    {
        try
        {
            // GetAttributes succeeds for a file and a folder alike.
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    private static void SafeDelete(string path)
    {
        try
        {
            // This removes the staging folder only. The final destination path is never passed
            // here.
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception)
        {
            // Best-effort cleanup; a surviving partial folder is harmless.
        }
    }

    private sealed class SourceRecord(string path, FileInfo info, string sha256)
    {
        public string Path { get; } = path;

        public FileInfo Info { get; } = info;

        /// <summary>Full SHA-256 of the source file.</summary>
        public string Sha256 { get; } = sha256;

        /// <summary>
        /// This starts as the short id and is replaced by the long id when the short form collides.
        /// </summary>
        public string Id { get; set; } = BundleHash.ShortId(sha256);
    }
}
