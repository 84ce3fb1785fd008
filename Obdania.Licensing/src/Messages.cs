/*
 * Declares immutable records for the licensing request and response bodies, each property pinned
 * to an explicit camelCase JSON name so the wire format does not depend on the serializer's naming
 * policy.
 */
using System.Text.Json.Serialization;

namespace Obdania.Licensing.IdTokenProtocol;

/// <summary>
/// When serialized with LicensingJson.Options, a null MachineLabel is left out of the JSON rather
/// than sent as null.
/// </summary>
public sealed record ActivateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("osVersion")] string OsVersion,
    [property: JsonPropertyName("machineLabel")] string? MachineLabel);

public sealed record ActivateResponse(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("licenseKey")] string LicenseKey);

public sealed record DeactivateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string Fingerprint);

/// <summary>
/// Fingerprint may be null, and with the shared options it is then omitted from the request.
/// </summary>
public sealed record ValidateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string? Fingerprint);

public sealed record FingerprintMatch(
    [property: JsonPropertyName("activated")] bool Activated,
    [property: JsonPropertyName("fingerprint")] string? Fingerprint);

/// <summary>
/// FingerprintMatch reports whether a fingerprint is activated and, optionally, which fingerprint.
/// </summary>
public sealed record ValidateResponse(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("fingerprintMatch")] FingerprintMatch FingerprintMatch);

/// <summary>
/// Email and PrefilledPairingId are optional and are omitted when null under the shared options.
/// </summary>
public sealed record TrialRegisterRequest(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("prefilledPairingId")] string? PrefilledPairingId);

/// <summary>
/// With the shared options, TrialEnd is parsed by the tolerant converter and normalized to UTC; an
/// unparseable date fails decoding.
/// </summary>
public sealed record TrialRegisterResponse(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("trialEnd")] DateTime TrialEnd,
    [property: JsonPropertyName("alreadyRegistered")] bool AlreadyRegistered);

public sealed record TrialStatusResponse(
    [property: JsonPropertyName("idToken")] string IdToken);

public sealed record KeyResendRequest(
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// Returned by DeactivateAsync.
/// </summary>
public sealed record ActivationCounts(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("max")] int Max);
