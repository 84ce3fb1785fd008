namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// A typed bundle-level error. Only <see cref="NoPlayableMedia"/> and the two manifest-reading codes
/// are hard failures; every other imperfection is a <see cref="BundleReport"/> and playback continues.
/// </summary>
public enum BundleErrorCode
{
    /// <summary>The selected item is not a <c>bundle.json</c> file.</summary>
    NotABundle,

    /// <summary>The manifest could not be opened.</summary>
    ManifestUnreadable,

    /// <summary>The manifest is not single-document UTF-8 JSON.</summary>
    ManifestMalformed,

    /// <summary>The manifest declares a newer, unsupported version.</summary>
    UnsupportedFutureVersion,

    /// <summary>A directory is missing its required manifest or item carrier.</summary>
    IncompleteBundle,

    /// <summary>Every item had unreadable media: nothing is playable.</summary>
    NoPlayableMedia
}

/// <summary>How the bundle declares itself.</summary>
public enum BundleFlavor
{
    /// <summary>One tier of assets, no player payload, no launcher.</summary>
    MediaOnly,

    /// <summary>Tiered assets plus a copied player, launchers, and the <c>player/</c> payload.</summary>
    WithPlayer
}

/// <summary>The warning/failure catalogue surfaced by open, verify, status, and materialize.</summary>
public enum BundleReportCode
{
    /// <summary>An asset file named by the manifest is missing (degraded mode).</summary>
    ItemAssetMissing,

    /// <summary>An asset's recorded size differs from the manifest (degraded mode).</summary>
    ItemAssetSizeMismatch,

    /// <summary>An asset decoded as garbage; the ladder fell down a rung.</summary>
    ItemAssetUndecodable,

    /// <summary>A source file's type is outside the canonical format set.</summary>
    UnsupportedMediaSkipped,

    /// <summary>An unknown display/sort/fit enum value was defaulted.</summary>
    UnknownEnumValueDefaulted,

    /// <summary>The manifest claims originals shipped but the <c>/original/</c> copies are gone.</summary>
    OriginalsMissing,

    /// <summary>Unknown top-level keys were preserved but ignored.</summary>
    UnknownFieldsIgnored,

    /// <summary>The branding logo asset is missing or unreadable.</summary>
    BrandingLogoMissing
}

/// <summary>The bundle's neutral desktop background color.</summary>
public enum BundleBackground
{
    /// <summary>Standard black.</summary>
    Black,

    /// <summary>Rando's dark-gray slideshow background.</summary>
    DarkGray
}

/// <summary>The export's sequencing mode.</summary>
public enum BundleSort
{
    /// <summary>Player shuffles at open.</summary>
    Random,

    /// <summary>Manifest order.</summary>
    Sequential,

    /// <summary>Ascending original creation time.</summary>
    Created,

    /// <summary>Ascending original modified time.</summary>
    Modified
}
