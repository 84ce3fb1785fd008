/*
 * Describes playback settings read from a bundle's JSON. A top-level BundlePlaybackJson holds
 * timing, ordering, transition and presentation options, a nested BundleFlowJson covers scrolling
 * tile layouts, and a separate BundleBrandOverlayJson covers a corner overlay. All three are
 * passive System.Text.Json targets, with snake_case keys mapped by attribute and no logic of their
 * own. Each value is nullable, so null means the key was absent and leaves the choice to whatever
 * consumes these objects. Extension-data dictionaries catch keys that these classes do not name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleBrandOverlayJson
{
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [JsonPropertyName("corner")]
    public string? Corner { get; set; }

    [JsonPropertyName("size_percent")]
    public double? SizePercent { get; set; }

    [JsonPropertyName("opacity")]
    public double? Opacity { get; set; }

    [JsonPropertyName("margin_percent")]
    public double? MarginPercent { get; set; }

    /// <summary>
    /// Keys not named above are gathered here and written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

public sealed class BundlePlaybackJson
{
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("collage_layout")]
    public string? CollageLayout { get; set; }

    [JsonPropertyName("interval_seconds")]
    public double? IntervalSeconds { get; set; }

    [JsonPropertyName("auto_advance")]
    public bool? AutoAdvance { get; set; }

    [JsonPropertyName("loop")]
    public bool? Loop { get; set; }

    [JsonPropertyName("reshuffle_on_loop")]
    public bool? ReshuffleOnLoop { get; set; }

    [JsonPropertyName("sort")]
    public string? Sort { get; set; }

    /// <summary>
    /// A nullable 64-bit integer, so a seed of 0 stays distinct from no seed at all.
    /// </summary>
    [JsonPropertyName("shuffle_seed")]
    public long? ShuffleSeed { get; set; }

    [JsonPropertyName("crossfade")]
    public bool? Crossfade { get; set; }

    [JsonPropertyName("transition_seconds")]
    public double? TransitionSeconds { get; set; }

    [JsonPropertyName("image_scaling")]
    public string? ImageScaling { get; set; }

    [JsonPropertyName("background")]
    public string? Background { get; set; }

    [JsonPropertyName("image_filter")]
    public string? ImageFilter { get; set; }

    [JsonPropertyName("show_image_info")]
    public bool? ShowImageInfo { get; set; }

    [JsonPropertyName("file_display_format")]
    public string? FileDisplayFormat { get; set; }

    [JsonPropertyName("show_progress")]
    public bool? ShowProgress { get; set; }

    /// <summary>
    /// Null when the JSON has no "flow" object, so callers must check it before reading flow
    /// settings.
    /// </summary>
    [JsonPropertyName("flow")]
    public BundleFlowJson? Flow { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

public sealed class BundleFlowJson
{
    [JsonPropertyName("orientation")]
    public string? Orientation { get; set; }

    /// <summary>
    /// A signed int, so the JSON may carry negative as well as positive adjustments.
    /// </summary>
    [JsonPropertyName("column_adjustment")]
    public int? ColumnAdjustment { get; set; }

    [JsonPropertyName("infinite_scroll")]
    public bool? InfiniteScroll { get; set; }

    [JsonPropertyName("bidirectional_scroll")]
    public bool? BidirectionalScroll { get; set; }

    [JsonPropertyName("scroll_speed")]
    public double? ScrollSpeed { get; set; }

    [JsonPropertyName("auto_cycle_tiles")]
    public bool? AutoCycleTiles { get; set; }

    [JsonPropertyName("tiles_per_change")]
    public int? TilesPerChange { get; set; }

    [JsonPropertyName("stagger_swaps")]
    public bool? StaggerSwaps { get; set; }

    [JsonPropertyName("weight_mode")]
    public string? WeightMode { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}
