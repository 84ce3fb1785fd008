/*
 * Tests TransitionMotion, which turns a style and a progress from 0 to 1 into per-photo opacity,
 * scale, offset and rotation for the incoming and outgoing photos. Offsets are given the frame's
 * width and height, here 1000 by 800. It also tests the TransitionStyles helpers: stable raw
 * string values, Next cycling, and Resolved, which applies reduce-motion and picks a style for
 * Random.
 */
using Fennotec.DisplayEngine.Models;

namespace Obdania.Tests.Engine;

public class TransitionTests
{
    [Fact]
    public void SettledShowsOnlyTheIncomingPhotoWithNoMotion()
    {
        // At rest the incoming photo is fully shown, the outgoing one hidden, and there is no
        // scale, offset or rotation.
        var rest = TransitionMotion.Settled;

        Assert.Equal(1, rest.Opacity(incoming: true));
        Assert.Equal(0, rest.Opacity(incoming: false));
        Assert.Equal(1, rest.Scale(incoming: true));
        Assert.Equal((0.0, 0.0), rest.Offset(incoming: true, 1000, 800));
        Assert.Equal(0, rest.RotationDegrees(incoming: true));
    }

    [Fact]
    public void FlipSwapsFacesAtTheMidpoint()
    {
        // Before the midpoint the outgoing face shows; from 0.5 on, the incoming one does.
        var before = new TransitionMotion(TransitionStyle.Flip, 0.49);
        var at = new TransitionMotion(TransitionStyle.Flip, 0.5);

        Assert.Equal((0.0, 1.0), (before.Opacity(true), before.Opacity(false)));
        Assert.Equal((1.0, 0.0), (at.Opacity(true), at.Opacity(false)));
        // Both faces are edge-on where they swap.
        Assert.Equal((90.0, -90.0), (at.RotationDegrees(true), at.RotationDegrees(false)));
    }

    [Fact]
    public void SlideEntersFromTheSideOfItsDirectionAndPushesTheOutgoingPhotoAway()
    {
        // At progress 0.25 forward, the incoming photo is (1 - 0.25) × 1000 = 750 px to the right
        // and the outgoing one has moved 0.25 × 1000 = 250 px left. Backward mirrors this.
        var forward = new TransitionMotion(TransitionStyle.Slide, 0.25, TransitionDirection.Forward);
        var backward = new TransitionMotion(TransitionStyle.Slide, 0.25, TransitionDirection.Backward);

        Assert.Equal((750.0, 0.0), forward.Offset(incoming: true, 1000, 800));
        Assert.Equal((-250.0, 0.0), forward.Offset(incoming: false, 1000, 800));
        Assert.Equal((-750.0, 0.0), backward.Offset(incoming: true, 1000, 800));
        // Slide moves the outgoing photo without fading it.
        Assert.Equal(1, forward.Opacity(incoming: false));
    }

    [Fact]
    public void KenBurnsGrowsAndDriftsEachPhotoByItsOwnAmount()
    {
        // At full progress, growth and drift scale with each photo's amount. Amount 1 gives scale
        // 1.12 and a drift of 4% of the width on X, 40 px. Amount 0.5 gives 1.06 and 0.5 × 4% of
        // the height 800, 16 px upward from its -1 Y vector.
        var motion = new TransitionMotion(TransitionStyle.KenBurns, 1, kenBurnsVectorX: 1, kenBurnsAmount: 1,
            outgoingKenBurnsVectorY: -1, outgoingKenBurnsAmount: 0.5);

        Assert.Equal(1.12, motion.Scale(incoming: true), 6);
        Assert.Equal(1.06, motion.Scale(incoming: false), 6);
        Assert.Equal((40.0, 0.0), motion.Offset(incoming: true, 1000, 800));
        Assert.Equal((0.0, -16.0), motion.Offset(incoming: false, 1000, 800));
    }

    [Fact]
    public void StylesKeepTheirStableRawValuesAndUnknownOrMiscasedOnesReadAsNull()
    {
        // Each style's raw value reads back to the same style.
        foreach (var style in TransitionStyles.All)
            Assert.Equal(style, TransitionStyles.FromRawValue(style.RawValue()));

        // Raw values are camel-case and matched exactly, so "CrossFade" reads as null, as does an
        // unknown name.
        Assert.Equal("kenBurns", TransitionStyle.KenBurns.RawValue());
        Assert.Null(TransitionStyles.FromRawValue("CrossFade"));
        Assert.Null(TransitionStyles.FromRawValue("push"));
    }

    [Fact]
    public void NextCyclesInDeclarationOrderAndWraps()
    {
        // None steps to CrossFade, and Random, the last, wraps to None.
        Assert.Equal(TransitionStyle.CrossFade, TransitionStyle.None.Next());
        Assert.Equal(TransitionStyle.None, TransitionStyle.Random.Next());
    }

    [Fact]
    public void ReduceMotionTurnsEveryStyleButNoneIntoCrossFade()
    {
        // With reduce motion, None stays None and every other style, Random included, becomes
        // CrossFade; without it, the style is unchanged.
        Assert.Equal(TransitionStyle.None, TransitionStyle.None.Resolved(reduceMotion: true));
        Assert.Equal(TransitionStyle.CrossFade, TransitionStyle.Flip.Resolved(reduceMotion: true));
        Assert.Equal(TransitionStyle.CrossFade, TransitionStyle.Random.Resolved(reduceMotion: true));
        Assert.Equal(TransitionStyle.Flip, TransitionStyle.Flip.Resolved(reduceMotion: false));
    }

    [Fact]
    public void RandomDrawsAProStyleOtherThanItselfAndFallsBackToTheDefault()
    {
        // A hundred draws all land in RandomPool, which never holds Random itself.
        for (var i = 0; i < 100; i++)
            Assert.Contains(TransitionStyle.Random.Resolved(reduceMotion: false), TransitionStyles.RandomPool);

        Assert.DoesNotContain(TransitionStyle.Random, TransitionStyles.RandomPool);
        // The second argument picks from the pool; when it returns null, Resolved falls back to
        // TransitionStyles.Default.
        Assert.Equal(TransitionStyles.Default, TransitionStyle.Random.Resolved(false, _ => null));
    }
}
