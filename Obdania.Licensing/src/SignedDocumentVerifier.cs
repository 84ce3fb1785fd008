/*
 * Checks license-key shape locally, derives a per-product machine fingerprint from the Windows
 * MachineGuid, and verifies Ed25519-signed document envelopes before their JSON is trusted. The
 * fingerprint provider reads the GUID through an injectable delegate, normalizes it, and hashes it
 * together with the product ID. VerifiedPayloadBytes picks the public key by the envelope's key
 * ID, decodes payload and signature, and checks the signature over the raw payload bytes.
 * Verify<T> then deserializes those same bytes and rejects documents missing required fields.
 * Every rejection is raised as a SignedDocumentException whose Kind says which check failed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Obdania.Licensing;

/// <summary>License-key shape, checked locally before any network round trip.</summary>
public static partial class LicenseKeyFormat
{
    /// <summary>
    /// A 2–5 letter uppercase prefix, then four dash-separated groups of four characters from an
    /// alphabet without I, O, 0 or 1; for example "ABC-2345-6789-ABCD-EFGH" matches.
    /// </summary>
    public const string Pattern = @"^[A-Z]{2,5}(-[A-HJ-NP-Z2-9]{4}){4}$";

    [GeneratedRegex(Pattern)]
    private static partial Regex KeyRegex();

    /// <summary>
    /// The regex is case-sensitive and anchored at both ends, so input such as "
    /// abc-2345-6789-abcd-efgh " passes IsValid only after this normalization.
    /// </summary>
    public static string Normalize(string input) => input.Trim().ToUpperInvariant();

    public static bool IsValid(string key) => KeyRegex().IsMatch(key);
}

/// <summary>Machine fingerprint: lower-hex SHA256("{productId}:{platformId}").</summary>
public static class MachineFingerprint
{
    public static string Compute(string productId, string platformId)
    {
        // The colon separates the two parts, so product "p" with platform "x" hashes the UTF-8
        // string "p:x" into 64 lowercase hex characters.
        var material = productId + ":" + platformId;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>Fingerprint provider based on the Windows <c>MachineGuid</c> registry value.</summary>
public sealed class WindowsMachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly Func<string?> _readMachineGuid;

    public WindowsMachineFingerprintProvider()
        : this(ReadMachineGuidFromRegistry)
    {
    }

    /// <summary>
    /// Passing a reader other than the registry one lets the fingerprint be computed without
    /// reading the real machine's registry.
    /// </summary>
    public WindowsMachineFingerprintProvider(Func<string?> readMachineGuid)
    {
        _readMachineGuid = readMachineGuid;
    }

    /// <summary>
    /// Returns null when no platform ID is available, so callers must handle a missing fingerprint.
    /// </summary>
    public string? Current(string productId)
    {
        var platformId = PlatformId();
        if (platformId != null)
        {
            return MachineFingerprint.Compute(productId, platformId);
        }
        return null;
    }

    public string? PlatformId()
    {
        var guid = _readMachineGuid();
        if (!string.IsNullOrWhiteSpace(guid))
        {
            // Trimming and lowercasing make the same GUID in different casing or padding produce
            // the same fingerprint.
            return guid.Trim().ToLowerInvariant();
        }
        return null;
    }

    private static string? ReadMachineGuidFromRegistry()
    {
        // Off Windows this returns null, so Current yields null instead of throwing.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // The 64-bit view is requested explicitly, so a 32-bit process reads the same MachineGuid
        // as a 64-bit one.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptographyKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
        // A missing subkey or a non-string value both give null.
        return cryptographyKey?.GetValue("MachineGuid") as string;
    }
}

/// <summary>
/// Verifies a <see cref="SignedDocument"/> against the build's pinned public-key set: recomputes
/// Ed25519 over the payload's exact bytes, routed by key ID.
/// </summary>
public sealed class SignedDocumentVerifier
{
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeys;

    public SignedDocumentVerifier(IReadOnlyDictionary<string, byte[]>? publicKeys = null) => _publicKeys = publicKeys ?? LicensingConfig.PublicKeys;

    /// <summary>The envelope's payload bytes, verified against the key they claim — the signature
    /// is checked over the whole payload and never over a reserialized re-render of it.</summary>
    public byte[] VerifiedPayloadBytes(SignedDocument document)
    {
        // The key lookup runs first, so an unknown key ID is reported before any decoding happens.
        if (!_publicKeys.TryGetValue(document.KeyId, out var publicKey))
            throw SignedDocumentException.UnknownKeyId(document.KeyId);

        var payload = Base64Url.Decode(document.Payload);
        var signature = Base64Url.Decode(document.Signature);
        // A null from either decode is reported as a malformed envelope rather than a bad
        // signature.
        if (payload is null || signature is null) throw SignedDocumentException.MalformedEnvelope();

        if (!VerifyEd25519(publicKey, payload, signature)) throw SignedDocumentException.InvalidSignature();
        // The returned bytes are exactly the bytes the signature covered.
        return payload;
    }

    /// <summary>Verify the envelope and decode its payload; required fields must be present.</summary>
    public T Verify<T>(SignedDocument document)
    {
        var payloadBytes = VerifiedPayloadBytes(document);
        try
        {
            var value = JsonSerializer.Deserialize<T>(payloadBytes, LicensingJson.Options);
            // A JSON literal null deserializes to null and is rejected here like an incomplete
            // document.
            if (value is null || !IsComplete(value))
                throw SignedDocumentException.MalformedDocument();
            return value;
        }
        catch (JsonException)
        {
            throw SignedDocumentException.MalformedDocument();
        }
    }

    /// <summary>
    /// License documents need five non-empty string fields and trial documents need two; any other
    /// type passes unchecked.
    /// </summary>
    private static bool IsComplete<T>(T value) => value switch
    {
        LicenseDocument license => !string.IsNullOrEmpty(license.LicenseId) && !string.IsNullOrEmpty(license.ProductId)
            && !string.IsNullOrEmpty(license.Sku) && !string.IsNullOrEmpty(license.CustomerId) && !string.IsNullOrEmpty(license.SupportTier),
        TrialDocument trial => !string.IsNullOrEmpty(trial.ProductId) && !string.IsNullOrEmpty(trial.Fingerprint),
        _ => true,
    };

    private static bool VerifyEd25519(byte[] rawPublicKey, byte[] message, byte[] signature)
    {
        Ed25519PublicKeyParameters key;
        // A key of the wrong length makes the constructor throw; that is turned into false, so the
        // caller reports InvalidSignature.
        try { key = new Ed25519PublicKeyParameters(rawPublicKey, 0); }
        catch (Exception) { return false; }

        var verifier = new Ed25519Signer();
        // Passing false to Init puts the signer in verify mode.
        verifier.Init(false, key);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}

/// <summary>Why a signed document was rejected.</summary>
public sealed class SignedDocumentException : Exception
{
    /// <summary>
    /// Lets callers branch on the reason for rejection without parsing the message text.
    /// </summary>
    public SignedDocumentErrorKind Kind { get; }

    /// <summary>Populated only for <see cref="SignedDocumentErrorKind.UnknownKeyId"/> — the offending signing-key id.</summary>
    public string? KeyId { get; }

    private SignedDocumentException(SignedDocumentErrorKind kind, string message, string? keyId = null)
        : base(message)
    {
        Kind = kind;
        KeyId = keyId;
    }

    public static SignedDocumentException UnknownKeyId(string keyId)
        => new(SignedDocumentErrorKind.UnknownKeyId, $"Unknown signing key id: {keyId}", keyId);

    public static SignedDocumentException MalformedEnvelope()
        => new(SignedDocumentErrorKind.MalformedEnvelope, "The signed-document envelope was malformed.");

    public static SignedDocumentException InvalidSignature()
        => new(SignedDocumentErrorKind.InvalidSignature, "The document signature did not verify.");

    public static SignedDocumentException MalformedDocument()
        => new(SignedDocumentErrorKind.MalformedDocument, "The signed payload was not a valid document.");
}
