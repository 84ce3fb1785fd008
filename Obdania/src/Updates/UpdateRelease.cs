using System.Text.Json.Serialization;

namespace Obdania.Updates;

/// <summary>
/// One release as the update feed describes it: <c>{ "version", "downloadUrl",
/// "sha256", "size", "releaseNotes" }</c>.
/// </summary>
public sealed record UpdateRelease
{
    public required string Version { get; init; }

    public required Uri DownloadUrl { get; init; }

    /// <summary>The installer's SHA-256 in hex; without it the release can only be downloaded.</summary>
    public string? Sha256 { get; init; }

    /// <summary>The installer's size in bytes, the progress total when the download names none.</summary>
    public long Size { get; init; }

    public string? ReleaseNotes { get; init; }

    [JsonIgnore]
    public bool CanBeVerified => Sha256 is { Length: 64 } && Sha256.All(Uri.IsHexDigit);
}

public enum UpdateInstallOutcome
{
    Started,
    NotVerified,
    DownloadFailed,
    HandoffFailed,
}

public interface IUpdateInstaller
{
    Task<UpdateInstallResult> InstallAsync(
        UpdateRelease release,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    CouldNotReach,
}

/// <summary>What a check found; <see cref="Message"/> is the line Settings shows.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string Message);

/// <summary>Says whether a newer release is out; it never installs anything itself.</summary>
public interface IUpdateNotifier
{
    string InstalledVersion { get; }

    /// <summary>The newer release on offer, or null.</summary>
    UpdateRelease? Available { get; }

    event EventHandler? Changed;

    /// <summary>Hides the offered release until a check is forced.</summary>
    void Dismiss();

    Task<UpdateCheckResult> CheckNowAsync(bool force = false, CancellationToken cancellationToken = default);
}
