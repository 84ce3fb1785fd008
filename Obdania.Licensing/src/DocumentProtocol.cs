using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>POST /v1/validate request body.</summary>
public sealed record ValidateRequest(
    [property: JsonPropertyName("productId")]
    string ProductId,
    [property: JsonPropertyName("licenseId")]
    string LicenseId,
    [property: JsonPropertyName("fingerprint")]
    string Fingerprint,
    [property: JsonPropertyName("appVersion")]
    string? AppVersion = null);

/// <summary>POST /v1/validate response body.</summary>
public sealed record ValidateResponse(
    [property: JsonPropertyName("status")]
    string Status);

/// <summary>POST /v1/deactivate request body.</summary>
public sealed record DeactivateRequest(
    [property: JsonPropertyName("productId")]
    string ProductId,
    [property: JsonPropertyName("licenseKey")]
    string LicenseKey,
    [property: JsonPropertyName("fingerprint")]
    string Fingerprint);

/// <summary>POST /v1/trial/register request body.</summary>
public sealed record TrialRegisterRequest(
    [property: JsonPropertyName("productId")]
    string ProductId,
    [property: JsonPropertyName("sku")]
    string Sku,
    [property: JsonPropertyName("fingerprint")]
    string Fingerprint,
    [property: JsonPropertyName("appVersion")]
    string? AppVersion = null,
    [property: JsonPropertyName("clientTrialStart")]
    DateTime? ClientTrialStart = null);

/// <summary>POST /v1/trial/register response body carrying the signed trial document.</summary>
public sealed record TrialRegisterResponse(
    [property: JsonPropertyName("trial")]
    SignedDocument Trial);

/// <summary>GET /v1/trial/status response body.</summary>
public sealed record TrialStatusResponse(
    [property: JsonPropertyName("registered")]
    bool Registered,
    [property: JsonPropertyName("trialStart")]
    DateTime? TrialStart = null,
    [property: JsonPropertyName("trialEnd")]
    DateTime? TrialEnd = null,
    [property: JsonPropertyName("expired")]
    bool Expired = false);

/// <summary>POST /v1/license/resend request body.</summary>
public sealed record KeyResendRequest(
    [property: JsonPropertyName("productId")]
    string ProductId,
    [property: JsonPropertyName("email")]
    string Email);
