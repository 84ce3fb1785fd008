using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Obdania.Licensing;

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
        // The key ID picks which pinned key checks the signature; an ID outside the set is refused
        // rather than tried against every key.
        if (!_publicKeys.TryGetValue(document.KeyId, out var publicKey))
            throw SignedDocumentException.UnknownKeyId(document.KeyId);

        // Both fields are Base64Url; a null result from either decode means the envelope cannot be
        // checked, so it is rejected before any key work.
        var payload = Base64Url.Decode(document.Payload);
        var signature = Base64Url.Decode(document.Signature);
        if (payload is null || signature is null) throw SignedDocumentException.MalformedEnvelope();

        // The bytes returned are exactly the ones the signature covered, so callers must parse
        // these and not re-encode the payload before trusting it.
        if (!VerifyEd25519(publicKey, payload, signature)) throw SignedDocumentException.InvalidSignature();
        return payload;
    }

    /// <summary>Verify the envelope and decode its payload; required fields must be present.</summary>
    public T Verify<T>(SignedDocument document)
    {
        var payloadBytes = VerifiedPayloadBytes(document);
        try
        {
            // Deserialization can succeed with missing fields, so presence of the required strings
            // is checked separately after decoding.
            var value = JsonSerializer.Deserialize<T>(payloadBytes, LicensingJson.Options);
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
    /// Empty strings count as missing; types without a rule here pass on a successful decode alone.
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
        // A key of the wrong length makes construction throw; that is reported as a failed
        // signature, not an exception.
        try { key = new Ed25519PublicKeyParameters(rawPublicKey, 0); }
        catch (Exception) { return false; }

        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}
