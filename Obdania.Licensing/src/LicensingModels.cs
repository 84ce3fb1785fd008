/*
 * Declares an asynchronous API seam covering activation, deactivation, validation, trial
 * registration, trial status and key resend, where every call takes an optional cancellation
 * token. It also declares a per-product fingerprint provider whose result may be null, the client
 * error kinds, and three validate status string constants.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obdania.Licensing;

/// <summary>Swappable seam used by higher-level orchestrators so they can be tested without real HTTP.</summary>
public interface ILicensingApi
{
    Task<ActivateResponse> ActivateAsync(ActivateRequest request, CancellationToken cancellationToken = default);

    Task<ActivationCounts> DeactivateAsync(DeactivateRequest request, CancellationToken cancellationToken = default);

    Task<ValidateResponse> ValidateAsync(ValidateRequest request, CancellationToken cancellationToken = default);

    Task<TrialRegisterResponse> RegisterTrialAsync(TrialRegisterRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other calls, trial status takes the product id and fingerprint directly rather
    /// than a request object.
    /// </summary>
    Task<TrialStatusResponse> TrialStatusAsync(string productId, string fingerprint, CancellationToken cancellationToken = default);

    Task ResendKeyAsync(KeyResendRequest request, CancellationToken cancellationToken = default);
}

public interface IMachineFingerprintProvider
{
    string? Current(string productId);
}

public enum LicensingClientErrorKind
{
    Api,
    Network,
    InvalidResponse,
}

public static class ValidateStatus
{
    public const string Valid = "valid";
    public const string Revoked = "revoked";
    public const string SubscriptionLapsed = "subscription_lapsed";
}
