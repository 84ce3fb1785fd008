using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

public class ThumbnailCache
{
    private readonly ConcurrentDictionary<string, BitmapSource> _cache = new();
    private readonly ConcurrentDictionary<string, Task<BitmapSource?>> _loadingTasks = new();
    private readonly int _maxCacheSize = 500;
    private readonly SemaphoreSlim _loadingSemaphore = new(4); // Allow 4 concurrent loads

    // Taskbar progress tracking
    private int _thumbnailsInProgress;
    private int _thumbnailsCompleted;
    private int _totalThumbnailsToGenerate;
    // Set when a batch ended with loads still running; the last of them completes its progress.
    private bool _completeWhenIdle;

    public async Task<BitmapSource> GetThumbnailAsync(ImageItem item, double requestedSize)
    {
        var filter = EngineServices.Settings.DisplayImageFilter;
        // The key joins path, size and filter, so the same file at 120 and at 240 pixels, or under
        // two filters, is stored as separate entries.
        string cacheKey = $"{item.FilePath}_{requestedSize}_{filter}";

        // Check cache first
        if (_cache.TryGetValue(cacheKey, out var cachedImage))
        {
            return cachedImage;
        }

        // Check if already loading
        if (_loadingTasks.TryGetValue(cacheKey, out var existingTask))
        {
            // Callers that arrive while the same key is loading share one task instead of decoding
            // the file twice.
            return await existingTask;
        }

        // Start new loading task
        var loadingTask = LoadThumbnailAsync(item.FilePath, requestedSize, cacheKey, filter);
        // Registration happens after the task has started, so two callers arriving together can
        // both miss the lookup and both load; the cache check inside the load keeps only one copy
        // stored.
        _loadingTasks.TryAdd(cacheKey, loadingTask);

        try
        {
            return await loadingTask;
        }
        finally
        {
            // The entry is dropped once the load ends, whether it succeeded or threw; later
            // callers find the result in the cache instead.
            _loadingTasks.TryRemove(cacheKey, out _);
        }
    }

    /// <summary>
    /// Runs under the four-slot semaphore, so at most four files decode at once; the cache is
    /// checked again inside because another caller may have filled it while this one waited.
    /// </summary>
    private async Task<BitmapSource?> LoadThumbnailAsync(string filePath, double requestedSize, string cacheKey, ImageFilter filter)
    {
        await _loadingSemaphore.WaitAsync();
        Interlocked.Increment(ref _thumbnailsInProgress);

        try
        {
            // Double-check cache after acquiring semaphore
            if (_cache.TryGetValue(cacheKey, out var cachedImage))
            {
                return cachedImage;
            }

            // Fast thumbnail loading
            var image = await Task.Run(() => GenerateThumbnail(filePath, requestedSize, filter));

            if (image != null)
            {
                // Add to cache with size limit
                if (_cache.Count < _maxCacheSize)
                {
                    _cache.TryAdd(cacheKey, image);
                }
                else
                {
                    // Remove an existing entry if cache is full
                    var firstKey = _cache.Keys.FirstOrDefault();
                    if (firstKey != null)
                    {
                        _cache.TryRemove(firstKey, out _);
                        _cache.TryAdd(cacheKey, image);
                    }
                }

                // Update batch progress
                Interlocked.Increment(ref _thumbnailsCompleted);
                // Progress is reported only while a batch total is set, so loads outside a batch
                // do not move the taskbar.
                if (_totalThumbnailsToGenerate > 0)
                {
                    TaskbarProgressService.Instance.UpdateThumbnailProgress(_thumbnailsCompleted, _totalThumbnailsToGenerate);
                }
            }

            return image;
        }
        catch
        {
            // Silent fail to avoid UI disruption
            return null;
        }
        finally
        {
            _loadingSemaphore.Release();
            if (Interlocked.Decrement(ref _thumbnailsInProgress) == 0 && _completeWhenIdle)
            {
                _completeWhenIdle = false;
                TaskbarProgressService.Instance.Complete();
            }
        }
    }

