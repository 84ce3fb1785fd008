using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;

namespace Obdania.Presets;

/// <summary>
/// Everything one launch hands to the engine, resolved from the chosen preset
/// and the shell's config.
/// </summary>
public sealed record EnginePlan(
    SlideshowDisplayMode Mode,
    CollageLayout Layout,
    double PhotoSeconds,
    bool CycleTiles,
    bool IncludeVideos,
    bool UseEveryScreen)
{
    /// <summary>
    /// Echoed back as the resolved catalogue id, so an unknown or stale id in config reports the
    /// preset actually played.
    /// </summary>
    public required string PresetId { get; init; }

    public PhotoOrder Order { get; init; }

    public double TransitionSeconds { get; init; } = PresetMapper.DefaultTransitionSeconds;

    public TransitionStyle Transition { get; init; } = PresetMapper.DefaultTransition;

    /// <summary>
    /// Defaults to true; Plan always overwrites it from config.
    /// </summary>
    public bool PreventSamePhotoOnTwoScreens { get; init; } = true;
}
