using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Helpers for <see cref="TransitionStyle"/>, the motion used when one photo gives way to the next:
/// stable raw values for persistence, display text, Pro gating, cycling and resolution.
/// </summary>
public static class TransitionStyles
{
    /// <summary>Style used by a fresh install.</summary>
    public const TransitionStyle Default = TransitionStyle.CrossFade;

    /// <summary>The stable string this style is read and written by.</summary>
    public static string RawValue(this TransitionStyle style) => style switch
    {
        TransitionStyle.None => "none",
        TransitionStyle.CrossFade => "crossFade",
        TransitionStyle.KenBurns => "kenBurns",
        TransitionStyle.Slide => "slide",
        TransitionStyle.Zoom => "zoom",
        TransitionStyle.Flip => "flip",
        TransitionStyle.Random => "random",
        _ => throw new ArgumentOutOfRangeException(nameof(style), style, null),
    };

    /// <summary>Inverse of <see cref="RawValue"/>, or null for an unrecognised value.</summary>
    public static TransitionStyle? FromRawValue(string? raw)
    {
        // Matching is case-sensitive: "CrossFade" is not recognised and returns null.
        if (string.IsNullOrEmpty(raw)) return null;
        foreach (var style in All)
        {
            if (string.Equals(style.RawValue(), raw, StringComparison.Ordinal))
                return style;
        }
        return null;
    }

    /// <summary>
    /// Label for the menu picker.
    /// </summary>
    public static string DisplayName(this TransitionStyle style) => style switch
    {
        TransitionStyle.None => "None",
        TransitionStyle.CrossFade => "Cross-fade",
        TransitionStyle.KenBurns => "Ken Burns",
        TransitionStyle.Slide => "Slide",
        TransitionStyle.Zoom => "Zoom",
        TransitionStyle.Flip => "Flip",
        TransitionStyle.Random => "Random",
        _ => style.ToString(),
    };

    /// <summary>One-line description shown under the menu item - what the transition looks like, not how it's scheduled.</summary>
    public static string Summary(this TransitionStyle style) => style switch
    {
        TransitionStyle.None => "Hard cut between photos.",
        TransitionStyle.CrossFade => "One photo dissolves into the next.",
        TransitionStyle.KenBurns => "Slow drift and zoom across each photo.",
        TransitionStyle.Slide => "Photos slide in from the side.",
        TransitionStyle.Zoom => "Photos settle in from slightly enlarged.",
        TransitionStyle.Flip => "Photos flip over like a card.",
        TransitionStyle.Random => "A different motion on every photo.",
        _ => "",
    };

    /// <summary>Whether this style is gated behind Pro rather than available to everyone.</summary>
    public static bool IsPro(this TransitionStyle style) =>
        style != TransitionStyle.None && style != TransitionStyle.CrossFade;

    /// <summary>Styles available without Pro.</summary>
    public static IReadOnlyList<TransitionStyle> FreeStyles => All.Where(s => !s.IsPro()).ToList();

    /// <summary>Styles gated behind Pro.</summary>
    public static IReadOnlyList<TransitionStyle> ProStyles => All.Where(s => s.IsPro()).ToList();

    /// <summary>Pro styles eligible to be picked by a Random slideshow, excluding Random itself.</summary>
    public static IReadOnlyList<TransitionStyle> RandomPool => ProStyles.Where(s => s != TransitionStyle.Random).ToList();

    /// <summary>
    /// All styles, including <see cref="TransitionStyle.None"/>, for exhaustive pickers and tests.
    /// </summary>
    public static readonly IReadOnlyList<TransitionStyle> All = Enum.GetValues<TransitionStyle>();

    /// <summary>
    /// The next style in cycle order, wrapping to the first. An unknown style yields the default.
    /// </summary>
    public static TransitionStyle Next(this TransitionStyle style)
    {
        // Cycle order is the enum declaration order, so the cycle includes Random and None.
        var index = All.ToList().IndexOf(style);
        if (index < 0) return Default;
        // Wraps around: the last declared style goes back to the first.
        return All[(index + 1) % All.Count];
    }

    /// <summary>
    /// The style actually shown when this one is chosen: Reduce Motion swaps every style but
    /// <see cref="TransitionStyle.None"/> for cross-fade, and <see cref="TransitionStyle.Random"/>
    /// draws from <see cref="RandomPool"/> - never Random itself. The pick is injectable for tests;
    /// a pick that yields nothing falls back to the default style.
    /// </summary>
    public static TransitionStyle Resolved(this TransitionStyle style, bool reduceMotion, Func<IReadOnlyList<TransitionStyle>, TransitionStyle?>? pick = null)
    {
        if (reduceMotion)
        {
            // Reduce Motion is checked first, so Random becomes cross-fade and is never drawn from
            // the pool.
            return style == TransitionStyle.None ? TransitionStyle.None : TransitionStyle.CrossFade;
        }

        if (style != TransitionStyle.Random)
            return style;

        var pool = RandomPool;
        // An injected pick may return a style outside the pool; only null falls back to Default.
        return (pick != null ? pick(pool) : pool[Random.Shared.Next(pool.Count)]) ?? Default;
    }
}

/// <summary>
/// Serializes <see cref="TransitionStyle"/> as a stable string rather than the enum's case name.
/// Unknown strings and out-of-range numbers read as the default style.
/// </summary>
public sealed class TransitionStyleJsonConverter : JsonConverter<TransitionStyle>
{
    /// <summary>
    /// Reads both stable strings and legacy numeric values, so a file that stored the enum number
    /// still loads. Anything else, including null, falls back to cross-fade.
    /// </summary>
    public override TransitionStyle Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.String => TransitionStyles.FromRawValue(reader.GetString()) ?? TransitionStyles.Default,
        JsonTokenType.Number => reader.TryGetInt32(out var value) && Enum.IsDefined(typeof(TransitionStyle), value)
            ? (TransitionStyle)value
            : TransitionStyles.Default,
        _ => TransitionStyles.Default,
    };

    public override void Write(Utf8JsonWriter writer, TransitionStyle value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.RawValue());
}
