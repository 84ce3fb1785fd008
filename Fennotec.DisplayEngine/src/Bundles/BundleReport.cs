using System;
using System.Collections.Generic;

namespace Fennotec.DisplayEngine.Bundles;

/// <summary>A warning gathered while opening or playing a bundle; playback continues.</summary>
public sealed class BundleReport
{
    public BundleReport(BundleReportCode code, string message)
    {
        Code = code;
        Message = message;
    }

    public BundleReportCode Code { get; }
    public string Message { get; }
    public string? ItemId { get; init; }
    public string? AssetPath { get; init; }
    public string? FieldPath { get; init; }
    public string? UnrecognizedValue { get; init; }
    public string? DefaultUsed { get; init; }
}

/// <summary>Why a bundle could not be opened at all.</summary>
public sealed class BundleError
{
    public BundleError(BundleErrorCode code, string message)
    {
        Code = code;
        Message = message;
    }

    public BundleErrorCode Code { get; }
    public string Message { get; }
    public string? Path { get; init; }

    /// <summary>The JSON path of the offending member, e.g. <c>$.items[3].id</c>.</summary>
    public string? JsonPath { get; init; }
    public Exception? Cause { get; init; }
    public int? RequiredReaderVersion { get; init; }
    public int? SupportedReaderVersion { get; init; }
    public BundleIntegrity? Integrity { get; init; }
}

/// <summary>An item that is declared in the manifest but cannot be played.</summary>
public sealed class BundleMissingItem
{
    public BundleMissingItem(string itemId, BundleReportCode code, string detail)
    {
        ItemId = itemId;
        Code = code;
        Detail = detail;
    }

    public string ItemId { get; }
    public BundleReportCode Code { get; }
    public string Detail { get; }
}

/// <summary>
/// Item-level facts of one open: what the manifest declared, what resolved and what is missing.
/// </summary>
public sealed class BundleIntegrity
{
    private readonly List<BundleMissingItem> _missing = new();

    public BundleIntegrity(int manifestItemCount)
    {
        ManifestItemCount = manifestItemCount;
    }

    public int ManifestItemCount { get; }
    public int PlayableCount { get; private set; }
    public IReadOnlyList<BundleMissingItem> Missing => _missing;

    public int UnsupportedMediaCount { get; internal set; }
    public int ExpectedOriginalCount { get; internal set; }
    public int ResolvedOriginalCount { get; internal set; }
    public long ExpectedAssetBytes { get; internal set; }
    public long ResolvedAssetBytes { get; internal set; }

    public int MissingOriginalCount => Math.Max(0, ExpectedOriginalCount - ResolvedOriginalCount);
    public bool OriginalsIncomplete => MissingOriginalCount > 0;

    internal void AddMissing(BundleMissingItem item) => _missing.Add(item);

    internal void CountPlayable() => PlayableCount++;

    /// <summary>An item that counted as playable lost its last still rung during playback.</summary>
    internal void DemotePlayable(BundleMissingItem item)
    {
        PlayableCount--;
        _missing.Add(item);
    }
}
