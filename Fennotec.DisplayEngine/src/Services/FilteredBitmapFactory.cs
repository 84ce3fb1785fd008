using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Produces a frozen, filtered copy of a decoded <see cref="BitmapSource"/>, so every display
/// surface paints the identical tinted bitmap.
///
/// The filter is the row-major 5x4 affine RGBA matrix from
/// <see cref="ImageFilterDefinition.Matrix"/> (rows are the R, G, B, A outputs; columns the
/// R, G, B, A inputs followed by the offset). It is applied to sRGB-encoded channel values
/// scaled to 0..1; alpha is kept as it is.
///
/// None returns the existing bitmap instance unchanged.
/// </summary>
public static class FilteredBitmapFactory
{
    /// <summary>
    /// Bakes <paramref name="filter"/> into a frozen copy of <paramref name="source"/>.
    /// <see cref="ImageFilter.None"/> returns <paramref name="source"/> unchanged. Otherwise the
    /// source is converted to Bgra32, the matrix is applied per pixel, and the result is written
    /// into a frozen <see cref="WriteableBitmap"/>.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, ImageFilter filter)
    {
        // None skips all work and returns the caller's own instance, so callers must not assume
        // they get a new bitmap back.
        if (filter == ImageFilter.None)
        {
            return source;
        }

        float[][]? coeffs = ImageFilterDefinition.Matrix(filter);
        if (coeffs is null)
        {
            return source;
        }

        // Normalize to Bgra32 so the pixel loop can assume 4 bytes per pixel in B, G, R, A order.
        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = PixelFormats.Bgra32;
        converted.EndInit();

        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        // Bgra32 rows have no padding, so the stride is exactly four times the width.
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        // Matrix rows 0, 1, 2 produce the R, G, B outputs; columns 0, 1, 2 weigh the R, G, B
        // inputs and column 4 is the offset. Alpha is left untouched.
        float b0 = coeffs[2][0], b1 = coeffs[2][1], b2 = coeffs[2][2], bOffset = coeffs[2][4];
        float g0 = coeffs[1][0], g1 = coeffs[1][1], g2 = coeffs[1][2], gOffset = coeffs[1][4];
        float r0 = coeffs[0][0], r1 = coeffs[0][1], r2 = coeffs[0][2], rOffset = coeffs[0][4];

        for (int offset = 0; offset < pixels.Length; offset += 4)
        {
            // sRGB-encoded 0..1.
            float fb = pixels[offset] / 255f;
            float fg = pixels[offset + 1] / 255f;
            float fr = pixels[offset + 2] / 255f;

            // Every output reads the original values fr, fg and fb, so channels written earlier in
            // this pixel do not feed the later ones.
            float newB = b0 * fr + b1 * fg + b2 * fb + bOffset;
            float newG = g0 * fr + g1 * fg + g2 * fb + gOffset;
            float newR = r0 * fr + r1 * fg + r2 * fb + rOffset;

            pixels[offset]     = ToByte(newB);
            pixels[offset + 1] = ToByte(newG);
            pixels[offset + 2] = ToByte(newR);
            // Alpha left as copied from the converted source.
        }

        var filtered = new WriteableBitmap(width, height, source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null);
        filtered.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        // Freeze so the bitmap can be used across threads.
        filtered.Freeze();
        return filtered;
    }

    /// <summary>
    /// Rounds to nearest after clamping; for example 0.5 maps to 128, and values below 0 or above 1
    /// map to 0 or 255.
    /// </summary>
    private static byte ToByte(float channel) =>
        (byte)(Math.Clamp(channel, 0f, 1f) * 255f + 0.5f);
}
