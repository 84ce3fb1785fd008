using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Process-wide cache of decoded brand logo images, keyed by path, so surfaces showing the same
/// logo share one decode.
///
/// A failed decode is cached too (a null entry), so a corrupt or unreadable file is attempted at
/// most once per process until <see cref="Reset"/> is called.
/// </summary>
internal static class BrandOverlayImageCache
{
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, BitmapSource?> Cache =
        new Dictionary<string, BitmapSource?>(StringComparer.OrdinalIgnoreCase);

    internal static BitmapSource? Resolve(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        // The decode runs inside the lock, so concurrent callers for one path wait for a single
        // decode rather than each decoding it.
        lock (Gate)
        {
            if (Cache.TryGetValue(imagePath, out BitmapSource? cached))
            {
                return cached;
            }

            BitmapSource? decoded = null;
            try
            {
                // A missing file is cached as null as well, so a logo added later at the same path
                // stays hidden until Reset.
                if (!File.Exists(imagePath))
                {
                    Console.WriteLine("[BrandOverlay] Logo file missing, overlay hidden: " + imagePath);
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open and
                    // decode errors surface here inside the try.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // IgnoreImageCache reads a logo replaced at the same path again after Reset.
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                    bitmap.EndInit();
                    // Freezing lets the shared bitmap be read from any thread that reuses this
                    // cache entry.
                    bitmap.Freeze();

                    if (bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
                    {
                        decoded = bitmap;
                    }
                    else
                    {
                        Console.WriteLine("[BrandOverlay] Logo decoded to zero pixels, overlay hidden: " + imagePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable logo must NEVER break the slideshow — log and hide.
                Console.WriteLine("[BrandOverlay] Logo could not be decoded, overlay hidden: " + ex.Message);
                decoded = null;
            }

            // Both successes and failures are stored, which is what caps attempts at one per path
            // per process.
            Cache[imagePath] = decoded;
            return decoded;
        }
    }

    internal static void Reset()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }
}
