namespace Obdania.Licensing;

/// <summary>Pure entitlement verdict: a payload's facts and a clock reading in, the one policy out.</summary>
public sealed record LicenseCheckResult(LicenseCheckOutcome Outcome, EntitlementState State);

/// <summary>
/// A verified entitlement's decision facts, unstamped — the pure policy reads only these.
/// <c>LastVerifiedUtc</c> is carried along but not read by the policy.
/// </summary>
public sealed record LicenseFacts(
    LicenseKind Kind,
    DateTime? ExpiresUtc = null,
    bool Revoked = false,
    DateTime? LastVerifiedUtc = null,
    bool ExpiredByServer = false)
{
    /// <summary>No entitlement.</summary>
    public static readonly LicenseFacts None = new(LicenseKind.None);
}

/// <summary>
/// What an entitlement means for acting now: the state, whether a NEW session may START, and
/// the facts the disclosure presents.
/// </summary>
public sealed record EntitlementDecision(
    EntitlementState State,
    bool CanStartNewSession,
    DateTime? ExpiresUtc,
    int? DaysRemaining);

/// <summary>The pure entitlement policy: facts plus a clock reading in, one decision out.</summary>
public static class LicensePolicy
{
    /// <summary>
    /// The decision. A revoked entitlement is refused first; no entitlement fails CLOSED: every
    /// state but Licensed, Trial and InGrace may NOT start a new session. A Licensed
    /// entitlement past its expiry keeps starting sessions for the offline grace; an overdue Trial
    /// (by the clock or as reported by the server) gets no grace.
    /// </summary>
    public static EntitlementDecision Evaluate(LicenseFacts facts, DateTime nowUtc, TimeSpan? offlineGrace = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var grace = offlineGrace ?? LicensingConfig.OfflineGrace;
        // Revocation wins over every kind and expiry, so a revoked licence never reaches the grace
        // check.
        if (facts.Revoked)
            return new EntitlementDecision(EntitlementState.Revoked, false, facts.ExpiresUtc, null);
        switch (facts.Kind)
        {
            case LicenseKind.None:
                return new EntitlementDecision(EntitlementState.Unlicensed, false, null, null);
            case LicenseKind.Trial:
                // A trial has no grace: once the server flags it or the clock passes expiry it
                // stops at once with zero days.
                return facts.ExpiredByServer || Expired(facts.ExpiresUtc, nowUtc)
                    ? new EntitlementDecision(EntitlementState.TrialExpired, false, facts.ExpiresUtc, 0)
                    : new EntitlementDecision(EntitlementState.Trial, true, facts.ExpiresUtc, DaysLeft(facts.ExpiresUtc, nowUtc));
            case LicenseKind.Perpetual:
            case LicenseKind.Subscription:
                if (!Expired(facts.ExpiresUtc, nowUtc))
                    return new EntitlementDecision(EntitlementState.Licensed, true, facts.ExpiresUtc, DaysLeft(facts.ExpiresUtc, nowUtc));
                // Reached only with a non-null expiry. With expiry at day 10 and a 7-day grace,
                // sessions may start until day 17, and the days shown count toward day 17, not day
                // 10.
                return nowUtc <= facts.ExpiresUtc + grace
                    ? new EntitlementDecision(EntitlementState.InGrace, true, facts.ExpiresUtc, DaysLeft(facts.ExpiresUtc + grace, nowUtc))
                    : new EntitlementDecision(EntitlementState.Expired, false, facts.ExpiresUtc, 0);
            // Unknown kinds fail closed, the same as having no entitlement.
            default:
                return new EntitlementDecision(EntitlementState.Unlicensed, false, null, null);
        }
    }

    /// <summary>
    /// Being exactly at the expiry instant is still valid; a null expiry never expires.
    /// </summary>
    private static bool Expired(DateTime? expiresUtc, DateTime nowUtc) =>
        expiresUtc is { } x && nowUtc > x;

    private static int? DaysLeft(DateTime? expiresUtc, DateTime nowUtc)
    {
        if (expiresUtc is not { } x) return null;
        var remaining = x - nowUtc;
        // Partial days round up, so 1.2 days left shows as 2 and any remaining time above zero
        // shows at least 1.
        return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
    }
}
