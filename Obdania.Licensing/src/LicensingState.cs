using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdania.Licensing;

public interface ILicenseGate
{
    EntitlementDecision Current { get; }

    bool CanStartNewSession { get; }

    event EventHandler? Changed;
}

public enum LicenseCheckOutcome
{
    NotChecked,
    Confirmed,
    Withdrawn,
    Failed,
}

public enum LicenseKind
{
    None,
    Trial,
    Perpetual,
    Subscription,
}

public enum EntitlementState
{
    Unlicensed,
    Trial,
    TrialExpired,
    Licensed,
    InGrace,
    Expired,
    Revoked,
}

public enum LicenseActivationErrorKind
{
    InvalidKeyFormat,
    FingerprintUnavailable,
    DocumentVerificationFailed,
    NotActivated,
    WrongSku,
}

[JsonConverter(typeof(LicensingErrorCodeConverter))]
public enum LicensingErrorCode
{
    KeyNotFound,
    MaxActivations,
    Revoked,
    Refunded,
    ProductMismatch,
    FingerprintNotFound,
    TrialExpired,
    RateLimited,
    InvalidRequest,
    Unknown,
}

/// <summary>
/// Signs and verifies the locally stored licensing state.
/// </summary>
public sealed class LocalStateProtector
{
    /// <summary>
    /// Unprotect demands an exact ordinal match, so changing this value makes every existing signed
    /// file untrusted.
    /// </summary>
    public const string KeyId = "local-state-hmac-v1";

    private const string Pepper = "STATE_PEPPER_PLACEHOLDER";

    private readonly byte[]? _key;

    public LocalStateProtector(string? fingerprint)
    {
        _key = fingerprint is null ? null : DeriveKey(fingerprint);
    }

    public bool CanProtect => _key is not null;

    public string Protect(LicenseLocalState state, JsonSerializerOptions options)
    {
        if (_key is null)
        {
            // No fingerprint to derive a key from. Writing still succeeds, only the tamper check is lost.
            var previousVersion = state.Version;
            // Stamped as version 1 so ReadPlain accepts it rather than flagging it untrusted; the
            // caller's version is put back afterwards.
            state.Version = 1;
            var plain = JsonSerializer.Serialize(state, options);
            state.Version = previousVersion;
            return plain;
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(state, options);
        // The MAC covers the exact serialized bytes, and Unprotect checks those stored bytes, so
        // verification never depends on serializing the state again.
        var envelope = new ProtectedState(Base64Url.Encode(payload), Base64Url.Encode(HMACSHA256.HashData(_key, payload)), KeyId);
        return JsonSerializer.Serialize(envelope, options);
    }

    public LicenseLocalState? Unprotect(string text, JsonSerializerOptions options)
    {
        ProtectedState? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ProtectedState>(text, options);
        }
        catch (JsonException)
        {
            return null;
        }

        // Bare JSON without an envelope parses here with null payload and signature, so it goes to
        // the plain reader.
        if (envelope?.Payload is null || envelope.Signature is null)
        {
            return ReadPlain(text, options);
        }

        var payload = Base64Url.Decode(envelope.Payload);
        var signature = Base64Url.Decode(envelope.Signature);
        var state = payload is null ? null : Deserialize(payload, options);

        // Envelope contents that will not decode yield a fresh default state flagged untrusted,
        // not null.
        if (state is null || signature is null || payload is null)
        {
            return Untrusted(new LicenseLocalState());
        }

        // Without a key a signed file cannot be verified, so it is handled the same as a failed
        // MAC.
        if (_key is null
            || !string.Equals(envelope.KeyId, KeyId, StringComparison.Ordinal)
            || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(_key, payload), signature))
        {
            // The age recorded here is what the trial countdown reads, so a state that fails its MAC
            // must not age anything. Untrusted rather than deleted: deleting it would hand back a full
            // trial, which is a worse answer than holding the position we already showed the user.
            return Untrusted(state);
        }

        return state;
    }

    /// <summary>
    /// Pre-hardening files are bare JSON with no envelope and therefore no MAC. Accept them so an
    /// upgrade does not reset anyone's trial. Versions newer than the code are held as untrusted.
    /// </summary>
    private static LicenseLocalState? ReadPlain(string text, JsonSerializerOptions options)
    {
        LicenseLocalState? state;
        try
        {
            state = JsonSerializer.Deserialize<LicenseLocalState>(text, options);
        }
        catch (JsonException)
        {
            return null;
        }

        if (state is null)
        {
            return null;
        }

        if (state.Version > 1)
        {
            return Untrusted(state);
        }

        LicensingLog.Write("Licensing state: upgrading a pre-0.1.6.0 state file to the protected form.");
        return state;
    }

    private static LicenseLocalState? Deserialize(byte[] payload, JsonSerializerOptions options)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseLocalState>(payload, options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static LicenseLocalState Untrusted(LicenseLocalState state)
    {
        // Marks the given instance in place and returns that same instance.
        state.Untrusted = true;
        return state;
    }

    /// <summary>
    /// The key depends on the fingerprint, so a state file from a machine with another fingerprint
    /// fails the MAC.
    /// </summary>
    private static byte[] DeriveKey(string fingerprint)
        => SHA256.HashData(Encoding.UTF8.GetBytes(Pepper + ":" + fingerprint));

    private sealed record ProtectedState(
        [property: JsonPropertyName("payload")] string Payload,
        [property: JsonPropertyName("signature")] string Signature,
        [property: JsonPropertyName("keyId")] string KeyId);
}
