using System;
using System.Collections.Generic;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Friendly presets for how long a photo-to-photo transition lasts. The presets are the canonical
/// way to choose a speed; <see cref="SlideshowSettings.TransitionDuration"/> still owns the underlying
/// seconds so settings written by an earlier build (or hand edits to the JSON) keep working untouched.
/// </summary>
public enum TransitionSpeed
{
    /// <summary>
    /// Order matters: Closest keeps the first preset at the smallest distance, so exact ties go to
    /// the earlier one.
    /// </summary>
    Slow,
    Normal,
    Fast,
}

public static class TransitionSpeeds
{
    /// <summary>Seconds for a transition at this speed - what actually gets stored.</summary>
    public static double Seconds(this TransitionSpeed speed) => speed switch
    {
        TransitionSpeed.Slow => 1.0,
        TransitionSpeed.Normal => 0.6,
        TransitionSpeed.Fast => 0.3,
        _ => 0.6,
    };

    public static string DisplayName(this TransitionSpeed speed) => speed switch
    {
        TransitionSpeed.Slow => "Slow",
        TransitionSpeed.Normal => "Normal",
        TransitionSpeed.Fast => "Fast",
        _ => speed.ToString(),
    };

    public static readonly IReadOnlyList<TransitionSpeed> All = Enum.GetValues<TransitionSpeed>();

    /// <summary>
    /// The preset closest to a raw duration - used to show the right choice when settings were
    /// loaded from a file written before presets existed.
    /// </summary>
    public static TransitionSpeed Closest(double seconds)
    {
        // Normal is returned if no distance beats MaxValue, for example when seconds is NaN.
        var best = TransitionSpeed.Normal;
        var bestDistance = double.MaxValue;
        foreach (var speed in All)
        {
            var distance = Math.Abs(speed.Seconds() - seconds);
            // Strict less-than, so 0.8 (equally far from 1.0 and 0.6) resolves to Slow, which is
            // checked first.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = speed;
            }
        }
        return best;
    }
}
