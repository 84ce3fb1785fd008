/*
 * Converts bytes to and from unpadded URL-safe Base64 by swapping the alphabet and letting
 * Convert's standard Base64 routines do the encoding and decoding.
 */
namespace Obdania.Licensing;

/// <summary>RFC 4648 §5 Base64URL: <c>-</c>/<c>_</c> instead of <c>+</c>//, unpadded.</summary>
public static class Base64Url
{
    public static string Encode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    public static byte[]? Decode(string value)
    {
        string standard = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding Encode trimmed: a 22-character value has rem 2, so two '=' make it
        // 24; malformed input ends in the null return below instead of an exception.
        int rem = standard.Length % 4;
        if (rem > 0)
        {
            standard += new string('=', 4 - rem);
        }
        try
        {
            return Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
