using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obdania.Configuration;
using Obdania.Diagnostics;

namespace Obdania.Services;

/// <summary>
/// Outcome of turning a picked file into stored branding-logo bytes. The
/// screen reads <see cref="Outcome"/> and <see cref="Message"/> to decide what
/// to do; on success <see cref="RelativePath"/> names the stored copy. Kept as
/// a small record rather than thrown because every failure here is something
/// the user can fix by picking a different file, not a bug.
/// </summary>
public sealed record LogoImportResult(
    LogoImportOutcome Outcome,
    string? Message,
    string? RelativePath = null,
    string? OriginalName = null,
    int PixelWidth = 0,
    int PixelHeight = 0)
{
    public bool Succeeded => Outcome == LogoImportOutcome.Ok;
}

/// <summary>
/// Takes a picked image, checks it, and stores it as the one logo.
///
/// The file the user picks is only a source. The product owns a normalised
/// PNG copy under <c>branding\logo.png</c> inside its storage folder,
/// referenced by a relative path, so the image is never referenced by its
/// original location.
///
/// The logo folder is a parameter, so a caller can point it at another
/// directory; by default it is <see cref="BrandingPaths.StorageFolder"/>.
///
/// The image is decoded at full size and then scaled down to
/// <see cref="MaximumLongEdgePixels"/>, so the clamp bounds what gets stored,
/// not the first allocation.
/// </summary>
public static class LogoImporter
{
    /// <summary>Images at least this size on both edges are accepted; anything smaller is refused.</summary>
    public const int MinimumEdgePixels = 32;

    /// <summary>
    /// Stored logos are clamped so a gigantic source is never stored and
    /// decoded in full on every launch.
    /// </summary>
    public const int MaximumLongEdgePixels = 1024;

    /// <summary>The picker filter.</summary>
    public const string PickerFilter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|All files|*.*";

    /// <summary>
    /// Imports one file as the logo. Never throws for a bad file — a throwing
    /// decoder yields <see cref="LogoImportOutcome.Undecodable"/>, and an
    /// unwritable destination yields <see cref="LogoImportOutcome.WriteFailed"/>.
    /// A null or empty path is rejected, so callers can pipe a cancelled picker
    /// straight in.
    ///
    /// <paramref name="destinationFolder"/> is the product's storage folder
    /// and defaults to the live one.
    /// </summary>
    public static LogoImportResult Import(string? sourcePath, string? destinationFolder = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return new LogoImportResult(LogoImportOutcome.UnsupportedFormat, Wording.UnsupportedFormat);
        }

        // The extension is lowercased, so ".PNG" and ".png" match the same checks below; a path
        // that throws yields an empty extension, which is then refused as unsupported.
        var extension = SafeExtension(sourcePath);
        // Vector files are singled out before the general check so the user is told to convert
        // rather than that the format is unknown.
        if (extension is ".svg" or ".svgz")
        {
            return new LogoImportResult(LogoImportOutcome.VectorNotSupported, Wording.VectorNotSupported);
        }

        if (!IsAccepted(extension))
        {
            return new LogoImportResult(LogoImportOutcome.UnsupportedFormat, Wording.UnsupportedFormat);
        }

        BitmapSource source;
        try
        {
            // OnLoad reads the whole file now, so the source file is not held open after this
            // returns and can be moved or deleted by the user.
            var decoder = BitmapDecoder.Create(
                new Uri(Path.GetFullPath(sourcePath), UriKind.Absolute),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
            {
                return new LogoImportResult(LogoImportOutcome.Undecodable, Wording.Undecodable);
            }

            // Multi-frame sources (GIF, TIFF) are reduced to their first frame.
            var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            // Frozen so the bitmap can be read from other threads and later steps cannot change
            // it.
            converted.Freeze();
            source = converted;
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLine($"Logo decode failed: {ex.Message}");
            return new LogoImportResult(LogoImportOutcome.Undecodable, Wording.Undecodable);
        }

        // The size check runs on the decoded pixels, before trimming: a 40x40 image with a wide
        // transparent margin passes here even if it trims below 32.
        if (source.PixelWidth < MinimumEdgePixels || source.PixelHeight < MinimumEdgePixels)
        {
            return new LogoImportResult(LogoImportOutcome.TooSmall, Wording.TooSmall);
        }

        BitmapSource normalised;
        try
        {
            // Trim before downscaling, so the 1024 clamp applies to the visible content. Example:
            // a 2000x2000 image with content in a 1000x500 box trims to 1000x500 and is then
            // stored as is.
            normalised = Downscale(TrimTransparentBorder(source));
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLine($"Logo normalisation failed: {ex.Message}");
            return new LogoImportResult(LogoImportOutcome.Undecodable, Wording.Undecodable);
        }

        var targetFolder = destinationFolder ?? BrandingPaths.StorageFolder;
        // A failed write leaves any earlier logo.png in place, because the temp file is only moved
        // over it once fully written.
        if (!WriteAtomically(normalised, targetFolder))
        {
            return new LogoImportResult(LogoImportOutcome.WriteFailed, Wording.WriteFailed);
        }

        // "branding/logo.png" — the relative form that names the stored copy.
        var original = SafeFileName(sourcePath);
        // Success carries an empty message, not null, so a screen that shows the message shows
        // nothing.
        return new LogoImportResult(
            LogoImportOutcome.Ok,
            string.Empty,
            RelativePath: "branding/logo.png",
            OriginalName: original,
            PixelWidth: normalised.PixelWidth,
            PixelHeight: normalised.PixelHeight);
    }

