/*
 * Pins down the player's pure rules through static helpers and one small stateful object: how long
 * a photo or video stays up, when the control strip shows, which keys pick a style, how styles map
 * to saved ids and to a bundle's mode and layout, how a step wraps, and which collage plan a style
 * gets. Theory rows are worked cases of clamps and mappings. ControlsVisibility is driven with
 * explicit times rather than the clock.
 */
using Fennotec.DisplayEngine.Models;
using Obdania.Player.Services;

namespace Obdania.Tests.Player;

/// <summary>The timing, strip, key and style rules the player's WPF parts rest on.</summary>
public class PlayerRulesTests
{
    /// <summary>
    /// PhotoHold clamps the interval to between 1 and 300 seconds: 0.2 rises to 1, 7 passes through
    /// unchanged, and 900 falls to 300.
    /// </summary>
    [Theory]
    [InlineData(0.2, 1)]
    [InlineData(7, 7)]
    [InlineData(900, 300)]
    public void APhotoHoldsForTheIntervalBetweenOneSecondAndFiveMinutes(double interval, double seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), AdvanceTiming.PhotoHold(interval));

    /// <summary>
    /// A known length gets two seconds added (10 → 12) but is still capped at 300 (299 + 2 = 301 →
    /// 300). A null or zero length falls back to the photo hold passed as the second argument, here
    /// 8.
    /// </summary>
    [Theory]
    [InlineData(10.0, 12)]
    [InlineData(299.0, 300)]
    [InlineData(null, 8)]
    [InlineData(0.0, 8)]
    public void AVideoHoldsForItsLengthPlusTwoSecondsOrThePhotoHoldWhenItsLengthIsUnknown(double? duration, double seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), AdvanceTiming.VideoWatchdogHold(duration, 8));

    [Fact]
    public void TheStripShowsForThreeSecondsAfterMovementAndStaysWhileThePointerIsOnIt()
    {
        var start = new DateTime(2025, 1, 1);
        // The pointer resting on the strip, with no movement recorded yet, does not show it.
        var strip = new ControlsVisibility { PointerOnStrip = true };
        Assert.False(strip.IsVisible(start));

        strip.PointerOnStrip = false;
        strip.PointerMoved(start);
        Assert.True(strip.IsVisible(start.AddSeconds(2.9)));
        // The window ends exclusively: 2.9 s after movement is visible, exactly 3 s is not.
        Assert.False(strip.IsVisible(start.AddSeconds(3)));

        strip.PointerOnStrip = true;
        // With the pointer on the strip, it stays visible long after the window, here a minute
        // later.
        Assert.True(strip.IsVisible(start.AddMinutes(1)));
    }

    [Fact]
    public void ADismissedStripStaysHiddenUntilThePointerMovesAgain()
    {
        var start = new DateTime(2025, 1, 1);
        var strip = new ControlsVisibility { PointerOnStrip = true };
        strip.PointerMoved(start);

        // Dismiss hides the strip at once and also clears PointerOnStrip, so a resting pointer
        // can't hold it up. Only a later PointerMoved brings it back.
        strip.Dismiss();
        Assert.False(strip.IsVisible(start));
        Assert.False(strip.PointerOnStrip);

        strip.PointerMoved(start.AddSeconds(1));
        Assert.True(strip.IsVisible(start.AddSeconds(1)));
    }

    /// <summary>
    /// Next stands for a command that is not a style key and maps to null.
    /// </summary>
    [Theory]
    [InlineData(PlayerKeyCommand.StylePhotoWall, PlayerStyle.PhotoWall)]
    [InlineData(PlayerKeyCommand.StyleMemoryTable, PlayerStyle.MemoryTable)]
    [InlineData(PlayerKeyCommand.StyleClassic, PlayerStyle.Classic)]
    [InlineData(PlayerKeyCommand.Next, null)]
    public void TheStyleKeysPickTheirStyleAndNoOtherKeyDoes(PlayerKeyCommand command, PlayerStyle? style) =>
        Assert.Equal(style, PlayerKeyMap.StyleFor(command));

    [Fact]
    public void AStyleIsSavedUnderAnIdThatReadsBackIgnoringCase()
    {
        // Each style's Id, upper-cased, must resolve back to the same style. An unknown id gives
        // null.
        Assert.All(PlayerStyles.All, style => Assert.Equal(style, PlayerStyles.FromId(style.Id().ToUpperInvariant())));
        Assert.Null(PlayerStyles.FromId("sepia"));
    }

    /// <summary>
    /// Standard mode gives Classic here. Collage mode picks MemoryTable for Scatter and PhotoWall
    /// for the Collage layout.
    /// </summary>
    [Theory]
    [InlineData(SlideshowDisplayMode.Standard, CollageLayout.Scatter, PlayerStyle.Classic)]
    [InlineData(SlideshowDisplayMode.Collage, CollageLayout.Scatter, PlayerStyle.MemoryTable)]
    [InlineData(SlideshowDisplayMode.Collage, CollageLayout.Collage, PlayerStyle.PhotoWall)]
    public void TheBundlesModeAndLayoutChooseItsStyle(SlideshowDisplayMode mode, CollageLayout layout, PlayerStyle style) =>
        Assert.Equal(style, PlayerStyles.From(mode, layout));

    /// <summary>
    /// Stepped wraps around the count: 4 + 1 of 5 gives 0, and 0 − 1 of 5 gives 4. A count of zero
    /// gives 0 rather than failing.
    /// </summary>
    [Theory]
    [InlineData(4, 1, 5, 0)]
    [InlineData(0, -1, 5, 4)]
    [InlineData(0, 1, 0, 0)]
    public void AStepWrapsAroundThePlayOrder(int position, int offset, int count, int expected) =>
        Assert.Equal(expected, PlayerEngine.Stepped(position, offset, count));

    /// <summary>
    /// PhotoWall plans a cycling Flow layout and MemoryTable a non-cycling Scatter one. In these
    /// rows the interval is clamped (2 → 3, 45 → 30) and NaN becomes 8.
    /// </summary>
    [Theory]
    [InlineData(PlayerStyle.PhotoWall, 2, CollageLayout.Flow, 3, true)]
    [InlineData(PlayerStyle.MemoryTable, 45, CollageLayout.Scatter, 30, false)]
    [InlineData(PlayerStyle.PhotoWall, double.NaN, CollageLayout.Flow, 8, true)]
    public void ACollageStyleAsksTheEngineForItsLayoutAtAClampedInterval(
        PlayerStyle style, double interval, CollageLayout layout, double seconds, bool cycles) =>
        Assert.Equal(new PlayerCollageWall.CollagePlan(layout, seconds, cycles), PlayerCollageWall.Plan(style, interval));

    /// <summary>
    /// A null plan is how a style says it has no collage wall.
    /// </summary>
    [Fact]
    public void ClassicHasNoCollageWall() => Assert.Null(PlayerCollageWall.Plan(PlayerStyle.Classic, 8));
}
