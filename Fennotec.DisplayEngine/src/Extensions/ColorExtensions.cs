/*
 * Converts WPF colors to and from hex text; ToHex always drops alpha, while FromHex accepts an
 * optional trailing alpha pair and reports bad input as null instead of throwing.
 */
using System.Windows.Media;

namespace Fennotec.DisplayEngine.Extensions;

public static class ColorExtensions
{
    /// <summary>
    /// Convert Color to hex string (#RRGGBB).
    /// </summary>
    public static string ToHex(this Color color)
    {
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Parse hex string (#RRGGBB or #RRGGBBAA) to Color.
    /// </summary>
    public static Color? FromHex(string hex)
    {
        try
        {
            var trimmed = hex.TrimStart('#').Trim();
            if (trimmed.Length != 6 && trimmed.Length != 8) return null;

            byte r = System.Convert.ToByte(trimmed.Substring(0, 2), 16);
            byte g = System.Convert.ToByte(trimmed.Substring(2, 2), 16);
            byte b = System.Convert.ToByte(trimmed.Substring(4, 2), 16);
            // Alpha comes last here, so "#FF000080" yields red at alpha 0x80; six digits mean
            // fully opaque.
            return Color.FromArgb(trimmed.Length == 8 ? System.Convert.ToByte(trimmed.Substring(6, 2), 16) : (byte)255, r, g, b);
        }
        catch
        {
            // Reached for null input or non-hex digits.
            return null;
        }
    }
}
