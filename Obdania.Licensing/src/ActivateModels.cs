/*
 * Defines the JSON shapes of a license activation exchange: the request carries the product, key
 * and machine fingerprint, and the response returns a signed license with activation counts.
 */
using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// Request body for license activation.
/// </summary>
public sealed record ActivateRequest(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("machineName")] string? MachineName = null,
    [property: JsonPropertyName("appVersion")] string? AppVersion = null);

/// <summary>
/// Holds the used and maximum activation counts under the same JSON names the response uses.
/// </summary>
public sealed record ActivationCounts(
    [property: JsonPropertyName("activationsUsed")] int ActivationsUsed,
    [property: JsonPropertyName("activationsMax")] int ActivationsMax);

/// <summary>
/// Keeps the counts flat beside the license rather than nesting them, so the JSON looks like
/// {"license": ..., "activationsUsed": 2, "activationsMax": 3}.
/// </summary>
public sealed record ActivateResponse(
    [property: JsonPropertyName("license")] SignedDocument License,
    [property: JsonPropertyName("activationsUsed")] int ActivationsUsed,
    [property: JsonPropertyName("activationsMax")] int ActivationsMax);
