using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// The launch arguments the Windows app accepts to start itself straight into a slideshow.
///
/// Vocabulary:
/// <code>
///     --start-slideshow --mode collage --layout scatter --monitor all
///     --start-slideshow --mode=standard
/// </code>
/// <c>--start-slideshow</c> is the "go" flag (also accepted as <c>/start-slideshow</c>).
/// <c>--mode</c>: <c>standard</c> | <c>collage</c> (also <c>classic</c>/<c>normal</c> and <c>wall</c>).
/// <c>--layout</c>: <c>flow</c> | <c>scatter</c> | <c>collage</c> (also <c>columns</c> for flow,
/// <c>photos</c>/<c>scattered</c> for scatter, <c>masonry</c>/<c>varied</c> for collage).
/// <c>--monitor</c>: <c>current</c> | <c>all</c> (also <c>every</c>/<c>everything</c>; case-insensitive;
/// unrecognised values fall back to current).
/// </summary>
public sealed class SlideshowLaunchArgs : IEquatable<SlideshowLaunchArgs>
{
    /// <summary>The two slideshow modes the app can run.</summary>
    public enum LaunchMode { Standard, Collage }

    /// <summary>
    /// Where the opened slideshow goes. <see cref="Current"/> = the current monitor;
    /// <see cref="All"/> = every attached monitor.
    /// </summary>
    public enum MonitorTarget { Current, All }

    /// <summary>
    /// The default Collage layout.
    /// </summary>
    public const CollageLayout DefaultCollageLayout = CollageLayout.Flow;

    public LaunchMode Mode { get; }
    /// <summary>
    /// The requested layout; <see langword="null"/> when no recognised <c>--layout</c> value was given.
    /// </summary>
    public CollageLayout? Layout { get; }
    /// <summary>
    /// <c>current</c> / <c>all</c>; unrecognised or absent values fall back to <see cref="MonitorTarget.Current"/>.
    /// </summary>
    public MonitorTarget Monitor { get; }

    public SlideshowLaunchArgs(LaunchMode mode, CollageLayout? layout, MonitorTarget monitor)
    {
        Mode = mode;
        Layout = layout;
        Monitor = monitor;
    }

    /// <summary>
    /// Parses a command line. Returns null when it isn't a slideshow launch
    /// (no <c>--start-slideshow</c>) — so a normal launch with unrelated arguments still starts the app normally.
    /// </summary>
    public static SlideshowLaunchArgs? Parse(IReadOnlyList<string> args)
    {
        // A null or empty command line is an ordinary launch, not a slideshow launch.
        if (args is null || args.Count == 0) return null;

        // Normalise the tokens so both the spaced and the equals forms work:
        // ["--mode=collage"] → ["--mode", "collage"].
        var tokens = new List<string>();
        foreach (var raw in args)
        {
            // Null and blank entries are dropped before pairing, so they never end up as an
            // option's value.
            if (raw is null) continue;
            var t = raw.Trim();
            if (t.Length == 0) continue;
            var eq = t.IndexOf('=');
            // Only flag-looking tokens are split at the first '='. A bare "a=b" stays whole, and
            // "--mode=" yields an empty value token.
            if ((t.StartsWith("--", StringComparison.Ordinal) || t.StartsWith("/", StringComparison.Ordinal)) && eq > 0)
            {
                tokens.Add(t[..eq]);      // flag form
                tokens.Add(t[(eq + 1)..]); // value form
            }
            else
            {
                tokens.Add(t);
            }
        }

        // The go flag may appear anywhere in the line. Without it, every other option is ignored
        // and the launch is not a slideshow.
        var hasEntry = tokens.Any(t => NormFlag(t) == "start-slideshow");
        if (!hasEntry) return null;

        var modeRaw = OptionValue(tokens, "mode");
        var layoutRaw = OptionValue(tokens, "layout");
        var monitorRaw = OptionValue(tokens, "monitor");

        // The layout is parsed first because a recognised layout with no recognised mode implies
        // Collage mode.
        var layout = ParseLayout(layoutRaw);
        var mode = ParseMode(modeRaw, layout);

        // A Standard mode can still carry a layout when both were given; the pair is kept as
        // parsed.
        return new SlideshowLaunchArgs(mode, layout, ParseMonitor(monitorRaw));
    }

    private static string NormFlag(string token)
    {
        var t = token.Trim();
        // The prefix test here is culture-sensitive, unlike the ordinal checks elsewhere. Names
        // are lower-cased so "--MODE" matches "mode".
        if (t.StartsWith("--")) t = t[2..];
        else if (t.StartsWith("/")) t = t[1..];
        return t.ToLowerInvariant();
    }

    /// <summary>The value immediately following <paramref name="name"/>, or null if <paramref name="name"/> isn't present / is last.</summary>
    private static string? OptionValue(List<string> tokens, string name)
    {
        // The loop stops one short of the end, so a flag in last place has no value. Only the
        // first occurrence of a name is used.
        for (var i = 0; i < tokens.Count - 1; i++)
        {
            if (NormFlag(tokens[i]) != name) continue;
            var value = tokens[i + 1];
            // A value that looks like the next flag ("--mode --layout collage") means the option has no value.
            if (value.StartsWith("--", StringComparison.Ordinal) || value.StartsWith("/", StringComparison.Ordinal)) return null;
            // Values are lower-cased here, so the parse switches only need to match lower-case
            // words.
            return value.Trim().ToLowerInvariant();
        }
        return null;
    }

    /// <summary>
    /// An unknown or absent mode falls back on the layout: e.g. "--layout scatter" alone gives
    /// Collage, and no layout gives Standard.
    /// </summary>
    private static LaunchMode ParseMode(string? raw, CollageLayout? inferredLayout) => raw switch
    {
        "collage" or "wall"                 => LaunchMode.Collage,
        "standard" or "classic" or "normal" => LaunchMode.Standard,
        _                                   => inferredLayout is null ? LaunchMode.Standard : LaunchMode.Collage,
    };

    /// <summary>
    /// Unrecognised layout words give null, not the default layout, so the ToString method shows
    /// "default".
    /// </summary>
    private static CollageLayout? ParseLayout(string? raw) => raw switch
    {
        "collage" or "masonry" or "varied" => CollageLayout.Collage,
        "columns" or "flow"                => CollageLayout.Flow,
        "scatter" or "photos" or "scattered" => CollageLayout.Scatter,
        _ => null,
    };

    private static MonitorTarget ParseMonitor(string? raw) => raw switch
    {
        "all" or "every" or "everything" => MonitorTarget.All,
        _ => MonitorTarget.Current,
    };

    // ── value equality ──

    public bool Equals(SlideshowLaunchArgs? other)
        => other is not null && Mode == other.Mode && Layout == other.Layout && Monitor == other.Monitor;

    public override bool Equals(object? obj) => Equals(obj as SlideshowLaunchArgs);

    /// <summary>
    /// The hash uses the same three fields as Equals, so equal instances always hash the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Mode, Layout, Monitor);

    public override string ToString()
        => $"SlideshowLaunchArgs(Mode={Mode}, Layout={(Layout?.ToString() ?? "default")}, Monitor={Monitor})";
}
