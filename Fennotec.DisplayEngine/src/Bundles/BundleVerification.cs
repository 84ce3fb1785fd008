using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>How deep <c>verify</c> digs. The CLI exposes <c>quick</c> and <c>full</c>.</summary>
public enum BundleVerification
{
    /// <summary>Path, size, and count checks.</summary>
    SizeAndCount,

    /// <summary>SizeAndCount plus a decode-header probe.</summary>
    Decode,

    /// <summary>SizeAndCount plus SHA-256 recomputation and a decode-header probe of every item.</summary>
    Full
}

/// <summary>Codec availability hook so the reader stays independent of the app's decoders.</summary>
public interface IBundleAssetProbe
{
    /// <summary>Whether the file at <paramref name="absolutePath"/> can be decoded.</summary>
    bool CanDecode(string absolutePath);
}
