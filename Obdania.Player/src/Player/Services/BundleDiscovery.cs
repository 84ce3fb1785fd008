namespace Obdania.Player.Services;

/// <summary>
/// Finds a bundle sitting beside the executable. Pure apart from the injected existence
/// probe, so it's testable without a disk. Callers fall back to their explicit argument
/// when this returns null.
/// </summary>
public static class BundleDiscovery
{
    /// <summary>
    /// Returns <paramref name="exeDirectory"/> when it directly holds the manifest, else null.
    /// Exact-folder only — no ancestors.
    /// </summary>
    public static string? FindBundleRoot(string? exeDirectory, Func<string, bool> fileExists)
    {
        // A blank directory returns null before the probe is checked, so a null probe throws only
        // when there is a directory to test.
        if (string.IsNullOrWhiteSpace(exeDirectory)) return null;
        ArgumentNullException.ThrowIfNull(fileExists);
        var manifest = Path.Combine(exeDirectory, "bundle.json");
        // Only a file named bundle.json directly inside the directory counts as a bundle.
        return fileExists(manifest) ? exeDirectory : null;
    }

    /// <summary>Probe the running executable's own directory. Total: never throws.</summary>
    public static string? FindBundleRootBesideExecutable()
    {
        // Any failure, including from the file probe, reads as "no bundle beside the executable".
        try { return FindBundleRoot(AppContext.BaseDirectory, File.Exists); }
        catch { return null; }
    }
}
