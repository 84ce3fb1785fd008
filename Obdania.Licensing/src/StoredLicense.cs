using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// A stored document plus the licence key (which is needed to deactivate and can
/// also be used to restore).
/// </summary>
public sealed class StoredLicense
{
    /// <summary>
    /// The signed document is kept as received and re-verified on every read.
    /// </summary>
    [JsonPropertyName("document")]
    public SignedDocument? Document { get; set; }

    /// <summary>
    /// Empty, not null, when absent; readers treat empty as no key.
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;
}
