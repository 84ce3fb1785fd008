using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>One written derivative: its pixel size and its length on disk.</summary>
public sealed class BundleDerivativeResult
{
    public BundleDerivativeResult(int width, int height, long bytes)
    {
        Width = width;
        Height = height;
        Bytes = bytes;
    }

    public int Width { get; }
    public int Height { get; }
    public long Bytes { get; }
}

/// <summary>
/// The default derivative encoder: a JPEG bounded by the tier's long edge, orientation baked in,
/// metadata stripped, no filters. Sources smaller than the bound keep their size.
/// </summary>
public sealed class MagickDerivativeEncoder : IBundleDerivativeEncoder
{
    private const uint JpegQuality = 85;

    public static MagickDerivativeEncoder Instance { get; } = new();

    /// <summary>Returns <see langword="null"/> when the source cannot be read or written.</summary>
    public BundleDerivativeResult? WriteDerivative(string sourcePath, string destinationPathWithoutExtension, int targetLongEdge, out string extension)
    {
        extension = ".jpg";
        try
        {
            using var image = new MagickImage(sourcePath);

            // Orientation first, so the bound applies to the upright image.
            image.AutoOrient();
            if (Math.Max(image.Width, image.Height) > targetLongEdge)
            {
                // The geometry is a box; the aspect ratio is kept.
                image.Resize((uint)targetLongEdge, (uint)targetLongEdge);
            }

            // JPEG has no alpha: transparent areas become the player's black background.
            if (image.HasAlpha)
            {
                image.BackgroundColor = MagickColors.Black;
                image.Alpha(AlphaAction.Remove);
            }

            image.Strip();
            image.Quality = JpegQuality;
            var path = destinationPathWithoutExtension + extension;
            image.Write(path, MagickFormat.Jpeg);
            return new BundleDerivativeResult((int)image.Width, (int)image.Height, new FileInfo(path).Length);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Writes a video's poster frame as a JPEG tier.</summary>
public static class BundlePosterWriter
{
    private const int JpegQuality = 85;

    /// <summary>
    /// Writes <c>&lt;base&gt;.jpg</c>, scaled down to <paramref name="targetLongEdge"/>, or returns
    /// <see langword="null"/> when it cannot.
    /// </summary>
    public static BundleDerivativeResult? Write(BitmapSource poster, string destinationPathWithoutExtension, int targetLongEdge)
    {
        try
        {
            BitmapSource frame = poster;
            var longEdge = Math.Max(poster.PixelWidth, poster.PixelHeight);
            if (longEdge > targetLongEdge)
            {
                var scale = (double)targetLongEdge / longEdge;
                frame = new TransformedBitmap(poster, new ScaleTransform(scale, scale));
            }

            var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(frame));
            var path = destinationPathWithoutExtension + ".jpg";
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }

            return new BundleDerivativeResult(frame.PixelWidth, frame.PixelHeight, new FileInfo(path).Length);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>The default decode probe: WPF imaging must decode the file's first frame.</summary>
public sealed class WicBundleAssetProbe : IBundleAssetProbe
{
    public static WicBundleAssetProbe Instance { get; } = new();

    /// <summary>
    /// WPF types are named only in this method, so reading <see cref="Instance"/> never loads WPF.
    /// </summary>
    public bool CanDecode(string absolutePath)
    {
        try
        {
            using var stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames.Count > 0 && decoder.Frames[0].PixelWidth > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
