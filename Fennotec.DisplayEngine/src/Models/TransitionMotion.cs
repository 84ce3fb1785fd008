using System;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Where an outgoing/incoming pair sits within one slideshow transition, captured in a form the
/// renderer can apply to shared UI - progress itself is monotonic (always 0 -> 1).
/// </summary>
public readonly struct TransitionMotion : IEquatable<TransitionMotion>
{
    /// <summary>
    /// Ken Burns grows a photo up to 12% (scale 1.12 at amount 1) and drifts it up to 4% of the
    /// view's width or height.
    /// </summary>
    public const double KenBurnsScale = 1.12;
    public const double KenBurnsPan = 0.04;
    /// <summary>
    /// Zoom starts the incoming photo at 1.08x and eases it to 1x.
    /// </summary>
    public const double ZoomOvershoot = 0.08;
    /// <summary>
    /// The lean of the window's flip skew; none of the members below read it.
    /// </summary>
    public const double FlipPerspective = 0.4;

    public TransitionStyle Style { get; }
    public double Progress { get; }
    public TransitionDirection Direction { get; }
    public double KenBurnsVectorX { get; }
    public double KenBurnsVectorY { get; }
    /// <summary>How much of the Ken Burns motion this frame's incoming image is through.</summary>
    public double KenBurnsAmount { get; }
    /// <summary>The outgoing photo's own Ken Burns motion, carried alongside the incoming one.</summary>
    public double OutgoingKenBurnsVectorX { get; }
    public double OutgoingKenBurnsVectorY { get; }
    public double OutgoingKenBurnsAmount { get; }

    public TransitionMotion(
        TransitionStyle style,
        double progress,
        TransitionDirection direction = TransitionDirection.Forward,
        double kenBurnsVectorX = 0,
        double kenBurnsVectorY = 0,
        double kenBurnsAmount = 0,
        double outgoingKenBurnsVectorX = 0,
        double outgoingKenBurnsVectorY = 0,
        double outgoingKenBurnsAmount = 0)
    {
        Style = style;
        // Not clamped here, so values outside 0..1 extrapolate every keyframe.
        Progress = progress;
        Direction = direction;
        KenBurnsVectorX = kenBurnsVectorX;
        KenBurnsVectorY = kenBurnsVectorY;
        KenBurnsAmount = kenBurnsAmount;
        OutgoingKenBurnsVectorX = outgoingKenBurnsVectorX;
        OutgoingKenBurnsVectorY = outgoingKenBurnsVectorY;
        OutgoingKenBurnsAmount = outgoingKenBurnsAmount;
    }

    /// <summary>Hard cut, already finished: the incoming photo is at full opacity.</summary>
    public static TransitionMotion Settled => new(TransitionStyle.None, 1);

    /// <summary>
    /// Forward gives +1, so the incoming photo enters from the right; any other direction mirrors
    /// it.
    /// </summary>
    public static double HorizontalSign(TransitionDirection direction) =>
        direction == TransitionDirection.Forward ? 1 : -1;

    /// <summary>Opacity keyframe for this transition at the current progress.</summary>
    public double Opacity(bool incoming)
    {
        switch (Style)
        {
            case TransitionStyle.None:
                // A hard cut shows only the incoming photo, whatever the progress.
                return incoming ? 1 : 0;
            case TransitionStyle.Slide:
                // Slide hands off through the offset keyframe; both photos stay opaque.
                return 1;
            case TransitionStyle.Flip:
                // Flip swaps faces at the 90-degree midpoint, where the photo is edge-on.
                return incoming
                    ? (Progress >= 0.5 ? 1 : 0)
                    : (Progress < 0.5 ? 1 : 0);
            default:
                // CrossFade, Zoom and Ken Burns all fade linearly; at progress 0.25 the incoming
                // photo has opacity 0.25 and the outgoing one 0.75.
                return incoming ? Progress : 1 - Progress;
        }
    }

    /// <summary>Scale multiplier to apply on top of the layout's own fit-and-pan transform.</summary>
    public double Scale(bool incoming)
    {
        double baseScale = 1;
        if (Style == TransitionStyle.Zoom && incoming)
        {
            // At progress 0 the scale is 1.08, at 0.5 it is 1.04, at 1 it is 1.0; the outgoing
            // photo is never scaled.
            baseScale = 1 + (ZoomOvershoot * (1 - Progress));
        }

        if (Style == TransitionStyle.KenBurns)
        {
            var amount = incoming ? KenBurnsAmount : OutgoingKenBurnsAmount;
            // Multiplied onto any base scale; at amount 0.5 the factor is 1.06.
            baseScale *= 1 + ((KenBurnsScale - 1) * amount);
        }
        return baseScale;
    }

    /// <summary>Pixel offset to apply on top of the layout's own pan.</summary>
    public (double x, double y) Offset(bool incoming, double width, double height)
    {
        double x = 0, y = 0;
        if (Style == TransitionStyle.Slide)
        {
            var sign = HorizontalSign(Direction);
            if (incoming)
            {
                // Incoming arrives from off-screen and settles to zero.
                x = sign * width * (1 - Progress);
            }
            else
            {
                // The outgoing photo leaves toward the opposite side; at progress 0.5 with width
                // 1000 going forward it sits at -500.
                x = -sign * width * Progress;
            }
        }

        if (Style == TransitionStyle.KenBurns)
        {
            // Each photo drifts along its own direction vector.
            var vectorX = incoming ? KenBurnsVectorX : OutgoingKenBurnsVectorX;
            var vectorY = incoming ? KenBurnsVectorY : OutgoingKenBurnsVectorY;
            var amount = incoming ? KenBurnsAmount : OutgoingKenBurnsAmount;
            // Added to any slide offset. With vector (1, 0), width 1000 and amount 1 the offset is
            // 40 px.
            x += vectorX * width * KenBurnsPan * amount;
            y += vectorY * height * KenBurnsPan * amount;
        }

        return (x, y);
    }

    /// <summary>Rotation angle, in degrees, for a card-flip transition.</summary>
    public double RotationDegrees(bool incoming)
    {
        if (Style != TransitionStyle.Flip)
            return 0;

        // Each photo turns through 90 degrees in its half, so at the midpoint, where the faces
        // swap, both are edge-on to the viewer.
        return incoming ? 180 * (1 - Progress) : -180 * Progress;
    }

    /// <summary>
    /// Draws one random drift direction (unit vector) for a Ken Burns transition.
    /// The angle can be supplied for tests.
    /// </summary>
    public static (double x, double y) RandomKenBurnsVector(double? angle = null)
    {
        // Uniform over a full turn, so the drift can go in any direction; the angle is in radians.
        var resolvedAngle = angle ?? (System.Random.Shared.NextDouble() * 2 * Math.PI);
        return (Math.Cos(resolvedAngle), Math.Sin(resolvedAngle));
    }

    // MARK: - Pure easing/lifecycle math

    /// <summary>
    /// How far along a Ken Burns photo's drift a given elapsed time should have it, clamped to [0, 1].
    /// A non-positive span counts as complete.
    /// </summary>
    public static double KenBurnsAmountFor(double elapsed, double span) =>
        span <= 0 ? 1 : Math.Min(1, Math.Max(0, elapsed / span));

    /// <summary>
    /// Quadratic ease in/out. Clamps t to [0, 1] first.
    /// </summary>
    public static double EaseInOut(double t)
    {
        // Clamping first keeps the curve in 0..1; at t = 0.25 it gives 0.125 and at t = 0.75 it
        // gives 0.875.
        t = Math.Min(1, Math.Max(0, t));
        return t < 0.5
            ? 2 * t * t
            : 1 - Math.Pow((-2 * t) + 2, 2) / 2;
    }

    // MARK: - equality elements

    public bool Equals(TransitionMotion other) =>
        Style == other.Style
        && Progress.Equals(other.Progress)
        && Direction == other.Direction
        && KenBurnsVectorX.Equals(other.KenBurnsVectorX)
        && KenBurnsVectorY.Equals(other.KenBurnsVectorY)
        && KenBurnsAmount.Equals(other.KenBurnsAmount)
        && OutgoingKenBurnsVectorX.Equals(other.OutgoingKenBurnsVectorX)
        && OutgoingKenBurnsVectorY.Equals(other.OutgoingKenBurnsVectorY)
        && OutgoingKenBurnsAmount.Equals(other.OutgoingKenBurnsAmount);

    public override bool Equals(object? obj) => obj is TransitionMotion other && Equals(other);

    /// <summary>
    /// Hashes a subset of the fields Equals compares; equal values still hash alike, which is all
    /// hashing needs.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Style, Progress, Direction, KenBurnsAmount, OutgoingKenBurnsAmount);
}