    /// <summary>
    /// Deletes the stored logo file, if there is one — for the remove action.
    /// Never throws: a file that is already gone is the goal state, and a
    /// file that will not delete is logged, not fatal.
    /// </summary>
    public static void Remove(string? destinationFolder = null)
    {
        try
        {
            // The same branding\logo.png path that WriteAtomically writes; the two must stay in
            // step.
            var path = Path.Combine(destinationFolder ?? BrandingPaths.StorageFolder, "branding", "logo.png");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLine($"Logo removal failed: {ex.Message}");
        }
    }

    private static bool IsAccepted(string extension) =>
        extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff";

    private static string SafeExtension(string path)
    {
        try
        {
            return System.IO.Path.GetExtension(path).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? SafeFileName(string path)
    {
        try
        {
            return System.IO.Path.GetFileName(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Crops a fully transparent border off the image. A PNG logo drawn with
    /// generous transparent padding would otherwise sit small in the corner it
    /// means to occupy.
    ///
    /// Copying the pixel buffer and rescanning it is cheap at logo size and
    /// runs once per import.
    /// </summary>
    internal static BitmapSource TrimTransparentBorder(BitmapSource source)
    {
        int width = source.PixelWidth;
        int height = source.PixelHeight;
        // Four bytes per pixel holds because the source was converted to Bgra32; any other format
        // would make this stride wrong.
        int stride = width * 4;

        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        // Starting min past the end and max at -1 means any visible pixel moves all four bounds,
        // and none leaves maxX at -1.
        int minX = width;
        int minY = height;
        int maxX = -1;
        int maxY = -1;

        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                // Bgra32: the alpha byte is the fourth of each pixel.
                if (pixels[row + x * 4 + 3] == 0)
                {
                    continue;
                }

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                // Rows are scanned top to bottom, so the last row with a visible pixel is the
                // largest y without a comparison.
                maxY = y;
            }
        }

        if (maxX < 0 || maxY < 0)
        {
            // Fully transparent: there is nothing to trim to. Hand it back
            // unchanged rather than produce an empty image.
            return source;
        }

        // Nothing to trim: returning the source avoids wrapping it in a CroppedBitmap of the same
        // size.
        if (minX == 0 && minY == 0 && maxX == width - 1 && maxY == height - 1)
        {
            return source;
        }

        // Bounds are inclusive, hence the +1. Example: content from x 10 to 89 gives a width of
        // 80.
        var cropped = new CroppedBitmap(source, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Clamps the long edge to <see cref="MaximumLongEdgePixels"/>, scaling
    /// both edges by the same factor so the aspect ratio is kept to a rounding
    /// step. An image already within the limit is returned unchanged.
    /// </summary>
    internal static BitmapSource Downscale(BitmapSource source)
    {
        int longEdge = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longEdge <= MaximumLongEdgePixels)
        {
            return source;
        }

        // Example: a 4000x3000 image gives scale 0.256 and a 1024x768 result.
        double scale = (double)MaximumLongEdgePixels / longEdge;
        // Math.Max keeps a very thin image at least one pixel wide or high; a 5000x2 image would
        // otherwise round to 0 rows.
        int width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
        int height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));

        // RenderTargetBitmap with high-quality scaling; premultiplied BGRA
        // keeps the transparency intact through the resample.
        var drawing = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawImage(source, new Rect(0, 0, width, height));
        }

        // 96 DPI makes one device-independent unit one pixel, so the Rect drawn above maps to
        // exactly width by height pixels.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawing);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Encodes the normalised image to a temp file and moves it over the real
    /// one, so a crash mid-write cannot leave a half-written logo on disk.
    /// </summary>
    private static bool WriteAtomically(BitmapSource image, string storageFolder)
    {
        try
        {
            var folder = System.IO.Path.Combine(storageFolder, "branding");
            Directory.CreateDirectory(folder);

            var destination = System.IO.Path.Combine(folder, "logo.png");
            // The temp file sits in the same folder so the move is a rename on one volume rather
            // than a copy.
            var staging = destination + ".tmp";

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (var stream = File.Create(staging))
            {
                encoder.Save(stream);
            }

            // overwrite replaces the previous logo in one step; without it a second import would
            // fail once logo.png exists.
            File.Move(staging, destination, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // The detailed exception stays in the log; the user sees only
            // Wording.WriteFailed, set by the caller.
            ErrorLog.WriteLine($"Logo write failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Every user-visible string this file can produce, isolated so one review
    /// pass can find them all. The result record carries the outcome
    /// separately and only this message is shown.
    /// </summary>
    public static class Wording
    {
        public const string UnsupportedFormat = "That kind of file can't be used as a logo. PNG, JPEG, GIF, BMP or WebP all work.";
        public const string VectorNotSupported = "That's a vector file (.svg). Save it as a PNG with a transparent background and choose it again.";
        public const string Undecodable = "That image couldn't be opened. It may be damaged, or saved in a form Windows can't read.";
        public const string TooSmall = "That image is too small to show on a screen — 512 pixels or larger works best.";
        public const string WriteFailed = "The logo couldn't be saved. The previous logo is unchanged.";

        // Used by the import screen.
        public const string Missing = "Logo file missing";
        public const string None = "No logo chosen";
        public const string Hint = "PNG, JPEG, GIF, BMP or WebP. A transparent background looks best.";
    }
}
