/*
 * Maps the display-preference section of a bundle's JSON onto plain settable objects for
 * System.Text.Json, with snake_case keys bound through JsonPropertyName. Every value is nullable,
 * so a missing key stays null instead of reading as zero or false, and per-screen entries nest as
 * a list of BundlePerScreenJson.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleDisplayJson
{
    [JsonPropertyName("preferred_screen_count")]
    public int? PreferredScreenCount { get; set; }

    [JsonPropertyName("preferred_control_scope")]
    public string? PreferredControlScope { get; set; }

    [JsonPropertyName("preferred_sync_mode")]
    public string? PreferredSyncMode { get; set; }

    [JsonPropertyName("preferred_phase_delay_seconds")]
    public double? PreferredPhaseDelaySeconds { get; set; }

    [JsonPropertyName("prefer_duplicate_avoidance")]
    public bool? PreferDuplicateAvoidance { get; set; }

    [JsonPropertyName("preferred_per_screen")]
    public List<BundlePerScreenJson>? PreferredPerScreen { get; set; }

    /// <summary>
    /// Keys with no matching property are collected here and written back on serialization, so
    /// unrecognised keys survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

public sealed class BundlePerScreenJson
{
    [JsonPropertyName("screen_ordinal")]
    public int? ScreenOrdinal { get; set; }

    [JsonPropertyName("preferred_mode")]
    public string? PreferredMode { get; set; }

    [JsonPropertyName("preferred_collage_layout")]
    public string? PreferredCollageLayout { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}
