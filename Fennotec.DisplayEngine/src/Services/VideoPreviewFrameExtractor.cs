/*
 * Produces still preview frames for video files, checking an in-memory LRU layer, then a PNG on
 * disk, then decoding a frame with Media Foundation, and caching whatever it returns at the faster
 * layers. Each lookup is keyed by a hash of the full path, modification time and size, so
 * rewriting a file makes a new key. The decode step starts Media Foundation once, probes the
 * duration, reuses or picks a timestamp in the middle half of the video, seeks there and copies
 * the RGB32 sample into a frozen WPF bitmap. Files that are missing, unreadable or flagged as
 * cloud-only get a shared placeholder image instead. Reroll drops every cached layer and the
 * stored timestamp before running the same lookup again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Video preview primitive: given a path to a video, returns a <see cref="BitmapSource"/>
/// showing a frame taken at a random point in the middle of the video.
/// </summary>
/// <remarks>
/// Three-level cache (memory LRU → disk PNG in the engine's local app-data folder
/// → fresh decode). Decodes via the <b>Media Foundation</b> source reader
/// (<c>MFCreateSourceReaderFromURL</c>), keeping the engine dependency-free.
///
/// <para>Cloud-only OneDrive files: we check the NTFS attributes
/// <c>RECALL_ON_DATA_ACCESS</c> (0x400000), <c>RECALL_ON_OPEN</c> (0x40000) and
/// <c>OFFLINE</c> (0x1000) and skip extraction; the placeholder is returned instead,
/// so the user never pays surprise bandwidth by hovering through a grid full of
/// online-only files.</para>
/// </remarks>
public sealed class VideoPreviewFrameExtractor
{
    /// <summary>
    /// Built on first access to Shared; Lazy's default mode runs the factory once even when several
    /// threads touch Shared together.
    /// </summary>
    private static readonly Lazy<VideoPreviewFrameExtractor> _shared = new(() => new VideoPreviewFrameExtractor());
    /// <summary>
    /// Process-wide flag read outside the lock as a fast path and set inside _mfStartLock by
    /// EnsureMfStarted, so MFStartup runs at most once per successful start.
    /// </summary>
    private static bool _mfStarted;
    private static readonly object _mfStartLock = new();

    // ---- Media Foundation native bindings --------------------------------

#pragma warning disable SYSLIB1054

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    /// <summary>
    /// Opens a source reader for a file path; the attribute store passed here turns on the
    /// video-processing step that lets the reader output RGB32.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
        [MarshalAs(UnmanagedType.Interface)] IMFAttributes attributes,
        [MarshalAs(UnmanagedType.Interface)] out IMFSourceReader reader);

    /// <summary>
    /// Creates an empty media type that ExtractFrameViaMediaFoundation fills with the major type
    /// and subtype it asks the reader for.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType([MarshalAs(UnmanagedType.Interface)] out IMFMediaType mediaType);

    /// <summary>
    /// Creates the attribute store that CreateConfiguredSourceReader hands to the reader; the size
    /// argument is only an initial capacity.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes([MarshalAs(UnmanagedType.Interface)] out IMFAttributes attributes, uint cInitialSize);

    /// <summary>
    /// Frees whatever the PROPVARIANT at this pointer holds and resets it; the caller still owns
    /// and frees the 24-byte block itself.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int PropVariantClear(nint pvar);

#pragma warning restore SYSLIB1054

    /// <summary>
    /// Bit masks tested against File.GetAttributes by IsCloudOnly; any one of them set makes the
    /// file count as cloud-only.
    /// </summary>
    private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x0040_0000;
    private const int FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x0004_0000;
    private const int FILE_ATTRIBUTE_OFFLINE = 0x0000_1000;

    /// <summary>
    /// Kept as mutable static fields rather than readonly because several calls pass them directly
    /// by ref into the COM methods, which a readonly field would not allow.
    /// </summary>
    private static Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static Guid MF_MT_MAJOR_TYPE = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    private static Guid MF_MT_SUBTYPE = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    private static Guid MF_MT_FRAME_SIZE = new("1652C33D-D6B2-4012-B834-72030849A37D");
    private static Guid MF_MT_DEFAULT_STRIDE = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
    private static Guid MF_PD_DURATION = new("6C990D33-BB8E-477A-8598-0D5D96FCD88A");
    private static Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("FB394F3D-CCF1-42EE-BBB3-F9B845D5681D");

    /// <summary>
    /// First cache layer, keyed by StableKey; it also holds placeholders, so a failed or cloud-only
    /// file is not retried until its entry is evicted, cleared or rerolled.
    /// </summary>
    private readonly LruCache<string, BitmapSource> _memoryCache;
    /// <summary>
    /// Persists the chosen timestamp per file path so the same frame comes back after a restart
    /// until RerollAsync removes it.
    /// </summary>
    private readonly VideoPreviewFrameStore _store;
    /// <summary>
    /// Folder holding one PNG per cache key; TrySaveToDisk creates it on first write.
    /// </summary>
    private readonly string _diskCacheDir;
    /// <summary>
    /// System.Random is not thread-safe, and decodes run on thread-pool threads, so every draw is
    /// taken under _randomLock.
    /// </summary>
    private readonly Random _random = new();
    private readonly object _randomLock = new();

    public static VideoPreviewFrameExtractor Shared => _shared.Value;

    /// <summary>
    /// Internal constructor for testing — accepts a custom store + cache directory.
    /// Production code should use <see cref="Shared"/>.
    /// </summary>
    internal VideoPreviewFrameExtractor(int capacity = 50, string? diskCacheDir = null, VideoPreviewFrameStore? store = null)
    {
        // LruCache clamps the capacity to at least 1, so a capacity of 0 still keeps one entry.
        _memoryCache = new LruCache<string, BitmapSource>(capacity);
        _store = store ?? VideoPreviewFrameStore.Shared;
        if (diskCacheDir is not null)
        {
            _diskCacheDir = diskCacheDir;
        }
        else
        {
            // Used when no directory is given, which is the path the Shared instance takes.
            _diskCacheDir = EngineServices.LocalAppDataPath("VideoPreviewFrames");
        }
    }

    /// <summary>
    /// Get a preview frame for <paramref name="filePath"/>. Backward-compatible overload
    /// that auto-detects <see cref="VideoTier" /> from the file extension.
    /// </summary>
    public Task<BitmapSource> GetPreviewAsync(string filePath, CancellationToken ct = default)
        => GetPreviewAsync(filePath, videoTier: null, ct);

    /// <summary>
    /// Get a preview frame for <paramref name="filePath"/>, taken at a random timestamp
    /// in the middle of the video.
    /// </summary>
    public async Task<BitmapSource> GetPreviewAsync(
        string filePath,
        VideoTier? videoTier,
        CancellationToken ct = default)
    {
        // Null or empty paths get the placeholder and nothing is cached for them.
        if (string.IsNullOrEmpty(filePath))
        {
            return PlaceholderRenderer.Render();
        }

        // A null key means the file does not exist or its metadata could not be read; the
        // placeholder is returned uncached, so the file is looked up again on the next call.
        string? key = StableKey(filePath);
        if (key is null)
        {
            return PlaceholderRenderer.Render();
        }

        // Memory hits return straight away, before any file-system access beyond the metadata read
        // in StableKey.
        if (_memoryCache.TryGet(key, out BitmapSource? cached) && cached is not null)
        {
            return cached;
        }

        // Cloud-only OneDrive: skip the extraction, return placeholder
        if (IsCloudOnly(filePath))
        {
            // The cloud check runs before the disk lookup, so a PNG saved earlier is not used
            // while the file is cloud-only; the placeholder stays in memory until the key changes
            // or the entry leaves the cache.
            var cloud = PlaceholderRenderer.Render();
            _memoryCache.Set(key, cloud);
            return cloud;
        }

        // The disk file name is just the hex key, so a rewritten video gets a new PNG; the PNG for
        // the old key is not deleted by this method.
        var diskPath = Path.Combine(_diskCacheDir, key + ".png");

        // The token only stops the work if it has not started yet; a load or decode already
        // running finishes, and the await then returns its result.
        var diskValue = await Task.Run(() => TryLoadFromDisk(diskPath), ct).ConfigureAwait(false);
        if (diskValue is not null)
        {
            _memoryCache.Set(key, diskValue);
            return diskValue;
        }

        // An explicit tier wins; otherwise it is looked up from the extension, including the
        // leading dot that Path.GetExtension returns.
        var tier = videoTier ?? VideoExtensions.TierFor(Path.GetExtension(filePath));

        // Decoding runs on a thread-pool thread; the returned bitmap is frozen, so it can be
        // handed back across threads after ConfigureAwait(false).
        var decoded = await Task.Run(() => DecodePreviewFrame(filePath, tier), ct).ConfigureAwait(false);
        if (decoded is not null)
        {
            // Saved to disk before being put in memory; a failed save is swallowed, and the frame
            // is still cached and returned.
            await Task.Run(() => TrySaveToDisk(decoded, diskPath), ct).ConfigureAwait(false);
            _memoryCache.Set(key, decoded);
            return decoded;
        }

        // A failed decode is cached in memory only, never on disk, so after eviction or
        // ClearMemoryCache the decode is attempted again.
        var placeholder = PlaceholderRenderer.Render();
        _memoryCache.Set(key, placeholder);
        return placeholder;
    }

    /// <summary>
    /// Re-extraction path: removes the memory entry, deletes the disk PNG, drops
    /// the persisted timestamp via <see cref="VideoPreviewFrameStore.RemoveTimestamp"/>,
    /// and decodes a fresh frame at a NEW random mid-video timestamp. Useful for the
    /// per-cell hover reroll affordance — each call yields a different "preview" frame.
    /// </summary>
    /// <param name="filePath">Absolute path to the video.</param>
    /// <param name="videoTier">Optional precomputed tier; auto-detected from extension when null.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<BitmapSource> RerollAsync(
        string filePath,
        VideoTier? videoTier = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return PlaceholderRenderer.Render();
        }

        string? key = StableKey(filePath);
        if (key is null)
        {
            return PlaceholderRenderer.Render();
        }

        // Purge memory + disk caches + persisted timestamp so the next extraction is "fresh"
        // in every way — a DIFFERENT timestamp might come out the other side.
        _memoryCache.Remove(key);
        // Any I/O error deleting the PNG is ignored; GetPreviewAsync would then find the old PNG
        // and return the same frame.
        try
        {
            var diskPath = Path.Combine(_diskCacheDir, key + ".png");
            if (File.Exists(diskPath))
            {
                File.Delete(diskPath);
            }
        }
        catch (Exception)
        {
            // best-effort
        }

        // Removing the stored timestamp makes ResolveTimestamp pick a new random point on the next
        // decode instead of reusing the old one.
        _store.RemoveTimestamp(filePath);

        // Runs the normal lookup; with memory and disk cleared it falls through to a decode,
        // unless the file is cloud-only, which still yields the placeholder.
        return await GetPreviewAsync(filePath, videoTier, ct).ConfigureAwait(false);
    }

    /// <summary>Drop the in-memory layer (e.g. when the app's windows close).</summary>
    public void ClearMemoryCache() => _memoryCache.Clear();

    /// <summary>Memory layer entry count — exposed for unit testing.</summary>
    internal int MemoryCacheCount => _memoryCache.Count;

    // --- Disk -----------------------------------------------------------

    private static BitmapSource? TryLoadFromDisk(string diskPath)
    {
        try
        {
            if (!File.Exists(diskPath))
            {
                return null;
            }

            // OnLoad reads the whole PNG during construction, so the file is not held open after
            // this method returns and can be overwritten or deleted later.
            var decoder = new PngBitmapDecoder(
                new Uri(diskPath, UriKind.Absolute),
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                return null;
            }

            var frame = decoder.Frames[0];
            // Freezing lets the frame, loaded on a thread-pool thread, be used on the UI thread.
            if (frame.CanFreeze)
            {
                frame.Freeze();
            }
            return frame;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any failure here, including a locked file or missing permissions, is swallowed; the caller
    /// has already got the frame.
    /// </summary>
    private void TrySaveToDisk(BitmapSource source, string diskPath)
    {
        try
        {
            if (!Directory.Exists(_diskCacheDir))
            {
                Directory.CreateDirectory(_diskCacheDir);
            }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // FileMode.Create overwrites an existing PNG for the same key, as happens when a
            // reroll's delete failed.
            using var stream = new FileStream(diskPath, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }
        catch (Exception)
        {
            // Disk write failures degrade gracefully — memory cache still holds.
        }
    }

    // --- Decode dispatch -------------------------------------------------

    /// <summary>
    /// Decode dispatch. Uses Media Foundation's source reader — probe the duration,
    /// pick a random mid-point, seek, pull the frame, converted via the
    /// video-processing MFT (so it's always RGB32).
    /// </summary>
    private BitmapSource? DecodePreviewFrame(string filePath, VideoTier? tier)
    {
        // Every exception from startup, probing or extraction becomes null, which GetPreviewAsync
        // turns into the placeholder.
        try
        {
            EnsureMfStarted();
            // The probe opens and releases its own reader, so the extraction below opens a second
            // one for the same file.
            var (durationSeconds, _) = ProbeDuration(filePath);
            // A duration of zero means the duration attribute was missing, was not an unsigned
            // 64-bit value, or the reader could not be created.
            if (durationSeconds <= 0)
            {
                return null;
            }

            // Example: a 60-second video with no stored timestamp gets a value between 15 and 45
            // seconds, which is stored and reused on later decodes.
            var ts = ResolveTimestamp(filePath, durationSeconds);
            return ExtractFrameViaMediaFoundation(filePath, ts);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Random MID-video timestamp, persisted via the <see cref="VideoPreviewFrameStore"/>
    /// so the same frame is used until a reroll.
    /// </summary>
    private double ResolveTimestamp(string filePath, double durationSeconds)
    {
        var stored = _store.GetTimestamp(filePath);
        // A stored value is reused only when it lies strictly inside the video; for example 50
        // seconds stored for a file now 40 seconds long is replaced with a new pick.
        if (stored.HasValue && stored.Value > 0 && stored.Value < durationSeconds)
        {
            return stored.Value;
        }

        var picked = RandomMiddleTimestamp(durationSeconds);
        _store.SetTimestamp(filePath, picked);
        return picked;
    }

    private double RandomMiddleTimestamp(double durationSeconds)
    {
        // The 1.0 fallback is not reached through DecodePreviewFrame, which stops on non-positive
        // durations first.
        if (durationSeconds <= 0)
        {
            return 1.0;
        }

        // The pick is drawn uniformly from the middle half of the video; for a 10-second file that
        // is 2.5 to 7.5 seconds.
        double low = durationSeconds * 0.25;
        double high = durationSeconds * 0.75;
        // Covers a band that does not open up, returning the midpoint but never less than 0.1
        // seconds.
        if (high <= low)
        {
            return Math.Max(0.1, durationSeconds / 2);
        }

        lock (_randomLock)
        {
            return low + (_random.NextDouble() * (high - low));
        }
    }

    // --- Cloud-only detection -------------------------------------------

    private static bool IsCloudOnly(string filePath)
    {
        try
        {
            // Only metadata is read here; the file contents are not opened, so this check itself
            // does not pull a cloud file down.
            int attrs = (int)File.GetAttributes(filePath);
            if ((attrs & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0)
            {
                return true;
            }
            if ((attrs & FILE_ATTRIBUTE_RECALL_ON_OPEN) != 0)
            {
                return true;
            }
            if ((attrs & FILE_ATTRIBUTE_OFFLINE) != 0)
            {
                return true;
            }

            return false;
        }
        catch
        {
            // Any failure reading attributes is treated as local, leaving the decode to fail and
            // return the placeholder if the file cannot be read.
            return false;
        }
    }

    // --- Stable key -------------------------------------------------------

    private static string? StableKey(string filePath)
    {
        try
        {
            // FileInfo refreshes its metadata on first access, so Exists, LastWriteTimeUtc and
            // Length reflect the file as it is now.
            var fi = new FileInfo(filePath);
            if (!fi.Exists)
            {
                return null;
            }

            // Re-extract on file modification — include size + mtime in the key.
            var raw = $"{fi.FullName}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}";
            // 64-bit FNV-1a over the UTF-8 bytes: each byte is XORed into the hash, which is then
            // multiplied by the FNV prime with unchecked wrap-around.
            ulong hash = 14695981039346656037UL;
            foreach (var b in Encoding.UTF8.GetBytes(raw))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            // Lowercase hex without padding, so keys are up to 16 characters and may be shorter
            // when the hash has leading zero digits.
            return hash.ToString("x");
        }
        catch
        {
            return null;
        }
    }

    // --- Media Foundation implementation -------------------------------

    private static void EnsureMfStarted()
    {
        if (_mfStarted)
        {
            return;
        }

        // Double-checked locking: the second test stops a thread that waited on the lock from
        // starting Media Foundation again.
        lock (_mfStartLock)
        {
            if (_mfStarted)
            {
                return;
            }

            // Started only once per process; a failure throws, and DecodePreviewFrame turns that
            // into a null result.
            int hr = MFStartup(0x0002_0070, 0x0000_0001); // MF_VERSION, MFSTARTUP_LITE
            // On failure the flag stays false, so the next decode tries MFStartup again.
            if (hr < 0)
            {
                throw new COMException("MFStartup failed", hr);
            }

            _mfStarted = true;
        }
    }

    /// <summary>Probe the media, return (duration in seconds, duration in 100-ns ticks).</summary>
    private static (double DurationSeconds, long Duration100ns) ProbeDuration(string filePath)
    {
        IMFSourceReader? reader = null;
        try
        {
            // Returns null when attribute or reader creation fails, which the probe reports as
            // zero duration.
            reader = CreateConfiguredSourceReader(filePath);
            if (reader is null)
            {
                return (0, 0);
            }

            // Media Foundation durations are in 100-nanosecond units; 600,000,000 ticks become
            // 60.0 seconds.
            var presDur = GetMediaSourceDurationTicks(reader);
            return (presDur / 1e7, presDur);
        }
        finally
        {
            if (reader is not null)
            {
                // The reader is released even when the duration read throws, which happens before
                // DecodePreviewFrame's catch sees the exception.
                Marshal.ReleaseComObject(reader);
            }
        }
    }

    /// <summary>
    /// The caller owns the returned reader and must release it with Marshal.ReleaseComObject, as
    /// every caller here does in a finally block.
    /// </summary>
    private static IMFSourceReader? CreateConfiguredSourceReader(string filePath)
    {
        // Enable video processing so the reader can hand back RGB32: the flag makes the
        // reader insert the video-processing MFT during decode.
        IMFAttributes? attrs = null;
        try
        {
            // Room for one attribute, the only one set below.
            if (MFCreateAttributes(out attrs, 1) < 0 || attrs is null)
            {
                return null;
            }

            // Copied to a local because SetUINT32 takes the key by ref.
            var enableVp = MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
            attrs.SetUINT32(ref enableVp, 1);

            // A failure HRESULT or null reader returns null instead of throwing, so the callers
            // treat an unopenable file as no result.
            if (MFCreateSourceReaderFromURL(filePath, attrs, out var reader) < 0 || reader is null)
            {
                return null;
            }

            return reader;
        }
        finally
        {
            if (attrs is not null)
            {
                Marshal.ReleaseComObject(attrs);
            }
        }
    }

    private static long GetMediaSourceDurationTicks(IMFSourceReader reader)
    {
        // 24 bytes is the PROPVARIANT size on 64-bit Windows; GetPresentationAttribute writes into
        // this block.
        var pv = Marshal.AllocCoTaskMem(24);
        try
        {
            // The block must be zeroed before the call so it starts as an empty variant.
            PropVariantInit(pv);
            var key = MF_PD_DURATION;
            // 0xFFFFFFFF addresses the media source as a whole rather than one stream, which is
            // where the presentation duration lives.
            if (reader.GetPresentationAttribute(0xFFFF_FFFF, ref key, pv) < 0)
            {
                return 0;
            }

            // The variant type sits in the first two bytes and the 64-bit value at offset 8; any
            // type other than VT_UI8 is treated as no duration.
            ushort vt = (ushort)Marshal.ReadInt16(pv);
            long dur = Marshal.ReadInt64(pv, 8);
            PropVariantClear(pv);
            return (vt == 21 /* VT_UI8 */) ? dur : 0;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pv);
        }
    }

    /// <summary>
    /// Opens its own reader, configures RGB32 output, seeks, reads one sample and copies its pixels
    /// row by row into a Bgr32 WriteableBitmap; every null return is a failure, and every COM
    /// object it acquires is released in the outer finally.
    /// </summary>
    private static BitmapSource? ExtractFrameViaMediaFoundation(string filePath, double timestampSeconds)
    {
        IMFSourceReader? reader = null;
        IMFMediaType? nativeType = null;
        IMFMediaType? desiredType = null;
        IMFSample? sample = null;
        IMFMediaBuffer? contigBuffer = null;

        try
        {
            reader = CreateConfiguredSourceReader(filePath);
            if (reader is null)
            {
                return null;
            }

            // 1. Deselect all streams, then select only the first video stream.
            reader.SetStreamSelection(0xFFFFFFFE, false);
            // 0xFFFFFFFE means all streams and 0xFFFFFFFC means the first video stream, so only
            // video samples are decoded and returned by ReadSample.
            reader.SetStreamSelection(0xFFFFFFFC, true);

            // The native type is fetched only to prove a video stream exists; it is released in
            // the finally block.
            if (reader.GetNativeMediaType(0xFFFFFFFC, 0, out nativeType) < 0 || nativeType is null)
            {
                return null;
            }

            // 2. Force RGB32 output. The video-processing MFT inserted by
            //    MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING converts NV12/YUY2 in software.
            if (MFCreateMediaType(out desiredType) < 0 || desiredType is null)
            {
                return null;
            }

            // Locals are needed for the value argument, which is passed by ref; the key fields are
            // passed by ref directly.
            var major = MFMediaType_Video;
            desiredType.SetGUID(ref MF_MT_MAJOR_TYPE, ref major);
            var rgb32 = MFVideoFormat_RGB32;
            desiredType.SetGUID(ref MF_MT_SUBTYPE, ref rgb32);

            // A failure here means the reader cannot deliver RGB32 for this stream, and the method
            // gives up.
            if (reader.SetCurrentMediaType(0xFFFFFFFC, IntPtr.Zero, desiredType) < 0)
            {
                return null;
            }

            // The requested type is released before the variable is reused for the type the reader
            // actually settled on.
            if (desiredType is not null)
            {
                Marshal.ReleaseComObject(desiredType);
                desiredType = null;
            }

            // 3. Read back the actual current media type — for RGB32 this carries the
            //    final frame size (used for the WriteableBitmap dimensions).
            if (reader.GetCurrentMediaType(0xFFFFFFFC, out desiredType) < 0 || desiredType is null)
            {
                return null;
            }

            int frameWidth = 0;
            int frameHeight = 0;
            // Zero width or height means the frame size attribute was missing, and the copy below
            // would have nothing to size the bitmap from.
            GetFrameSize(desiredType, out frameWidth, out frameHeight);
            if (frameWidth <= 0 || frameHeight <= 0)
            {
                return null;
            }

            // 4. Seek to the requested timestamp (100-ns ticks).
            long targetTicks = (long)(timestampSeconds * 1e7);
            // A PROPVARIANT holding a signed 64-bit position; Guid.Empty as the time format
            // selects 100-nanosecond units.
            var pv = Marshal.AllocCoTaskMem(24);
            Guid position;
            try
            {
                PropVariantInit(pv);
                // Example: 12.5 seconds becomes 125,000,000 ticks written at offset 8 after the
                // VT_I8 type tag.
                Marshal.WriteInt16(pv, 20 /* VT_I8 */);
                Marshal.WriteInt64(pv, 8, targetTicks);
                position = Guid.Empty;
                // The HRESULT from the seek is not checked, so a failed seek falls through to
                // reading whichever sample comes next.
                reader.SetCurrentPosition(ref position, pv);
                PropVariantClear(pv);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pv);
            }

            // 5. Pull the next sample. Retry when the reader returns no sample (stream ticks).
            const int retryLimit = 8;
            // Up to eight reads; a read can succeed with no sample, so the loop keeps going until
            // a sample arrives, the stream ends or the read fails.
            for (int attempt = 0; attempt < retryLimit; attempt++)
            {
                // A sample left over from the previous pass is released before ReadSample
                // overwrites the variable.
                if (sample is not null)
                {
                    Marshal.ReleaseComObject(sample);
                    sample = null;
                }

                if (reader.ReadSample(
                        0xFFFFFFFC,
                        0,
                        out _,
                        out uint streamFlags,
                        out _,
                        out sample) < 0)
                {
                    return null;
                }

                const uint MF_SOURCE_READERF_ENDOFSTREAM = 0x0000_0002;
                const uint MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x0000_0020;
                // Reaching the end before any sample arrives, for example after a seek near the
                // end, gives no frame.
                if ((streamFlags & MF_SOURCE_READERF_ENDOFSTREAM) != 0)
                {
                    return null;
                }
                if ((streamFlags & MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0)
                {
                    // The decoded output type changed — re-acquire to capture frame-size changes.
                    if (desiredType is not null)
                    {
                        Marshal.ReleaseComObject(desiredType);
                        desiredType = null;
                    }
                    // A changed output type can carry a new frame size; widths and heights from
                    // here are used for the copy, and the default stride below is read from this
                    // newer type.
                    reader.GetCurrentMediaType(0xFFFFFFFC, out desiredType);
                    if (desiredType is not null)
                    {
                        GetFrameSize(desiredType, out frameWidth, out frameHeight);
                    }
                }

                if (sample is not null)
                {
                    break;
                }
            }

            if (sample is null)
            {
                return null;
            }

            // Merges a multi-buffer sample into one buffer so the pixel data can be read through a
            // single pointer.
            if (sample.ConvertToContiguousBuffer(out contigBuffer) < 0 || contigBuffer is null)
            {
                return null;
            }

            // currentLength is the number of valid bytes; every row offset below has to fit inside
            // it.
            if (contigBuffer.Lock(out IntPtr dataPtr, out _, out int currentLength) < 0)
            {
                return null;
            }

            try
            {
                // RGB32 is four bytes per pixel, so a 1920-pixel row has 7,680 bytes of image
                // data.
                int rowStride = frameWidth * 4;
                int srcStride = rowStride;
                bool bottomUp = false;

                // When the type reports a default stride, it sets both the source row pitch and
                // the row order; a negative value means the first row in memory is the bottom of
                // the image.
                if (desiredType is not null
                    && desiredType.GetUINT32(ref MF_MT_DEFAULT_STRIDE, out uint defaultStrideU) >= 0)
                {
                    int defaultStride = unchecked((int)defaultStrideU);
                    bottomUp = defaultStride < 0;
                    srcStride = Math.Abs(defaultStride);
                }

                // MFT buffers may be padded beyond width*4 (decoder alignment). Copying
                // rows with a stride of width*4 from a padded buffer shears the frame
                // diagonally, so infer the aligned stride from the buffer length.
                if (srcStride == rowStride
                    && currentLength > rowStride * frameHeight)
                {
                    // Alignments are tried from largest to smallest, and the first that is wider
                    // than a bare row and still fits the buffer is taken.
                    int[] strideCandidates = new[] { 128, 64, 32, 16 };
                    for (int i = 0; i < strideCandidates.Length; i++)
                    {
                        int alignment = strideCandidates[i];
                        // Rounds rowStride up to the alignment; for width 1366, rowStride is 5464
                        // and 128-byte alignment gives 5504, chosen if 5504 times the height fits
                        // currentLength.
                        int alignedStride = ((rowStride + alignment - 1) / alignment) * alignment;
                        if (alignedStride > rowStride && alignedStride * frameHeight <= currentLength)
                        {
                            srcStride = alignedStride;
                            break;
                        }
                    }
                }

                // Rejects buffers too short for the chosen stride, so no row copy below reads past
                // the end of the data.
                if (currentLength < srcStride * frameHeight)
                {
                    return null;
                }

                // Bgr32 matches RGB32's byte order in memory, so rows are copied without
                // reordering channels.
                var bmp = new WriteableBitmap(
                    frameWidth,
                    frameHeight,
                    96.0,
                    96.0,
                    System.Windows.Media.PixelFormats.Bgr32,
                    null);
                bmp.Lock();
                try
                {
                    // The back buffer's stride can differ from the source stride, so each row is
                    // placed at its own destination offset.
                    int dstStride = bmp.BackBufferStride;
                    // Copying the whole buffer into managed memory first lets each row be copied
                    // from an array offset into the back buffer.
                    var copyBytes = new byte[currentLength];
                    Marshal.Copy(dataPtr, copyBytes, 0, currentLength);
                    for (int y = 0; y < frameHeight; y++)
                    {
                        // For bottom-up data the rows are read in reverse; with a height of 4,
                        // destination row 0 comes from source row 3.
                        int srcY = bottomUp ? (frameHeight - 1 - y) : y;
                        int srcOffset = srcY * srcStride;
                        int dstOffset = y * dstStride;
                        // Only rowStride bytes per row are copied, which leaves out any padding
                        // between source rows.
                        Marshal.Copy(copyBytes, srcOffset, bmp.BackBuffer + dstOffset, rowStride);
                    }
                    // The whole frame is marked dirty before Unlock so WPF picks up the new
                    // pixels.
                    bmp.AddDirtyRect(new System.Windows.Int32Rect(0, 0, frameWidth, frameHeight));
                }
                finally
                {
                    bmp.Unlock();
                }

                // Freezing makes the bitmap read-only and usable from other threads, which the
                // thread-pool decode depends on.
                bmp.Freeze();
                return bmp;
            }
            finally
            {
                // Runs on every exit after a successful Lock, including the early null return for
                // a short buffer.
                contigBuffer.Unlock();
            }
        }
        finally
        {
            // COM objects are released in reverse order of acquisition; any left null by an early
            // return are skipped.
            if (contigBuffer is not null)
            {
                Marshal.ReleaseComObject(contigBuffer);
            }
            if (sample is not null)
            {
                Marshal.ReleaseComObject(sample);
            }
            if (desiredType is not null)
            {
                Marshal.ReleaseComObject(desiredType);
            }
            if (nativeType is not null)
            {
                Marshal.ReleaseComObject(nativeType);
            }
            if (reader is not null)
            {
                Marshal.ReleaseComObject(reader);
            }
        }
    }

    /// <summary>Extract a single frame by path — used by smoke tests and "decode specifically" callers.</summary>
    internal BitmapSource? TryExtractPosterFrame(
        string filePath,
        VideoTier? tier = null,
        double? timestampSeconds = null)
    {
        // Unlike GetPreviewAsync, this bypasses every cache layer and the cloud-only check and
        // returns null instead of a placeholder.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        // Without an explicit timestamp it takes the same path as the preview decode, reusing or
        // storing a timestamp through the store.
        if (timestampSeconds is null)
        {
            return DecodePreviewFrame(filePath, tier ?? VideoExtensions.TierFor(Path.GetExtension(filePath)));
        }

        try
        {
            EnsureMfStarted();
            // An explicit timestamp is used as given, without any range check against the duration
            // and without being stored.
            return ExtractFrameViaMediaFoundation(filePath, timestampSeconds.Value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Read-only probe of a video's streams via the Media Foundation source reader.
    /// Returns <c>null</c> when the file can't be opened.
    /// </summary>
    internal static VideoStreamProbe? ProbeStreams(string filePath)
    {
        // The reader is opened with the same configuration as decoding but no streams are selected
        // or changed, since only native types and the duration are read.
        IMFSourceReader? reader = null;
        IMFMediaType? vType = null;
        IMFMediaType? aType = null;
        try
        {
            EnsureMfStarted();
            reader = CreateConfiguredSourceReader(filePath);
            if (reader is null)
            {
                return null;
            }

            // Zero when the duration attribute is missing or not an unsigned 64-bit value.
            double duration = GetMediaSourceDurationTicks(reader) / 1e7;

            // First video stream — native subtype + frame size.
            string? videoCodec = null;
            int width = 0, height = 0;
            // The native type describes the stream as stored in the file, so the subtype names the
            // video codec rather than RGB32.
            if (reader.GetNativeMediaType(0xFFFFFFFC, 0, out vType) >= 0 && vType is not null)
            {
                if (vType.GetGUID(ref MF_MT_SUBTYPE, out var sub) >= 0)
                {
                    videoCodec = MediaSubtypeNames.Video(sub);
                }
                GetFrameSize(vType, out width, out height);
            }

            // First audio stream — native subtype (presence implies the file HAS audio).
            string? audioCodec = null;
            bool hasAudio = false;
            // 0xFFFFFFFD addresses the first audio stream; the call fails when there is none,
            // leaving hasAudio false.
            if (reader.GetNativeMediaType(0xFFFFFFFD, 0, out aType) >= 0 && aType is not null)
            {
                hasAudio = true;
                if (aType.GetGUID(ref MF_MT_SUBTYPE, out var sub) >= 0)
                {
                    audioCodec = MediaSubtypeNames.Audio(sub);
                }
            }

            // Width and height stay 0 and the codec names stay null for any part the reader could
            // not report.
            return new VideoStreamProbe(
                duration,
                width,
                height,
                videoCodec,
                audioCodec,
                hasAudio);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (aType is not null) { Marshal.ReleaseComObject(aType); }
            if (vType is not null) { Marshal.ReleaseComObject(vType); }
            if (reader is not null) { Marshal.ReleaseComObject(reader); }
        }
    }

    /// <summary>
    /// Leaves both outputs at 0 when the attribute is missing, which callers check before using
    /// them.
    /// </summary>
    private static void GetFrameSize(IMFMediaType type, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (type.GetUINT64(ref MF_MT_FRAME_SIZE, out var pack) < 0)
        {
            return;
        }

        // The frame size packs width in the upper 32 bits and height in the lower 32; 1920x1080 is
        // stored as (1920 << 32) | 1080.
        width = (int)((pack >> 32) & 0xFFFF_FFFF);
        height = (int)(pack & 0xFFFF_FFFF);
    }

    /// <summary>
    /// Zeroes the 24-byte PROPVARIANT block, which sets its type to empty before it is used.
    /// </summary>
    private static void PropVariantInit(IntPtr p)
    {
        for (int i = 0; i < 24; i++)
        {
            Marshal.WriteByte(p, i, 0);
        }
    }

    // --- Minimal MF COM interface declarations (keeps the engine free of an
    //     external wrapper assembly).

    [ComImport]
    [Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        /// <summary>
        /// Methods must stay in this exact vtable order; PreserveSig makes each return its HRESULT
        /// instead of throwing, which the callers test with less than zero.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid k, IntPtr v);
        [PreserveSig] int GetItemType(ref Guid k, out int t);
        [PreserveSig] int CompareItem(ref Guid k, IntPtr v, out bool r);
        [PreserveSig] int Compare(IntPtr a, int m, out bool r);
        [PreserveSig] int GetUINT32(ref Guid k, out uint v);
        [PreserveSig] int GetUINT64(ref Guid k, out ulong v);
        [PreserveSig] int GetDouble(ref Guid k, out double v);
        [PreserveSig] int GetGUID(ref Guid k, out Guid v);
        [PreserveSig] int GetStringLength(ref Guid k, out uint l);
        [PreserveSig] int GetString(ref Guid k, System.Text.StringBuilder? s, uint c, out uint l);
        [PreserveSig] int GetAllocatedString(ref Guid k, out IntPtr s, out uint l);
        [PreserveSig] int GetBlobSize(ref Guid k, out uint l);
        [PreserveSig] int GetBlob(ref Guid k, [Out] byte[] b, uint sz, out uint copied);
        [PreserveSig] int GetAllocatedBlob(ref Guid k, out IntPtr b, out uint sz);
        [PreserveSig] int GetUnknown(ref Guid k, ref Guid iid, out IntPtr o);
        [PreserveSig] int SetItem(ref Guid k, IntPtr v);
        [PreserveSig] int DeleteItem(ref Guid k);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid k, uint v);
        [PreserveSig] int SetUINT64(ref Guid k, ulong v);
        [PreserveSig] int SetDouble(ref Guid k, double v);
        [PreserveSig] int SetGUID(ref Guid k, ref Guid v);
        [PreserveSig] int SetString(ref Guid k, [MarshalAs(UnmanagedType.LPWStr)] string? v);
        [PreserveSig] int SetBlob(ref Guid k, byte[]? b, uint sz);
        [PreserveSig] int SetUnknown(ref Guid k, IntPtr u);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out uint c);
        [PreserveSig] int GetItemByIndex(uint i, out Guid k, IntPtr v);
        [PreserveSig] int CopyAllItems(IntPtr dest);
    }

    /// <summary>
    /// Only Lock, Unlock and the buffer lengths are declared, in vtable order, which is all the
    /// pixel copy needs.
    /// </summary>
    [ComImport]
    [Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out int pcbCurrentLength);
        [PreserveSig] int SetCurrentLength(int cbCurrentLength);
        [PreserveSig] int GetMaxLength(out int pcbMaxLength);
    }

    [ComImport]
    [Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        /// <summary>
        /// The attribute methods are declared again ahead of the media-type methods because a
        /// ComImport interface has to list every inherited vtable slot itself.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid guidKey, IntPtr pValue);
        [PreserveSig] int GetItemType(ref Guid guidKey, out int pType);
        [PreserveSig] int CompareItem(ref Guid guidKey, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr attrs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid guidKey, out uint pValue);
        [PreserveSig] int GetUINT64(ref Guid guidKey, out ulong pValue);
        [PreserveSig] int GetDouble(ref Guid guidKey, out double pValue);
        [PreserveSig] int GetGUID(ref Guid guidKey, out Guid pValue);
        [PreserveSig] int GetStringLength(ref Guid guidKey, out uint pLen);
        [PreserveSig] int GetString(
            ref Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder? value,
            uint cchLength,
            out uint pLen);
        [PreserveSig] int GetAllocatedString(ref Guid guidKey, out IntPtr value, out uint pLen);
        [PreserveSig] int GetBlobSize(ref Guid guidKey, out uint pLen);
        [PreserveSig] int GetBlob(ref Guid guidKey, [Out] byte[] buf, uint bufSize, out uint bytesCopied);
        [PreserveSig] int GetAllocatedBlob(ref Guid guidKey, out IntPtr buf, out uint bufSize);
        [PreserveSig] int GetUnknown(ref Guid guidKey, ref Guid iid, out IntPtr objectPtr);
        [PreserveSig] int SetItem(ref Guid guidKey, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid guidKey);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid guidKey, uint value);
        [PreserveSig] int SetUINT64(ref Guid guidKey, ulong value);
        [PreserveSig] int SetDouble(ref Guid guidKey, double value);
        [PreserveSig] int SetGUID(ref Guid guidKey, ref Guid value);
        [PreserveSig] int SetString(
            ref Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] string? value);
        [PreserveSig] int SetBlob(ref Guid guidKey, byte[] buf, uint bufSize);
        [PreserveSig] int SetUnknown(ref Guid guidKey, IntPtr unknown);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out uint pcItems);
        [PreserveSig] int GetItemByIndex(uint index, out Guid guidKey, IntPtr pValue);
        [PreserveSig] int CopyAllItems(IMFMediaType dest);
        [PreserveSig] int GetMajorType(out Guid pGuidMajorType);
        [PreserveSig] int IsCompressedFormat(out bool pCompressed);
        [PreserveSig] int IsEqual(IMFMediaType pmt, out uint pFlags);
        [PreserveSig] int GetRepresentation(Guid guidRep, out IntPtr pvRep);
        [PreserveSig] int FreeRepresentation(Guid guidRep, IntPtr pvRep);
    }

    [ComImport]
    [Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        /// <summary>
        /// The first block repeats the attribute methods in vtable order so the sample-specific
        /// methods below land in the right slots.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid k, IntPtr v);
        [PreserveSig] int GetItemType(ref Guid k, out int t);
        [PreserveSig] int CompareItem(ref Guid k, IntPtr v, out bool r);
        [PreserveSig] int Compare(IntPtr a, int m, out bool r);
        [PreserveSig] int GetUINT32(ref Guid k, out uint v);
        [PreserveSig] int GetUINT64(ref Guid k, out ulong v);
        [PreserveSig] int GetDouble(ref Guid k, out double v);
        [PreserveSig] int GetGUID(ref Guid k, out Guid v);
        [PreserveSig] int GetStringLength(ref Guid k, out uint l);
        [PreserveSig] int GetString(ref Guid k, System.Text.StringBuilder? s, uint c, out uint l);
        [PreserveSig] int GetAllocatedString(ref Guid k, out IntPtr s, out uint l);
        [PreserveSig] int GetBlobSize(ref Guid k, out uint l);
        [PreserveSig] int GetBlob(ref Guid k, [Out] byte[] b, uint sz, out uint copied);
        [PreserveSig] int GetAllocatedBlob(ref Guid k, out IntPtr b, out uint sz);
        [PreserveSig] int GetUnknown(ref Guid k, ref Guid iid, out IntPtr o);
        [PreserveSig] int SetItem(ref Guid k, IntPtr v);
        [PreserveSig] int DeleteItem(ref Guid k);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid k, uint v);
        [PreserveSig] int SetUINT64(ref Guid k, ulong v);
        [PreserveSig] int SetDouble(ref Guid k, double v);
        [PreserveSig] int SetGUID(ref Guid k, ref Guid v);
        [PreserveSig] int SetString(
            ref Guid k,
            [MarshalAs(UnmanagedType.LPWStr)] string? v);
        [PreserveSig] int SetBlob(ref Guid k, byte[] b, uint sz);
        [PreserveSig] int SetUnknown(ref Guid k, IntPtr u);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out uint c);
        [PreserveSig] int GetItemByIndex(uint i, out Guid k, IntPtr v);
        [PreserveSig] int CopyAllItems(IntPtr dest);

        [PreserveSig] int GetSampleFlags(out uint flags);
        [PreserveSig] int SetSampleFlags(uint flags);
        [PreserveSig] int GetSampleTime(out long time);
        [PreserveSig] int SetSampleTime(long time);
        [PreserveSig] int GetSampleDuration(out long duration);
        [PreserveSig] int SetSampleDuration(long duration);
        [PreserveSig] int GetBufferCount(out uint count);
        [PreserveSig] int GetBufferByIndex(uint idx, out IMFMediaBuffer buffer);
        /// <summary>
        /// Used to flatten a sample into one buffer before locking it; the caller releases the
        /// returned buffer.
        /// </summary>
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
        [PreserveSig] int RemoveBufferByIndex(uint idx);
        [PreserveSig] int RemoveAllBuffers();
        [PreserveSig] int GetTotalLength(out uint length);
        [PreserveSig] int CopyToBuffer(IMFMediaBuffer buffer);
    }

    [ComImport]
    [Guid("70AE66F2-C809-4E4F-8915-BDCB406B7993")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSourceReader
    {
        /// <summary>
        /// The special stream indices passed to these methods come from the callers, such as
        /// 0xFFFFFFFC for the first video stream.
        /// </summary>
        [PreserveSig] int GetStreamSelection(uint streamIndex, out bool selected);
        [PreserveSig] int SetStreamSelection(uint streamIndex, bool selected);
        [PreserveSig] int GetNativeMediaType(uint streamIndex, uint typeIndex, out IMFMediaType mediaType);
        [PreserveSig] int GetCurrentMediaType(uint streamIndex, out IMFMediaType mediaType);
        [PreserveSig]
        int SetCurrentMediaType(uint streamIndex, IntPtr reserved, IMFMediaType mediaType);
        /// <summary>
        /// The position PROPVARIANT is passed as a raw pointer, so the caller allocates, fills and
        /// frees it.
        /// </summary>
        [PreserveSig] int SetCurrentPosition([In] ref Guid timeFormat, IntPtr position);
        /// <summary>
        /// timestamp and actualStreamIndex are ignored by the caller; only the flags and the sample
        /// are used.
        /// </summary>
        [PreserveSig]
        int ReadSample(
            uint streamIndex,
            uint controlFlags,
            out uint actualStreamIndex,
            out uint streamFlags,
            out long timestamp,
            out IMFSample sample);
        [PreserveSig] int Flush(uint streamIndex);
        [PreserveSig] int GetServiceForStream(uint streamIndex, ref Guid service, ref Guid iid, out IntPtr objectPtr);
        [PreserveSig]
        int GetPresentationAttribute(uint streamIndex, ref Guid guidAttribute, IntPtr pvarAttribute);
    }

    // --- Placeholder ---------------------------------------------------
    private static class PlaceholderRenderer
    {
        /// <summary>
        /// Guards the one-time build of the shared placeholder, so concurrent callers all get the
        /// same frozen bitmap.
        /// </summary>
        private static readonly object _gate = new();
        private static BitmapSource? _cached;
        private const int Size = 320;

        /// <summary>
        /// Every placeholder request in the class returns this same instance after the first call
        /// builds it.
        /// </summary>
        public static BitmapSource Render()
        {
            // Cache the static placeholder so video preview frames that fail to decode
            // do not each re-allocate a fresh RenderTargetBitmap.
            lock (_gate)
            {
                if (_cached is not null)
                {
                    return _cached;
                }

                var visual = new DrawingVisual();
                using (var ctx = visual.RenderOpen())
                {
                    // The background covers 320 by 180 pixels, a 16:9 area.
                    var bg = new Rect(0, 0, Size, Size * 9.0 / 16.0); // 16:9 placeholder
                    var brush = new LinearGradientBrush(
                        Color.FromRgb(0x21, 0x25, 0x2B),
                        Color.FromRgb(0x10, 0x12, 0x15),
                        new Point(0, 0),
                        new Point(0, 1));
                    brush.Freeze();
                    ctx.DrawRectangle(brush, null, bg);

                    // Play-button glyph in the centre, large and dim.
                    var center = new Point(bg.Width / 2, bg.Height / 2);
                    // With the 180-pixel height as the shorter side the circle radius is 32.4
                    // pixels, centred at (160, 90).
                    double r = Math.Min(bg.Width, bg.Height) * 0.18;
                    var dim = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00));
                    dim.Freeze();
                    ctx.DrawEllipse(dim, null, center, r, r);

                    // White triangle, slightly right-of-centre for optical balance.
                    var whiteBrush = new SolidColorBrush(Colors.White);
                    whiteBrush.Freeze();
                    // The triangle half-height is 55 percent of the radius, about 17.8 pixels, and
                    // the whole shape is shifted right by 12 percent of that.
                    var size = r * 0.55;
                    var tx = size * 0.12;
                    // The three points make a right-pointing triangle: top-left, right tip on the
                    // centre line, bottom-left.
                    var fig = new PathFigure
                    {
                        StartPoint = new Point(center.X - size * 0.45 + tx, center.Y - size),
                        IsClosed = true,
                        IsFilled = true
                    };
                    fig.Segments.Add(new LineSegment(new Point(center.X + size * 0.85 + tx, center.Y), true));
                    fig.Segments.Add(new LineSegment(new Point(center.X - size * 0.45 + tx, center.Y + size), true));
                    var geom = new PathGeometry();
                    geom.Figures.Add(fig);
                    geom.Freeze();
                    ctx.DrawGeometry(whiteBrush, null, geom);
                }

                // The integer height truncates 180.0 to 180, matching the drawn rectangle exactly.
                int w = Size;
                int h = (int)(Size * 9.0 / 16.0);
                // Pbgra32 is the pixel format used for RenderTargetBitmap here; the frozen result
                // is usable from any thread.
                var bitmap = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                _cached = bitmap;
                return _cached;
            }
        }
    }

    // --- Bounded LRU cache ---------------------------------------------

    private sealed class LruCache<TKey, TValue>
        where TKey : notnull
        where TValue : class
    {
        private readonly int _capacity;
        /// <summary>
        /// The map finds a key's node in constant time; the linked list keeps recency order with
        /// the most recently used entry at the front.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _map;
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new();
        private readonly object _lock = new();

        public LruCache(int capacity)
        {
            // Also used as the dictionary's initial capacity, so the map is sized once for a full
            // cache.
            _capacity = Math.Max(1, capacity);
            _map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(_capacity);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _map.Count;
                }
            }
        }

        /// <summary>
        /// A hit moves the node to the front, so reading an entry protects it from the next
        /// eviction.
        /// </summary>
        public bool TryGet(TKey key, out TValue? value)
        {
            lock (_lock)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }

                value = null;
                return false;
            }
        }

        /// <summary>
        /// An existing entry is unlinked and replaced by a new node at the front, so updating a key
        /// also makes it the most recent.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            lock (_lock)
            {
                if (_map.TryGetValue(key, out var existing))
                {
                    _order.Remove(existing);
                    _map.Remove(key);
                }

                var node = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
                _order.AddFirst(node);
                _map[key] = node;
                // Example with capacity 2: setting A, B, then C leaves C and B, and A is dropped
                // from the back of the list.
                Evict();
            }
        }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void Remove(TKey key)
        {
            lock (_lock)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    _order.Remove(node);
                    _map.Remove(key);
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _order.Clear();
                _map.Clear();
            }
        }

        private void Evict()
        {
            // Only entries beyond the capacity are dropped, always from the least recently used
            // end, and the loop stops if the list is unexpectedly empty.
            while (_map.Count > _capacity)
            {
                var last = _order.Last;
                if (last is null)
                {
                    break;
                }
                _order.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }
    }
}
