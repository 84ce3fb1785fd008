namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// What the Media Foundation probe reads from a video's first streams: length, frame size and the
/// short codec names (null where the subtype is not known).
/// </summary>
public sealed record VideoStreamProbe(
    double DurationSeconds,
    int Width,
    int Height,
    string? VideoCodec,
    string? AudioCodec,
    bool HasAudio);
