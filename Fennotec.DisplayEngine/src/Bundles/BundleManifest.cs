using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>
/// The bundle.json document the writer writes and the reader opens. Every member but the id and
/// title is nullable, so an absent field stays apart from an explicit false or zero.
/// </summary>
public sealed class BundleManifest
{
    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("format_version")]
    public int? FormatVersion { get; set; }

    /// <summary>
    /// The lowest reader version that may open the bundle; a newer value is refused.
    /// </summary>
    [JsonPropertyName("min_reader_version")]
    public int? MinReaderVersion { get; set; }

    /// <summary>Stable id, the player's resume key.</summary>
    [JsonPropertyName("bundle_id")]
    public string BundleId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("created_utc")]
    public string? CreatedUtc { get; set; }

    [JsonPropertyName("created_by")]
    public BundleCreatedBy? CreatedBy { get; set; }

    [JsonPropertyName("flavor")]
    public string? Flavor { get; set; }

    [JsonPropertyName("include_originals")]
    public bool? IncludeOriginals { get; set; }

    [JsonPropertyName("counts")]
    public BundleCounts? Counts { get; set; }

    [JsonPropertyName("derivatives")]
    public BundleDerivatives? Derivatives { get; set; }

    [JsonPropertyName("playback")]
    public BundlePlaybackJson? Playback { get; set; }

    [JsonPropertyName("display")]
    public BundleDisplayJson? Display { get; set; }

    [JsonPropertyName("branding")]
    public BundleBrandingJson? Branding { get; set; }

    [JsonPropertyName("players")]
    public List<BundlePlayerEntry>? Players { get; set; }

    [JsonPropertyName("items")]
    public List<BundleItem>? Items { get; set; }

    /// <summary>
    /// Top-level fields from a newer writer, kept across a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>The application that wrote the bundle.</summary>
public sealed class BundleCreatedBy
{
    [JsonPropertyName("app")]
    public string? App { get; set; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("writer_version")]
    public int? WriterVersion { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>
/// Totals recorded at write time; the original counts are null when no originals shipped.
/// </summary>
public sealed class BundleCounts
{
    [JsonPropertyName("items")]
    public int? Items { get; set; }

    [JsonPropertyName("asset_files")]
    public int? AssetFiles { get; set; }

    [JsonPropertyName("asset_bytes")]
    public long? AssetBytes { get; set; }

    [JsonPropertyName("original_files")]
    public int? OriginalFiles { get; set; }

    [JsonPropertyName("original_bytes")]
    public long? OriginalBytes { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>How the derivative tiers were made.</summary>
public sealed class BundleDerivatives
{
    [JsonPropertyName("tiers")]
    public List<BundleTier>? Tiers { get; set; }

    [JsonPropertyName("filters_baked_in")]
    public bool? FiltersBakedIn { get; set; }

    [JsonPropertyName("orientation_baked_in")]
    public bool? OrientationBakedIn { get; set; }

    [JsonPropertyName("metadata_stripped")]
    public bool? MetadataStripped { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>One derivative tier: its asset key, long-edge bound and folder.</summary>
public sealed class BundleTier
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("target_long_edge")]
    public int? TargetLongEdge { get; set; }

    [JsonPropertyName("dir")]
    public string? Dir { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>
/// One stored file of an item. The path is forward-slash and relative to the bundle root; bytes,
/// when present, must equal the file's length or the reader drops the asset.
/// </summary>
public sealed class BundleAsset
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }

    [JsonPropertyName("bytes")]
    public long? Bytes { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("duration_seconds")]
    public double? DurationSeconds { get; set; }

    [JsonPropertyName("container")]
    public string? Container { get; set; }

    [JsonPropertyName("video_codec")]
    public string? VideoCodec { get; set; }

    [JsonPropertyName("audio_codec")]
    public string? AudioCodec { get; set; }

    [JsonPropertyName("has_audio")]
    public bool? HasAudio { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>A player shipped inside the bundle, under <c>player/&lt;platform&gt;/</c>.</summary>
public sealed class BundlePlayerEntry
{
    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("entry")]
    public string? Entry { get; set; }

    [JsonPropertyName("payload_dir")]
    public string? PayloadDir { get; set; }

    [JsonPropertyName("player_version")]
    public string? PlayerVersion { get; set; }

    [JsonPropertyName("reader_capability_version")]
    public int? ReaderCapabilityVersion { get; set; }

    [JsonPropertyName("bytes")]
    public long? Bytes { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}

/// <summary>Presentation branding as stored in the bundle.</summary>
public sealed class BundleBrandingJson
{
    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    /// <summary>Forward-slash path of the logo inside the bundle.</summary>
    [JsonPropertyName("logo_asset")]
    public string? LogoAsset { get; set; }

    [JsonPropertyName("holding")]
    public bool? Holding { get; set; }

    [JsonPropertyName("overlay")]
    public BundleBrandOverlayJson? Overlay { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownMembers { get; set; }
}
