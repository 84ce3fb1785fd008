using System;
using System.Windows.Media;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// The color-matrix definitions behind the <see cref="ImageFilter"/> values, each a row-major
/// 5x4 affine RGBA matrix (rows are the R, G, B, A outputs; columns the R, G, B, A inputs
/// followed by the offset). Every kernel is a fixed, closed formula:
///   Black &amp; White = 0.2126, 0.7152, 0.0722 Rec. 709 luma with a 10% contrast boost
///   Sepia    = the greyscale output tinted 100% R, 87% G, 68% B
///   Vintage  = 70% luma blend with 30% own colour retained, then 0.92 contrast + 8% lift
///   Alpha    = 0 0 0 1, opaque in -> opaque out
/// </summary>
public static class ImageFilterDefinition
{
    /// <summary>Luma weights for grayscale, Rec. 709.</summary>
    public const float LumaR = 0.2126F;

    public const float LumaG = 0.7152F;

    public const float LumaB = 0.0722F;

    /// <summary>Fractional contrast boost applied after luma greyscale for Black &amp; White.</summary>
    public const float BlackAndWhiteContrast = 1.10F;

    /// <summary>Sepia tone multipliers (R*100% G*87% B*68%).</summary>
    public const float SepiaToneR = 1.0F;

    public const float SepiaToneG = 0.87F;

    public const float SepiaToneB = 0.68F;

    /// <summary>Vintage warmth: own colour retained after partial desaturation (30%).</summary>
    public const float VintageColorRetain = 0.30F;

    public const float VintageDesaturate = 0.70F;

    /// <summary>Vintage tonal compression + black lift.</summary>
    public const float VintageContrastScale = 0.92F;

    public const float VintageBlackLift = 0.08F;

    /// <summary>
    /// Stable human label for a filter. Throws for a value that is not an enum member.
    /// </summary>
    public static string DisplayName(ImageFilter filter)
    {
        return filter switch
        {
            ImageFilter.None => "None",
            ImageFilter.BlackAndWhite => "Black & White",
            ImageFilter.Sepia => "Sepia",
            ImageFilter.Vintage => "Vintage",
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, null)
        };
    }

    /// <summary>
    /// Forward cycle order: the next enum member, wrapping around to the first after the last.
    /// </summary>
    public static ImageFilter Next(ImageFilter filter)
    {
        // The cycle follows enum declaration order, so reordering or adding members changes what
        // Next returns.
        ImageFilter[] order = (ImageFilter[])Enum.GetValues(typeof(ImageFilter));
        int index = Array.IndexOf(order, filter);
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
        }

        return order[(index + 1) % order.Length];
    }

    /// <summary>
    /// The row-major 5x4 affine matrix for each real filter, built once as static data.
    /// Returns <c>null</c> for <see cref="ImageFilter.None"/>. Every kernel uses the opaque
    /// <c>[0 0 0 1 0]</c> alpha row.
    /// </summary>
    public static float[][]? Matrix(ImageFilter filter)
    {
        return filter switch
        {
            ImageFilter.None => null,
            ImageFilter.BlackAndWhite => BlackAndWhiteMatrix,
            ImageFilter.Sepia => SepiaMatrix,
            ImageFilter.Vintage => VintageMatrix,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, null)
        };
    }

    /// <summary>
    /// One alpha row instance is shared across all three matrices, so writing to it would change
    /// every filter.
    /// </summary>
    private static readonly float[] AlphaRow = { 0F, 0F, 0F, 1F, 0F };

    /// <summary>
    /// Luma greyscale: three identical rows of the Rec. 709 luma weights scaled by the 10%
    /// contrast boost (0.23386, 0.78672, 0.07942), with a small negative offset.
    /// </summary>
    public static readonly float[][] BlackAndWhiteMatrix = BuildBlackAndWhiteMatrix();

    private static float[][] BuildBlackAndWhiteMatrix()
    {
        // With a 1.10 contrast, the offset is -0.05, half the boost, which pulls mid-grey back
        // toward its original level.
        float brightnessOffset = (BlackAndWhiteContrast - 1F) * -0.5F;
        float[] rgbRow =
        {
            LumaR * BlackAndWhiteContrast,
            LumaG * BlackAndWhiteContrast,
            LumaB * BlackAndWhiteContrast,
            0F,
            brightnessOffset
        };
        // Each RGB row is cloned so that the rows are separate arrays and a change to one row does
        // not affect the others.
        return new[]
        {
            (float[])rgbRow.Clone(),
            (float[])rgbRow.Clone(),
            (float[])rgbRow.Clone(),
            AlphaRow
        };
    }

    /// <summary>
    /// Monochrome sepia tone: the black &amp; white rows with a warm 1.0 / 0.87 / 0.68
    /// tint folded into each output channel.
    /// </summary>
    public static readonly float[][] SepiaMatrix = BuildSepiaMatrix();

    private static float[][] BuildSepiaMatrix()
    {
        // Every RGB column and the offset are scaled by the tone, and the alpha column is left as
        // it is; for example, G weight 0.78672 times 0.87 gives about 0.6844.
        static float[] Scale(float[] row, float tone) =>
            new[] { row[0] * tone, row[1] * tone, row[2] * tone, row[3], row[4] * tone };

        // This depends on field order: BlackAndWhiteMatrix must be declared above SepiaMatrix, or
        // it is still null when this initializer runs.
        float[][] greyscale = BlackAndWhiteMatrix;
        return new[]
        {
            Scale(greyscale[0], SepiaToneR),
            Scale(greyscale[1], SepiaToneG),
            Scale(greyscale[2], SepiaToneB),
            AlphaRow
        };
    }

    /// <summary>
    /// Vintage: each channel is a 70% luma blend plus 30% of its own colour, then a
    /// 0.92 contrast scale and a 0.08 lift.
    /// </summary>
    public static readonly float[][] VintageMatrix = BuildVintageMatrix();

    private static float[][] BuildVintageMatrix()
    {
        // Example, red row: 0.92 * (0.2126 * 0.7 + 0.3) gives about 0.4129 for red, and 0.92 *
        // 0.7152 * 0.7 gives about 0.4606 for green.
        static float[] Row(bool boostR, bool boostG, bool boostB) =>
            new[]
            {
                VintageContrastScale * (LumaR * VintageDesaturate + (boostR ? VintageColorRetain : 0F)),
                VintageContrastScale * (LumaG * VintageDesaturate + (boostG ? VintageColorRetain : 0F)),
                VintageContrastScale * (LumaB * VintageDesaturate + (boostB ? VintageColorRetain : 0F)),
                0F,
                VintageBlackLift
            };

        return new[]
        {
            Row(boostR: true, boostG: false, boostB: false),
            Row(boostR: false, boostG: true, boostB: false),
            Row(boostR: false, boostG: false, boostB: true),
            AlphaRow
        };
    }
}
