using Fennotec.DisplayEngine.Models;
using Obdania.Presets;

namespace Obdania.Services;

/// <summary>The engine side of a wall, as <see cref="PlaybackController"/> drives it.</summary>
public interface ISlideshowSession
{
    /// <summary>How many engine windows are showing now.</summary>
    int LiveCount { get; }

    event Action? LiveCountChanged;

    /// <summary>Starts the wall and returns how many screens started.</summary>
    int Start(IReadOnlyList<ImageItem> items, EnginePlan plan);

    void StopAll();
}
