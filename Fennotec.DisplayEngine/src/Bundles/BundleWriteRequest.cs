/*
 * Shapes passed in and out of bundle writing. The request gathers source files and folders, the
 * destination, content options, the player details and the optional encoder and video source.
 * Progress and report objects are immutable once built. The result is made only through Ok or
 * Failed; its counters and flags have internal setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleWriteReport
{
    public BundleWriteReport(BundleWriteReportCode code, string message)
    {
        Code = code;
        Message = message;
    }

    public BundleWriteReportCode Code { get; }
    public string Message { get; }
    public string? SourcePath { get; init; }

    /// <summary>
    /// Renders as "Code: Message", for example a code value followed by its text.
    /// </summary>
    public override string ToString() => $"{Code}: {Message}";
}

public sealed class BundleWriteProgress
{
    /// <summary>
    /// One snapshot of a phase with completed and total counts, plus the item being handled.
    /// </summary>
    public BundleWriteProgress(BundleWritePhase phase, int completed, int total, string currentItem)
    {
        Phase = phase;
        Completed = completed;
        Total = total;
        CurrentItem = currentItem;
    }

    public BundleWritePhase Phase { get; }
    public int Completed { get; }
    public int Total { get; }
    public string CurrentItem { get; }
}

public sealed class BundleWriteRequest
{
    /// <summary>
    /// These lists are get-only, so callers add to the existing instances rather than replacing
    /// them.
    /// </summary>
    public List<string> SourceFiles { get; } = new();
    public List<string> SourceFolders { get; } = new();
    public string DestinationDirectory { get; set; } = string.Empty;
    public string BundleFolderName { get; set; } = "Slideshow";
    public string? Title { get; set; }
    public BundleFlavor Flavor { get; set; }
    public bool? IncludeOriginals { get; set; }
    public bool IncludeVideos { get; set; } = true;
    public bool IncludeSourceNames { get; set; } = true;
    public bool EmitSha256 { get; set; } = true;
    public bool WriteReadme { get; set; } = true;
    public BundlePlaybackPreferences Playback { get; set; } = new();
    public BundleDisplayPreferences? Display { get; set; }
    public BundleBrandingRequest? Branding { get; set; }
    /// <summary>
    /// These defaults describe the player, with entry file "Play Slideshow.exe", version "0.0.0"
    /// and reader capability 1, until the caller sets other values.
    /// </summary>
    public string PlayerPlatform { get; set; } = "windows-x64";
    public string PlayerEntryFileName { get; set; } = "Play Slideshow.exe";
    public string PlayerVersion { get; set; } = "0.0.0";
    public int PlayerReaderCapabilityVersion { get; set; } = 1;
    public string? PlayerPayloadDirectory { get; set; }
    public string AppName { get; set; } = "Obdania";
    public string AppVersion { get; set; } = "1.0.0";
    public IBundleDerivativeEncoder? DerivativeEncoder { get; set; }
    public IBundleVideoSource? VideoSource { get; set; }
}

public sealed class BundleWriteResult
{
    private BundleWriteResult(
        string? bundlePath,
        BundleWriteErrorCode? errorCode,
        string? errorMessage,
        IReadOnlyList<BundleWriteReport> reports)
    {
        BundlePath = bundlePath;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        Reports = reports;
    }

    /// <summary>
    /// Success depends only on ErrorCode. Ok always passes a null code, and Failed always passes
    /// one, which also leaves BundlePath null.
    /// </summary>
    public bool Succeeded => ErrorCode == null;

    public string? BundlePath { get; internal set; }

    /// <summary>
    /// This takes the last path segment, so a BundlePath of "D:\Out\Slideshow" gives "Slideshow",
    /// and a null path gives null.
    /// </summary>
    public string? BundleFolderName => BundlePath != null ? System.IO.Path.GetFileName(BundlePath) : null;
    public bool ReplacedExistingBundle { get; internal set; }

    public BundleWriteErrorCode? ErrorCode { get; }
    public string? ErrorMessage { get; }
    public IReadOnlyList<BundleWriteReport> Reports { get; }

    public int ItemsWritten { get; internal set; }
    public int AssetFilesWritten { get; internal set; }
    public long AssetBytesWritten { get; internal set; }
    public int OriginalsWritten { get; internal set; }
    public long OriginalBytesWritten { get; internal set; }
    public long PlayerBytesWritten { get; internal set; }
    /// <summary>
    /// The total is computed on every read, not stored. For example, 1000 asset bytes, 500 original
    /// bytes and 200 player bytes give 1700.
    /// </summary>
    public long TotalBytesWritten => AssetBytesWritten + OriginalBytesWritten + PlayerBytesWritten;

    public int VideoPosterUnavailableCount { get; internal set; }
    public int VideoPosterFallbackCount { get; internal set; }
    public int AnimatedDowngradedCount { get; internal set; }
    public int UndecodableSourceCount { get; internal set; }
    public int DuplicateSourceCount { get; internal set; }

    public long? ShuffleSeed { get; internal set; }

    internal static BundleWriteResult Ok(string bundlePath, IReadOnlyList<BundleWriteReport> reports)
        => new(bundlePath, null, null, reports);

    internal static BundleWriteResult Failed(
        BundleWriteErrorCode code,
        string message,
        IReadOnlyList<BundleWriteReport>? reports = null)
        => new(null, code, message, reports ?? Array.Empty<BundleWriteReport>());
}
