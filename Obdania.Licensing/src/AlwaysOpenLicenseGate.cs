namespace Obdania.Licensing;

/// <summary>Always licensed: every new session may start and the decision never changes.</summary>
public sealed class AlwaysOpenLicenseGate : ILicenseGate
{
    public bool CanStartNewSession => true;

    /// <summary>
    /// Licensed with no expiry and no day count, matching the policy's shape for an unlimited
    /// licence.
    /// </summary>
    public EntitlementDecision Current { get; } = new(EntitlementState.Licensed, true, null, null);

    /// <summary>
    /// Subscribers are dropped because the decision never changes, so there is nothing to raise.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