    private BitmapSource? GenerateThumbnail(string filePath, double requestedSize, ImageFilter filter)
    {
        try
        {
            if (!File.Exists(filePath)) return null;

            // Use higher resolution for better quality but still optimized for speed
            var optimalSize = (int)Math.Max(requestedSize, 100);

            // Video files: use a preview frame
            if (VideoExtensions.IsVideoFile(filePath))
            {
                var frame = VideoPreviewFrameExtractor.Shared
                    .GetPreviewAsync(filePath).GetAwaiter().GetResult();
                return ApplyFilter(frame, filter);
            }

            // Files the default codec can't handle are decoded through ImageMagick
            if (HeicDecoder.RequiresMagickDecoding(filePath))
            {
                var decoded = HeicDecoder.DecodeWithMagick(filePath, optimalSize);
                return ApplyFilter(decoded, filter);
            }

            // Use BitmapImage - faster for content preview and grid display
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(filePath);
            // OnLoad reads the whole file during EndInit, so the file handle is released before
            // the bitmap is used.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

            // Set DecodePixelWidth for optimal performance and quality
            bitmapImage.DecodePixelWidth = optimalSize;

            // Ignore color profiles for consistent display
            bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

            bitmapImage.EndInit();
            // Freezing lets a bitmap made on a pool thread be used by the UI thread.
            bitmapImage.Freeze(); // Thread-safe

            var img = ImageOrientation.Correct(bitmapImage, filePath);
            return ApplyFilter(img, filter);
        }
        catch (NotSupportedException)
        {
            return null; // Skip unsupported formats silently
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x88982F50)) // WINCODEC_ERR_COMPONENTNOTFOUND
        {
            return null; // Skip files requiring missing codecs (e.g., .heic) silently
        }
        catch (UnauthorizedAccessException)
        {
            return null; // Skip access-denied files silently
        }
        catch
        {
            // Skip any other corrupted/invalid files without error messages
            return null;
        }
    }

    // Cache keys include the filter, so switching modes regenerates instead of cross-serving.
    private static BitmapSource? ApplyFilter(BitmapSource? source, ImageFilter filter) =>
        source is null || filter == ImageFilter.None
            ? source
            : FilteredBitmapFactory.Apply(source, filter);

    public void Clear()
    {
        _cache.Clear();
        _thumbnailsCompleted = 0;
        _totalThumbnailsToGenerate = 0;
    }

    /// <summary>
    /// Starts batch thumbnail generation and initializes taskbar progress.
    /// Call this before starting parallel thumbnail loading to show overall progress.
    /// </summary>
    /// <param name="totalThumbnails">Total number of thumbnails that will be generated.</param>
    public void StartBatchGeneration(int totalThumbnails)
    {
        _thumbnailsCompleted = 0;
        _totalThumbnailsToGenerate = totalThumbnails;
        
        if (totalThumbnails > 0)
        {
            TaskbarProgressService.Instance.StartProgress(0);
        }
    }

    /// <summary>
    /// Ends batch thumbnail generation and completes taskbar progress if no thumbnails are pending.
    /// </summary>
    public void EndBatchGeneration()
    {
        _totalThumbnailsToGenerate = 0;
        
        // When loads are still running, the last of them completes the taskbar progress.
        if (_thumbnailsInProgress == 0)
        {
            TaskbarProgressService.Instance.Complete();
        }
        else
        {
            _completeWhenIdle = true;
        }
    }

    public void RemoveItem(string filePath)
    {
        var keysToRemove = new List<string>();
        foreach (var key in _cache.Keys)
        {
            // Matching is by prefix, so removing one path also removes entries for any longer path
            // that starts with it.
            if (key.StartsWith(filePath))
            {
                keysToRemove.Add(key);
            }
        }

        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }
    }

}
