using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// Live license document.
/// </summary>
public sealed record LicenseDocument(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("sku")] string Sku,
    [property: JsonPropertyName("customer_id")] string CustomerId,
    [property: JsonPropertyName("issued_at")] DateTime IssuedAt,
    [property: JsonPropertyName("support_tier")] string SupportTier,
    [property: JsonPropertyName("customer_name")] string? CustomerName = null,
    [property: JsonPropertyName("machine_fingerprint")] string? MachineFingerprint = null,
    [property: JsonPropertyName("valid_until")] DateTime? ValidUntil = null,
    [property: JsonPropertyName("update_subscription_until")] DateTime? UpdateSubscriptionUntil = null,
    [property: JsonPropertyName("max_concurrent_users")] int? MaxConcurrentUsers = null,
    [property: JsonPropertyName("refund_window_until")] DateTime? RefundWindowUntil = null);

/// <summary>
/// Trial document.
/// </summary>
public sealed record TrialDocument(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("product_id")] string ProductId,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("trial_start")] DateTime TrialStart,
    [property: JsonPropertyName("trial_end")] DateTime TrialEnd);
