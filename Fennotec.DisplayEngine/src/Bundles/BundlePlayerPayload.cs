using System;
using System.IO;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// Finds the prebuilt player that ships beside the producer addon, for the self-contained bundles.
/// </summary>
public static class BundlePlayerPayload
{
    /// <summary>The folder name the player is published into under the addon's bin output.</summary>
    public const string PayloadFolderName = "PortablePlayer";

    /// <summary>
    /// The prepared payload directory, or null when this build carries none.
    /// </summary>
    public static string? Locate()
    {
        // Any failure while probing, including access errors, is treated as no payload.
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // BaseDirectory can be empty in some hosting setups; with no base there is nothing to
            // look beside.
            if (string.IsNullOrEmpty(baseDir)) return null;

            var candidate = Path.Combine(baseDir, PayloadFolderName);
            if (!Directory.Exists(candidate)) return null;

            // An empty folder is not a player; treat it as absent.
            using var entries = Directory.EnumerateFileSystemEntries(candidate).GetEnumerator();
            // Only the first entry is read, so a large payload folder costs one enumeration step.
            return entries.MoveNext() ? candidate : null;
        }
        catch
        {
            return null;
        }
    }
}
