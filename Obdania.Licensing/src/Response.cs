/*
 * Maps server error codes between snake_case wire strings and enum values through one lookup
 * table, and declares the error-envelope and signed-document records. Both directions scan the
 * table linearly. A code missing from the table writes as "unknown", and an unrecognised, null or
 * non-string value reads as Unknown, so decoding never throws on an unexpected code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>Error codes mirrored from the server. Unrecognised values decode as <see cref="Unknown"/>.</summary>
public sealed class LicensingErrorCodeConverter : JsonConverter<LicensingErrorCode>
{
    /// <summary>
    /// Each enum member that should round-trip needs a row here; a member without one writes as
    /// "unknown".
    /// </summary>
    private static readonly (LicensingErrorCode Code, string Wire)[] Map =
    {
        (LicensingErrorCode.KeyNotFound, "key_not_found"),
        (LicensingErrorCode.MaxActivations, "max_activations"),
        (LicensingErrorCode.Revoked, "revoked"),
        (LicensingErrorCode.Refunded, "refunded"),
        (LicensingErrorCode.ProductMismatch, "product_mismatch"),
        (LicensingErrorCode.FingerprintNotFound, "fingerprint_not_found"),
        (LicensingErrorCode.TrialExpired, "trial_expired"),
        (LicensingErrorCode.RateLimited, "rate_limited"),
        (LicensingErrorCode.InvalidRequest, "invalid_request"),
    };

    public static string Wire(LicensingErrorCode code)
    {
        foreach (var (c, wire) in Map)
        {
            if (c == code) return wire;
        }
        return "unknown";
    }

    public static LicensingErrorCode Parse(string? wire)
    {
        foreach (var (code, w) in Map)
        {
            // The comparison is ordinal and case-sensitive, so "Revoked" or null parses as
            // Unknown.
            if (string.Equals(w, wire, StringComparison.Ordinal))
            {
                return code;
            }
        }
        return LicensingErrorCode.Unknown;
    }

    public override LicensingErrorCode Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A non-string token, such as the number 3, is treated as null and yields Unknown instead
        // of a JsonException.
        return Parse(reader.TokenType == JsonTokenType.String ? reader.GetString() : null);
    }

    public override void Write(Utf8JsonWriter writer, LicensingErrorCode value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Wire(value));
    }
}

/// <summary>The server's JSON error body.</summary>
public sealed record LicensingErrorEnvelope(
    [property: JsonPropertyName("error")] LicensingErrorCode Error,
    [property: JsonPropertyName("message")] string Message);

/// <summary>A detached-JWS signed document.</summary>
public sealed record SignedDocument(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("keyId")] string KeyId);
