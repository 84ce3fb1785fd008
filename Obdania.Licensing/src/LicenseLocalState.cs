using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// Device-local licence state: the trial start, the clock ratchet and the last
/// verdicts heard from the server. The licence and the trial themselves are
/// signed documents stored apart.
/// </summary>
public sealed class LicenseLocalState
{
    /// <summary>The oldest state-file version.</summary>
    public const int LegacyVersion = 1;

    /// <summary>The state-file version this build writes.</summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Reset to the current version on every save, so an older file is upgraded on its next write.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    /// <summary>When the trial started on this device (UTC).</summary>
    [JsonPropertyName("trialStartedUtc")]
    public DateTime? TrialStartedUtc { get; set; }

    /// <summary>
    /// The clock ratchet: the latest moment this device has seen, in any check. A
    /// wall clock moved backwards stands still here, so stretching the trial or the
    /// grace by changing the date buys nothing.
    /// </summary>
    [JsonPropertyName("lastSeenUtc")]
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>The last time the server gave an answer (any answer, including a refusal). Drives the check-in interval.</summary>
    [JsonPropertyName("lastVerifiedUtc")]
    public DateTime? LastVerifiedUtc { get; set; }

    /// <summary>The server has said this licence is revoked. Sticky until a fresh valid answer arrives for it.</summary>
    [JsonPropertyName("revoked")]
    public bool Revoked { get; set; }

    /// <summary>The server has said this device's trial is over.</summary>
    [JsonPropertyName("trialExpiredByServer")]
    public bool TrialExpiredByServer { get; set; }

    /// <summary>
    /// Set by a store whose file failed verification. The clock values and the
    /// cached verdicts are not evidence then: a rewound <c>lastSeenUtc</c> would
    /// otherwise resurrect a trial that has ended.
    ///
    /// Never serialised: it describes the file that was read, not the answer. A store
    /// refuses to write a state carrying this flag, and one that keeps state in memory
    /// hands out copies with the flag carried over (see <see cref="Copy"/>).
    /// </summary>
    [JsonIgnore]
    public bool Untrusted { get; set; }

    /// <summary>
    /// A copy in every field. Stores that keep a state in memory must hand copies
    /// out, so a caller's edits cannot reach past a refused write.
    /// </summary>
    public LicenseLocalState Copy() => new()
    {
        Version = Version,
        TrialStartedUtc = TrialStartedUtc,
        LastSeenUtc = LastSeenUtc,
        LastVerifiedUtc = LastVerifiedUtc,
        Revoked = Revoked,
        TrialExpiredByServer = TrialExpiredByServer,
        Untrusted = Untrusted,
    };
}
