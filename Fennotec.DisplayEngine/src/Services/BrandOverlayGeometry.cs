using System;
using System.Windows;
using Fennotec.DisplayEngine.Models;

#nullable enable

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Geometry math for the slideshow brand overlay: where the watermark rect sits and how big it is.
/// Pure functions, so every branch can be tested.
/// </summary>
public static class BrandOverlayGeometry
{
    /// <summary>
    /// Computes the overlay rectangle, in the same coordinate space as <paramref name="screenWidth"/>
    /// and <paramref name="screenHeight"/>.
    ///
    /// The smaller screen dimension drives sizing (so landscape and portrait displays produce a
    /// comparable optical size), the requested percentage is clamped to the 3–15 percent range,
    /// and the aspect ratio of the logo is preserved. The margin is the distance from the chosen
    /// corner, also expressed as a percentage of the smaller dimension and clamped to 1–5 percent.
    /// </summary>
    /// <remarks>
    /// Degenerate inputs (zero / negative / non-finite dimensions or logo size) return
    /// <see cref="Rect.Empty"/>.
    /// </remarks>
    public static Rect Compute(
        double screenWidth,
        double screenHeight,
        double logoWidth,
        double logoHeight,
        OverlayCorner corner,
        double sizePercent,
        double marginPercent)
    {
        if (!IsPositive(screenWidth) || !IsPositive(screenHeight) ||
            !IsPositive(logoWidth) || !IsPositive(logoHeight))
        {
            return Rect.Empty;
        }

        // Out-of-range values are clamped to the nearest bound, while NaN or infinity fall back to
        // a default (6 percent size, 2 percent margin) instead of a bound.
        double clampedSize = Clamp(sizePercent, 3.0, 15.0, 6.0);
        double clampedMargin = Clamp(marginPercent, 1.0, 5.0, 2.0);

        // Example: on 1920x1080 at 6 percent size and 2 percent margin, the box is 64.8 and the
        // margin 21.6, both taken from 1080.
        double smaller = Math.Min(screenWidth, screenHeight);
        double maxBoundingBox = smaller * clampedSize / 100.0;
        double margin = smaller * clampedMargin / 100.0;

        // Preserve aspect ratio by scaling within the bounding box on whichever axis is the
        // constraining one. A 4:1 wordmark logo therefore results in a rect that is shorter
        // than the bounding box, not letterboxed inside it.
        double scale = Math.Min(maxBoundingBox / logoWidth, maxBoundingBox / logoHeight);
        double rectWidth = logoWidth * scale;
        double rectHeight = logoHeight * scale;

        // Only the two right corners anchor from the right edge; any other corner value, including
        // TopLeft, sits at the left margin.
        double x = corner == OverlayCorner.TopRight || corner == OverlayCorner.BottomRight
            ? screenWidth - margin - rectWidth
            : margin;
        // Only the two bottom corners anchor from the bottom edge; every other corner sits at the
        // top margin.
        double y = corner == OverlayCorner.BottomLeft || corner == OverlayCorner.BottomRight
            ? screenHeight - margin - rectHeight
            : margin;

        return new Rect(x, y, rectWidth, rectHeight);
    }

    /// <summary>
    /// Convenience overload that reads every geometry input off a settings object. Pass-in settings
    /// are not mutated. Returns <see cref="Rect.Empty"/> when the settings object is null.
    /// </summary>
    public static Rect Compute(
        double screenWidth,
        double screenHeight,
        double logoWidth,
        double logoHeight,
        BrandOverlaySettings? settings)
    {
        if (settings is null)
        {
            return Rect.Empty;
        }

        return Compute(
            screenWidth,
            screenHeight,
            logoWidth,
            logoHeight,
            settings.Corner,
            settings.SizePercent,
            settings.MarginPercent);
    }

    /// <summary>
    /// Whether an enabled overlay with a logo sits in the top-left corner, where it would share
    /// screen space with the asset-info text.
    /// </summary>
    public static bool DisplacesTopLeftInfoText(BrandOverlaySettings? settings)
    {
        // Requires an enabled overlay and a non-blank image path, so a disabled or logo-less
        // overlay never moves the info text.
        return settings is not null
            && settings.Enabled
            && settings.Corner == OverlayCorner.TopLeft
            && !string.IsNullOrWhiteSpace(settings.ImagePath);
    }

    private static bool IsPositive(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }

    private static double Clamp(double value, double min, double max, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return fallback;
        }

        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}
