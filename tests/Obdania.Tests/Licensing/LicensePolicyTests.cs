/*
 * Tests LicensePolicy.Evaluate, which turns LicenseFacts (kind, optional end, revoked and
 * server-expired flags) plus the current time and an optional grace period into an
 * EntitlementDecision. The decision holds the state, whether a new session may start, the end date
 * and the days remaining. A fixed UTC instant anchors every case.
 */
using Obdania.Licensing;

namespace Obdania.Tests.Licensing;

public class LicensePolicyTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void GateStartsASlideshowOnARunningTrialButNotWithoutEntitlement()
    {
        var trial = LicensePolicy.Evaluate(new LicenseFacts(LicenseKind.Trial, Now.AddDays(3)), Now);
        var none = LicensePolicy.Evaluate(LicenseFacts.None, Now);

        Assert.Equal(EntitlementState.Trial, trial.State);
        Assert.True(trial.CanStartNewSession);
        Assert.Equal(EntitlementState.Unlicensed, none.State);
        Assert.False(none.CanStartNewSession);
    }

    [Theory]
    [InlineData(LicenseKind.Trial)]
    [InlineData(LicenseKind.Perpetual)]
    [InlineData(LicenseKind.Subscription)]
    public void RevocationRefusesEveryKindOfEntitlement(LicenseKind kind)
    {
        // Revocation wins over every kind, even with an end date three days ahead.
        var decision = LicensePolicy.Evaluate(new LicenseFacts(kind, Now.AddDays(3), Revoked: true), Now);

        Assert.Equal(EntitlementState.Revoked, decision.State);
        Assert.False(decision.CanStartNewSession);
    }

    [Fact]
    public void TrialRunsToItsLastInstantUnlessTheServerEndedIt()
    {
        var end = Now.AddDays(7);

        // Evaluated at the end instant itself, the trial still runs, so the end is inclusive.
        Assert.Equal(EntitlementState.Trial, LicensePolicy.Evaluate(new LicenseFacts(LicenseKind.Trial, end), end).State);
        // ExpiredByServer ends the trial a week early. The decision keeps the end date and reports
        // 0 days.
        Assert.Equal(
            new EntitlementDecision(EntitlementState.TrialExpired, false, end, 0),
            LicensePolicy.Evaluate(new LicenseFacts(LicenseKind.Trial, end, ExpiredByServer: true), Now));
    }

    [Fact]
    public void SubscriptionStartsSlideshowsThroughTheGraceAfterItsEndThenStops()
    {
        var facts = new LicenseFacts(LicenseKind.Subscription, Now);
        var grace = TimeSpan.FromDays(7);

        // At the end instant the subscription is still Licensed.
        Assert.Equal(EntitlementState.Licensed, LicensePolicy.Evaluate(facts, Now, grace).State);
        // One day into a 7-day grace, new sessions may still start, with 7 - 1 = 6 days left.
        Assert.Equal(
            new EntitlementDecision(EntitlementState.InGrace, true, Now, 6),
            LicensePolicy.Evaluate(facts, Now.AddDays(1), grace));
        // One tick past end plus grace, the subscription is Expired and no session may start.
        Assert.Equal(
            new EntitlementDecision(EntitlementState.Expired, false, Now, 0),
            LicensePolicy.Evaluate(facts, Now + grace + TimeSpan.FromTicks(1), grace));
    }

    [Fact]
    public void LicenceWithoutAnEndDateStaysLicensed()
    {
        // With no end date the licence holds even 20 years on, and the end and day count are null.
        var decision = LicensePolicy.Evaluate(new LicenseFacts(LicenseKind.Perpetual), Now.AddYears(20));

        Assert.Equal(new EntitlementDecision(EntitlementState.Licensed, true, null, null), decision);
    }

    [Fact]
    public void UnknownKindFailsClosed()
    {
        // 99 is no defined LicenseKind, so the decision is Unlicensed and refuses new sessions.
        var decision = LicensePolicy.Evaluate(new LicenseFacts((LicenseKind)99, Now.AddDays(3)), Now);

        Assert.Equal(EntitlementState.Unlicensed, decision.State);
        Assert.False(decision.CanStartNewSession);
    }

    [Fact]
    public void PartOfADayLeftCountsAsAWholeDay()
    {
        // 1.2 days left rounds up to 2.
        var decision = LicensePolicy.Evaluate(new LicenseFacts(LicenseKind.Trial, Now.AddDays(1.2)), Now);

        Assert.Equal(2, decision.DaysRemaining);
    }
}
