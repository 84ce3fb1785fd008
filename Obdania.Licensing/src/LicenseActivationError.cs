/*
 * Defines two exception types, each pairing a message with a kind enum and built only through
 * static factories. The activation exception covers key format, fingerprint, verification,
 * activation and edition problems with user-facing text. The client exception describes HTTP
 * outcomes and can carry the server's error envelope or an HTTP status code.
 */
namespace Obdania.Licensing;

/// <summary>The failures an activation can surface.</summary>
public sealed class LicenseActivationException : Exception
{
    /// <summary>
    /// Lets callers branch on the failure without parsing the message text.
    /// </summary>
    public LicenseActivationErrorKind Kind { get; }

    /// <summary>
    /// Private, so instances come only from the factory methods below, each with its own kind and
    /// message.
    /// </summary>
    private LicenseActivationException(LicenseActivationErrorKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public static LicenseActivationException InvalidKeyFormat() =>
        new(LicenseActivationErrorKind.InvalidKeyFormat,
            "That doesn't look like a Obdania key. Keys look like QL-XXXX-XXXX-XXXX-XXXX.");

    public static LicenseActivationException FingerprintUnavailable() =>
        new(LicenseActivationErrorKind.FingerprintUnavailable,
            "Couldn't read this machine's hardware identifier.");

    public static LicenseActivationException DocumentVerificationFailed() =>
        new(LicenseActivationErrorKind.DocumentVerificationFailed,
            "The server's response couldn't be verified. Please try again or contact support.");

    public static LicenseActivationException NotActivated() =>
        new(LicenseActivationErrorKind.NotActivated, "This computer has no active license.");

    /// <summary>
    /// Example: keySku "pro" and expectedSku "home" give "This key is for Obdania Pro, but this
    /// installation needs a Obdania Home license."
    /// </summary>
    public static LicenseActivationException WrongSku(string keySku, string expectedSku) =>
        new(LicenseActivationErrorKind.WrongSku,
            $"This key is for Obdania {Capitalize(keySku)}, but this installation needs a Obdania {Capitalize(expectedSku)} license.");

    private static string Capitalize(string value)
    {
        // An empty string is returned as is, because value[0] would throw on it.
        if (value.Length == 0)
        {
            return value;
        }
        // Only the first character is upper-cased and the rest is kept, so "pRO" becomes "PRO".
        return char.ToUpperInvariant(value[0]) + value[1..];
    }
}

/// <summary>HTTP-level failures from the licensing client.</summary>
public sealed class LicensingClientException : Exception
{
    public LicensingClientErrorKind Kind { get; }

    /// <summary>
    /// Null for Network and InvalidResponse failures, which have no decoded server body.
    /// </summary>
    public LicensingErrorEnvelope? Envelope { get; }

    /// <summary>
    /// Set only by InvalidResponse; Api passes no status code, so it stays null even when the
    /// server replied.
    /// </summary>
    public int? StatusCode { get; }

    /// <summary>
    /// Null whenever Envelope is null.
    /// </summary>
    public LicensingErrorCode? ErrorCode => Envelope?.Error;

    public bool IsNetworkError => Kind == LicensingClientErrorKind.Network;

    private LicensingClientException(LicensingClientErrorKind kind, string message,
        LicensingErrorEnvelope? envelope = null, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        Envelope = envelope;
        StatusCode = statusCode;
    }

    public static LicensingClientException Api(LicensingErrorEnvelope envelope) =>
        new(LicensingClientErrorKind.Api, envelope.Message, envelope: envelope, inner: null);

    /// <summary>
    /// The inner exception's message is appended so the cause appears in the user-visible text.
    /// </summary>
    public static LicensingClientException Network(Exception inner) =>
        new(LicensingClientErrorKind.Network, "Couldn't reach the licensing server: " + inner.Message,
            envelope: null, statusCode: null, inner: inner);

    public static LicensingClientException InvalidResponse(int statusCode) =>
        new(LicensingClientErrorKind.InvalidResponse,
            $"Unexpected response from the licensing server (HTTP {statusCode}).",
            statusCode: statusCode);
}
