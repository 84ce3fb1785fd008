using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Turns a decoded photo upright by its EXIF orientation (tag 274), which the system codec leaves
/// unapplied.
/// </summary>
public static class ImageOrientation
{
    /// <summary>
    /// The bitmap turned and mirrored as the file's orientation asks, frozen; the input itself when
    /// the file has no orientation, orientation 1, or metadata that cannot be read.
    /// </summary>
    public static BitmapSource Correct(BitmapSource bitmap, string filePath)
    {
        Transform? transform = ReadOrientation(filePath) switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            // 5 and 7 are the two diagonal mirrors: a quarter turn, then a horizontal flip.
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (transform is null) return bitmap;

        var upright = new TransformedBitmap(bitmap, transform);
        upright.Freeze();
        return upright;
    }

    private static int ReadOrientation(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // DelayCreation reads the header and metadata without decoding the pixels.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("System.Photo.Orientation") is ushort value
                ? value
                : 1;
        }
        catch (Exception)
        {
            return 1;
        }
    }
}
