namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Pure decision logic for when to ask for an app-store review — behavioural constants
/// and one predicate, with no WPF / dispatcher / timer state.
/// </summary>
/// <remarks>
/// The policy this encodes: at least three completed viewing sessions, only on a delight
/// moment, at most three prompts for life, and at least ninety days between prompts.
/// </remarks>
public static class ReviewPromptDecision
{
    /// <summary>Seconds you must have been looking before a delight moment counts.</summary>
    public const double MinimumSessionSeconds = 60;

    /// <summary>Completed viewing sessions required before the first ask.</summary>
    public const int MinimumCompletedSessions = 3;

    /// <summary>Lifetime cap on shown prompts.</summary>
    public const int MaxLifetimePrompts = 3;

    /// <summary>Minimum spacing between two prompts, in days.</summary>
    public const double MinimumDaysBetweenPrompts = 90;

    /// <summary>
    /// The go/no-go for the review prompt.
    /// </summary>
    public static bool ShouldRequestReview(int completedSessions, bool isDelightMoment,
        int promptsShownLifetime, DateTime? lastPromptDate, DateTime now)
    {
        if (!isDelightMoment) return false;                                 // "Let it find you"
        // Fewer than three completed sessions never asks, even on a delight moment.
        if (completedSessions < MinimumCompletedSessions) return false;
        // At three or more prompts shown, this returns false for good, whatever the other inputs
        // are.
        if (promptsShownLifetime >= MaxLifetimePrompts) return false;        // lifetime cap
        // Prompts are at least ninety days apart: with the last prompt on day 0, day 89.9 returns
        // false and day 90 passes. Having no last prompt date skips this check.
        if (lastPromptDate is { } last && (now - last).TotalDays < MinimumDaysBetweenPrompts)
            return false;
        return true;
    }
}
