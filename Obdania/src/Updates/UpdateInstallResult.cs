/*
 * Pairs an install outcome with a message for the user.
 */
namespace Obdania.Updates;

public sealed record UpdateInstallResult(UpdateInstallOutcome Outcome, string Message)
{
    public bool IsStarted => Outcome == UpdateInstallOutcome.Started;
}
