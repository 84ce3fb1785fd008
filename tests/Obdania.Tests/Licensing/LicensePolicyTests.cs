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
}
