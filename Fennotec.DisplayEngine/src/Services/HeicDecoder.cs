/*
 * Decodes an image file into a frozen BitmapSource, optionally reduced to a target width. Files
 * with a HEIC/HEIF or listed camera RAW extension go through Magick.NET first and then,
 * optionally, through WPF's decoder. All other files go straight to WPF's decoder. Every decode
 * path catches its exceptions and returns null, so callers check for null rather than catch.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace Fennotec.DisplayEngine.Services;

public static class HeicDecoder
{
    private static readonly string[] HeicExtensions = { ".heic", ".heif" };
    private static readonly string[] RawExtensions = { ".nef", ".cr2", ".cr3", ".arw", ".dng", ".orf", ".rw2", ".pef", ".raf" };

    public static bool IsHeicFile(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        // The extension is lower-cased before lookup, so "IMG.HEIC" matches. A path without an
        // extension yields an empty string, which never matches.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return Array.IndexOf(HeicExtensions, extension) >= 0;
    }

    public static bool IsRawFile(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return Array.IndexOf(RawExtensions, extension) >= 0;
    }

    public static bool RequiresMagickDecoding(string? filePath)
    {
        return IsHeicFile(filePath) || IsRawFile(filePath);
    }

    /// <summary>
    /// Passes straight through to DecodeWithMagick, the same decode that RAW files use.
    /// </summary>
    public static BitmapSource? DecodeHeicFile(string? filePath, int decodePixelWidth = 0)
    {
        return DecodeWithMagick(filePath, decodePixelWidth);
    }

    public static BitmapSource? DecodeWithMagick(string? filePath, int decodePixelWidth = 0)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            using var image = new MagickImage(filePath);

            // This step only shrinks. The height follows the aspect ratio and is truncated, so
            // 4000x3000 at width 1000 becomes 1000x750. Because it runs before AutoOrient, the
            // limit applies to the stored width; an image that its orientation tag rotates ends up
            // with that limit on its height instead.
            if (decodePixelWidth > 0 && image.Width > decodePixelWidth)
            {
                var aspectRatio = (double)image.Height / image.Width;
                var newHeight = (uint)(decodePixelWidth * aspectRatio);
                image.Resize((uint)decodePixelWidth, newHeight);
            }

            image.AutoOrient();

            return ConvertToBitmapSource(image);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static BitmapSource ConvertToBitmapSource(MagickImage image)
    {
        // Get pixel data in BGRA format (same as our WPF native BitmapSource usage), one byte a
        // sample, as Bgra32 reads it, even from a 16-bit source.
        image.Depth = 8;
        byte[] pixelData = image.ToByteArray(MagickFormat.Bgra);

        var width = (int)image.Width;
        var height = (int)image.Height;
        var stride = width * 4; // 4 bytes per pixel (B, G, R, A)

        // DPI is fixed at 96. The bitmap is frozen so it can be used away from the thread that
        // created it.
        var writeableBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        writeableBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixelData, stride, 0);
        writeableBitmap.Freeze();

        return writeableBitmap;
    }

    public static BitmapSource? TryDecodeImage(string? filePath, int decodePixelWidth = 0, bool useSystemCodecFallback = true)
    {
        if (RequiresMagickDecoding(filePath))
        {
            var magickDecoded = DecodeWithMagick(filePath, decodePixelWidth);
            if (magickDecoded is not null)
                return magickDecoded;

            // WPF's decoder gets a second attempt only after Magick returned null.
            if (useSystemCodecFallback)
                return DecodeWithSystemCodec(filePath, decodePixelWidth);

            return null;
        }

        return DecodeWithSystemCodec(filePath, decodePixelWidth);
    }

    private static BitmapSource? DecodeWithSystemCodec(string? filePath, int decodePixelWidth)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(filePath!, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

            // Unlike the Magick path, this width is set whenever it is positive, even if the image
            // is already narrower. Because only the width is given, WPF keeps the aspect ratio.
            if (decodePixelWidth > 0)
                bitmap.DecodePixelWidth = decodePixelWidth;

            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
