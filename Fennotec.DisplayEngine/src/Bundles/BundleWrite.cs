namespace Fennotec.DisplayEngine.Bundles;

/// <summary>Engine hook: reuse the host's managed derivative encoder rather than duplicating it.</summary>
public interface IBundleDerivativeEncoder
{
    /// <summary>Writes one derivative of <paramref name="sourcePath"/> and reports the extension it chose.</summary>
    BundleDerivativeResult WriteDerivative(string sourcePath, string destinationPathWithoutExtension, int targetLongEdge, out string extension);
}

/// <summary>Engine hook for video inspection.</summary>
public interface IBundleVideoSource
{
    /// <summary>Inspects the video at <paramref name="videoPath"/>.</summary>
    BundleVideoInspection Inspect(string videoPath);
}

/// <summary>How a video poster frame was obtained.</summary>
public enum BundlePosterOutcome
{
    /// <summary>Captured at the preferred timestamp.</summary>
    PrimaryTimestamp,

    /// <summary>Captured at a fallback timestamp.</summary>
    FallbackTimestamp,

    /// <summary>No poster could be captured.</summary>
    Unavailable
}

/// <summary>Severity of a planning diagnostic.</summary>
public enum ExportCapacitySeverity
{
    /// <summary>No action is required.</summary>
    Ok,

    /// <summary>Export remains possible, but one requested quality tier will be skipped.</summary>
    Warning,

    /// <summary>The requested destination or current export cannot safely proceed.</summary>
    Blocked
}

/// <summary>Why an export failed.</summary>
public enum BundleWriteErrorCode
{
    /// <summary>
    /// No fault is reported by the integer value of these codes. Renaming a code still changes any
    /// text form a consumer stores.
    /// </summary>
    NoSourceMedia,
    DestinationUnwritable,
    PlayerPayloadMissing,
    PlayerTooOldForBundle,
    WriteFailed,
    Cancelled
}

/// <summary>The phase an export is in.</summary>
public enum BundleWritePhase
{
    /// <summary>
    /// The phases are listed in export order; consumers that compare ordinals rely on this
    /// sequence.
    /// </summary>
    Scanning,
    Hashing,
    WritingDerivatives,
    CopyingOriginals,
    CopyingPlayer,
    WritingManifest,
    Finalizing
}

/// <summary>Non-fatal conditions reported while writing a bundle.</summary>
public enum BundleWriteReportCode
{
    SourceUndecodable,
    VideoPosterUnavailable,
    VideoPosterFallbackUsed,
    AnimatedAssetOmitted,
    DuplicateSourceMerged,
    HashCollisionExtended,
    BrandingLogoUnavailable
}
