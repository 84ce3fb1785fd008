/*
 * Binds one media entry of a bundle from JSON, holding its identity, source metadata and a keyed
 * set of BundleAsset objects; each field is nullable, so absent keys stay null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleItem
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("media_type")]
    public string? MediaType { get; set; }

    [JsonPropertyName("source_name")]
    public string? SourceName { get; set; }

    [JsonPropertyName("source_bytes")]
    public long? SourceBytes { get; set; }

    /// <summary>
    /// Timestamps stay as raw strings, and nothing here parses or checks them.
    /// </summary>
    [JsonPropertyName("source_created_utc")]
    public string? SourceCreatedUtc { get; set; }

    [JsonPropertyName("source_modified_utc")]
    public string? SourceModifiedUtc { get; set; }

    [JsonPropertyName("captured_utc")]
    public string? CapturedUtc { get; set; }

    [JsonPropertyName("animated")]
    public bool? Animated { get; set; }

    [JsonPropertyName("assets")]
    public Dictionary<string, BundleAsset>? Assets { get; set; }

    /// <summary>
    /// Unmatched JSON members are kept here and emitted again on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}
