/*
 * Gathers what bundling needs from a video: its stream details and a poster frame. The poster is
 * first requested at the extractor's default timestamp and then at 0.5 seconds. The outcome
 * records which attempt produced a frame, or that neither did. A separate helper turns a file
 * extension into a container name.
 */
using System;
using System.IO;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;

namespace Fennotec.DisplayEngine.Bundles;

public sealed class BundleVideoInspection
{
    public BundleVideoInspection(BundlePosterOutcome outcome, System.Windows.Media.Imaging.BitmapSource? poster)
    {
        Outcome = outcome;
        Poster = poster;
    }

    public BundlePosterOutcome Outcome { get; }
    public System.Windows.Media.Imaging.BitmapSource? Poster { get; }

    public double? DurationSeconds { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? VideoCodec { get; init; }
    public string? AudioCodec { get; init; }
    public bool HasAudio { get; init; }
}

// Poster from the extractor's default timestamp, falling back to 0.5s; stream details from the probe.
public sealed class MediaFoundationVideoSource : IBundleVideoSource
{
    public const double FallbackTimestampSeconds = 0.5;

    /// <summary>
    /// One shared instance, exposed for callers that need an IBundleVideoSource.
    /// </summary>
    public static MediaFoundationVideoSource Instance { get; } = new();

    public BundleVideoInspection Inspect(string videoPath)
    {
        var probe = VideoPreviewFrameExtractor.ProbeStreams(videoPath);
        // The tier is picked from the file extension and passed unchanged to both extraction
        // attempts.
        var tier = Fennotec.DisplayEngine.Models.VideoExtensions.TierFor(Path.GetExtension(videoPath));
        var extractor = VideoPreviewFrameExtractor.Shared;

        // A null timestamp requests the extractor's default position, which counts as the primary
        // outcome when it yields a frame.
        var poster = extractor.TryExtractPosterFrame(videoPath, tier, null);
        BundlePosterOutcome outcome = BundlePosterOutcome.PrimaryTimestamp;
        if (poster == null)
        {
            poster = extractor.TryExtractPosterFrame(videoPath, tier, FallbackTimestampSeconds);
            // With a second null frame the outcome is Unavailable and Poster stays null.
            outcome = poster != null ? BundlePosterOutcome.FallbackTimestamp : BundlePosterOutcome.Unavailable;
        }

        // When the probe returns null, every stream detail is null and HasAudio is false, while
        // the poster outcome still stands.
        return new BundleVideoInspection(outcome, poster)
        {
            DurationSeconds = probe?.DurationSeconds,
            Width = probe?.Width,
            Height = probe?.Height,
            VideoCodec = probe?.VideoCodec,
            AudioCodec = probe?.AudioCodec,
            HasAudio = probe?.HasAudio == true
        };
    }
}

public static class BundleContainers
{
    public const string UnknownCodec = "unknown";
    public const string NoAudio = "none";

    public static string FromExtension(string path)
    {
        // The extension loses its dot and is lowercased, so "clip.MP4" gives "mp4". No extension
        // gives "unknown", "qt" maps to "mov", "3gpp" maps to "3gp", and anything else passes
        // through unchanged.
        string ext = System.IO.Path.GetExtension(path)?.TrimStart('.').ToLowerInvariant() ?? string.Empty;
        return ext switch
        {
            "" => UnknownCodec,
            "qt" => "mov",
            "3gpp" => "3gp",
            _ => ext
        };
    }
}
