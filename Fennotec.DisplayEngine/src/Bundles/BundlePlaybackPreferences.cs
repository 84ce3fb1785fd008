using System;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// The settings a bundle carries for playback, in the player's own terms.
/// </summary>
public sealed class BundlePlaybackPreferences
{
    public SlideshowDisplayMode Mode { get; set; }

    public CollageLayout CollageLayout { get; set; } = CollageLayout.Flow;

    /// <summary>Seconds an image holds on screen.</summary>
    public double IntervalSeconds { get; set; } = 5;

    /// <summary>Off holds a still until the operator advances.</summary>
    public bool AutoAdvance { get; set; } = true;

    public bool Loop { get; set; } = true;
    public bool ReshuffleOnLoop { get; set; }

    /// <summary>Only <see cref="BundleSort.Random"/> consults <see cref="ShuffleSeed"/>.</summary>
    public BundleSort Sort { get; set; }

    /// <summary>
    /// The seed a random order is derived from. Null means the packager did not record one.
    /// </summary>
    public long? ShuffleSeed { get; set; }

    public bool Crossfade { get; set; }
    public double TransitionSeconds { get; set; } = 0.25;

    public ImageScalingMode ImageScaling { get; set; }
    public BundleBackground Background { get; set; }
    public ImageFilter ImageFilter { get; set; }

    public bool ShowImageInfo { get; set; }
    public FileDisplayFormat FileDisplayFormat { get; set; }
    public bool ShowProgress { get; set; }

    public BundleFlowPreferences Flow { get; set; } = new();

    /// <summary>
    /// Writes these preferences into the single-screen slideshow settings the player actually runs.
    /// </summary>
    /// <remarks>
    /// Only the fields that belong to the slideshow are touched. The window position, monitor index and
    /// saved-position flag are <em>not</em> preferences; they stay as they are, and the operator's own
    /// settings survive untouched.
    /// </remarks>
    public void ApplyTo(SlideshowSettings settings)
    {
        // Fails before any field is written, so settings are never left half-applied.
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        settings.DefaultDuration = IntervalSeconds;
        settings.AutoAdvance = AutoAdvance;
        settings.LoopSlideshow = Loop;
        settings.ReshuffleOnLoop = ReshuffleOnLoop;
        settings.EnableTransitions = Crossfade;
        settings.TransitionDuration = TransitionSeconds;
        settings.ImageScaling = ImageScaling;
        // The background travels as text; only DarkGray maps to "darkGray", everything else
        // becomes "black".
        settings.BackgroundColor = BundleBackgrounds.ToEngineColor(Background);
        settings.ShowImageInfo = ShowImageInfo;
        settings.FileDisplayFormat = FileDisplayFormat;
        settings.ShowProgress = ShowProgress;
        // Sort is stored as the engine's sort mode; the seed itself is not written into these
        // settings.
        settings.DefaultSortMode = ToEngineSortMode(Sort);
    }

    /// <summary>Writes these preferences into the flow-collage settings the player actually runs.</summary>
    public void ApplyTo(CollageSlideshowSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        // The layout this bundle is packaged for is the layout it plays.
        settings.DefaultLayout = CollageLayout;

        // Setting a timed grid's interval here is deliberate: if the operator later switches the
        // player to a grid layout the value is already the one the bundle chose.
        settings.ImageChangeInterval = IntervalSeconds;

        // The flow fields copy across one for one; Flow is never null unless a caller sets it so.
        settings.FlowOrientation = Flow.Orientation;
        settings.FlowColumnAdjustment = Flow.ColumnAdjustment;
        settings.FlowInfiniteScroll = Flow.InfiniteScroll;
        settings.FlowScrollBidirectional = Flow.BidirectionalScroll;
        settings.FlowScrollSpeed = Flow.ScrollSpeed;
        settings.FlowAutoCycleTiles = Flow.AutoCycleTiles;
        settings.FlowTilesPerChange = Flow.TilesPerChange;
        settings.FlowStaggerSwaps = Flow.StaggerSwaps;
        settings.FlowWeightMode = Flow.WeightMode;
    }

    /// <summary>
    /// Created and Modified map onto the engine's date modes; any unlisted value plays
    /// sequentially.
    /// </summary>
    public static SortMode ToEngineSortMode(BundleSort sort) => sort switch
    {
        BundleSort.Random => SortMode.Random,
        BundleSort.Created => SortMode.CreationDate,
        BundleSort.Modified => SortMode.ModifiedDate,
        _ => SortMode.Sequential,
    };

    /// <summary>
    /// The inverse of ToEngineSortMode for the four shared values; other engine modes collapse to
    /// Sequential, so the round trip loses them.
    /// </summary>
    public static BundleSort FromEngineSortMode(SortMode sort) => sort switch
    {
        SortMode.Random => BundleSort.Random,
        SortMode.CreationDate => BundleSort.Created,
        SortMode.ModifiedDate => BundleSort.Modified,
        _ => BundleSort.Sequential,
    };
}

public sealed class BundleFlowPreferences
{
    public FlowOrientation Orientation { get; set; }
    public int ColumnAdjustment { get; set; }
    public bool InfiniteScroll { get; set; } = true;
    public bool BidirectionalScroll { get; set; } = true;
    public double ScrollSpeed { get; set; } = 18;
    public bool AutoCycleTiles { get; set; }
    public int TilesPerChange { get; set; } = 2;
    public bool StaggerSwaps { get; set; } = true;
    public FlowWeightMode WeightMode { get; set; }
}

/// <summary>
/// FromEngineColor accepts both "#333333" and "darkGray" for DarkGray, but ToEngineColor writes
/// only "darkGray".
/// </summary>
public static class BundleBackgrounds
{
    /// <summary>
    /// Maps a textual background ("black", "#333333") onto the enum the create-bundle dialog offers.
    /// Anything unrecognised falls to Black.
    /// </summary>
    public static BundleBackground FromEngineColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return BundleBackground.Black;
        var trimmed = color.Trim();
        if (string.Equals(trimmed, "#333333", StringComparison.OrdinalIgnoreCase)) return BundleBackground.DarkGray;
        if (string.Equals(trimmed, "darkGray", StringComparison.OrdinalIgnoreCase)) return BundleBackground.DarkGray;
        return BundleBackground.Black;
    }

    public static string ToEngineColor(BundleBackground background) => background switch
    {
        BundleBackground.DarkGray => "darkGray",
        _ => "black",
    };
}
