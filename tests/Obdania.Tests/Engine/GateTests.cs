/*
 * Tests static decision helpers for free users and the review prompt. It covers the free-time cap,
 * what makes a session premium, the multi-monitor window count, when to ask for a review, and how
 * image filters cycle. Each helper is a pure function of its inputs, so no state or setup is
 * needed.
 */
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Obdania.Tests.Engine;

public class GateTests
{
    /// <summary>
    /// With a 300 s cap, 200 earlier plus 100 current reaches 300 and trips, while 200 plus 99
    /// gives 299 and does not. A pro user never trips, even at 2000.
    /// </summary>
    [Theory]
    [InlineData(true, 1000, 1000, false)]
    [InlineData(false, 200, 100, true)]
    [InlineData(false, 200, 99, false)]
    public void TheFreeCapTripsOnceEarlierAndCurrentSecondsReachItButNeverForPro(bool pro, double accrued, double current, bool trips)
    {
        Assert.Equal(trips, FreeUserSlideshowGate.ShouldTrip(pro, accrued, current, thresholdSeconds: 300));
    }

    /// <summary>
    /// Any one of collage, more than one window, or a style other than CrossFade makes the session
    /// premium. Only a single-window CrossFade standard session does not.
    /// </summary>
    [Theory]
    [InlineData(true, false, TransitionStyle.CrossFade, true)]
    [InlineData(false, true, TransitionStyle.CrossFade, true)]
    [InlineData(false, false, TransitionStyle.Slide, true)]
    [InlineData(false, false, TransitionStyle.CrossFade, false)]
    public void CollageMultiMonitorOrAProTransitionMakeAPremiumSession(bool collage, bool multiMonitor, TransitionStyle style, bool premium)
    {
        Assert.Equal(premium, FreeUserSlideshowGate.IsPremiumModeSession(collage, multiMonitor, style));
    }

    [Fact]
    public void TwoOrMoreWindowsAreMultiMonitor()
    {
        Assert.False(FreeUserSlideshowGate.IsMultiMonitor(1));
        Assert.True(FreeUserSlideshowGate.IsMultiMonitor(2));
    }

    /// <summary>
    /// Rows in order: no delight, too few sessions (2), already shown 3 times, last ask 89.9 days
    /// ago, exactly 90 days ago, and a first ask after 3 sessions.
    /// </summary>
    [Theory]
    [InlineData(false, 5, 0, null, false)]
    [InlineData(true, 2, 0, null, false)]
    [InlineData(true, 5, 3, null, false)]
    [InlineData(true, 5, 1, 89.9, false)]
    [InlineData(true, 5, 1, 90.0, true)]
    [InlineData(true, 3, 0, null, true)]
    public void TheReviewPromptAsksOnlyOnADelightAfterEnoughSessionsWithinTheCapAndSpacing(
        bool delight, int sessions, int shown, double? daysSinceLast, bool asks)
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        // A null day count means the prompt was never shown before.
        DateTime? last = daysSinceLast is { } days ? now.AddDays(-days) : null;

        Assert.Equal(asks, ReviewPromptDecision.ShouldRequestReview(sessions, delight, shown, last, now));
    }

    [Fact]
    public void ImageFiltersCycleBackToNoneWhichHasNoMatrix()
    {
        var filter = ImageFilter.None;
        // Calling Next once per enum member lands back on None, so the cycle wraps.
        foreach (var _ in Enum.GetValues<ImageFilter>()) filter = ImageFilterDefinition.Next(filter);

        Assert.Equal(ImageFilter.None, filter);
        Assert.Equal(ImageFilter.BlackAndWhite, ImageFilterDefinition.Next(ImageFilter.None));
        Assert.Null(ImageFilterDefinition.Matrix(ImageFilter.None));
    }
}
