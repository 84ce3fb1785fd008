using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// What the writer and the reader share, so they always agree on the JSON and the asset ladder.
/// </summary>
public static class BundleFormat
{
    /// <summary>
    /// One instance for writing and reading. Null members are left out, which is how the writer
    /// drops a field on purpose.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Still rungs from the full tier down. Originals are for export, not playback, and a video's
    /// original is the video itself, so they are not rungs; animated and video assets are handled
    /// outside the ladder.
    /// </summary>
    public static readonly string[] LadderFromFull = { "full", "tile" };

    /// <summary>Still rungs when the tile is preferred; a missing tile falls back to the full tier.</summary>
    public static readonly string[] LadderFromTile = { "tile", "full" };
}

/// <summary>Content hashes and the item ids made from them.</summary>
public static class BundleHash
{
    /// <summary>Hex characters in an item id; a collision moves the colliding items to the long id.</summary>
    private const int ShortIdLength = 12;

    private const int LongIdLength = 32;

    /// <summary>SHA-256 of the file's content, as lowercase hex.</summary>
    public static string Sha256Hex(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static string ShortId(string sha256) => sha256.Substring(0, ShortIdLength);

    public static string LongId(string sha256) => sha256.Substring(0, LongIdLength);
}

/// <summary>The manifest's <c>flavor</c> literals.</summary>
public static class BundleFlavorNames
{
    private const string MediaOnly = "media_only";
    private const string WithPlayer = "with_player";

    public static string ToManifestValue(BundleFlavor flavor) =>
        flavor == BundleFlavor.WithPlayer ? WithPlayer : MediaOnly;

    /// <summary>An absent or unknown value reads as <see cref="BundleFlavor.MediaOnly"/>.</summary>
    public static BundleFlavor FromManifestValue(string? value) =>
        string.Equals(value, WithPlayer, StringComparison.Ordinal) ? BundleFlavor.WithPlayer : BundleFlavor.MediaOnly;
}

/// <summary>The bundle's folder name, which is also its title.</summary>
public static class BundleFolderNaming
{
    /// <summary>
    /// Short enough that the staging name "&lt;name&gt;.999.partial" stays far inside the 255-char
    /// name limit of NTFS, exFAT and FAT32.
    /// </summary>
    private const int MaxLength = 64;

    /// <summary>
    /// A name valid as a folder on every Windows file system. A null or blank effective name, or
    /// one with nothing usable left, falls back to the brand profile name, then to "Slideshow".
    /// </summary>
    public static string Sanitize(string? effectiveName, string brandProfileName)
    {
        var name = Clean(effectiveName);
        if (name.Length == 0)
            name = Clean(brandProfileName);
        return name.Length == 0 ? "Slideshow" : name;
    }

    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Control characters and the ones Windows refuses in a name become spaces; runs of
            // spaces collapse to one and leading spaces go.
            var ch = c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? ' ' : c;
            if (ch == ' ' && (sb.Length == 0 || sb[^1] == ' '))
                continue;
            sb.Append(ch);
        }

        if (sb.Length > MaxLength)
            sb.Length = char.IsHighSurrogate(sb[MaxLength - 1]) ? MaxLength - 1 : MaxLength;

        // Windows drops a trailing dot or space from a folder name.
        return sb.ToString().TrimEnd(' ', '.');
    }
}
