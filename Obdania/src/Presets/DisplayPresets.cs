using System.Linq;
using Fennotec.DisplayEngine.Models;

namespace Obdania.Presets;

/// <summary>
/// One named way of showing photos.
/// </summary>
public sealed class DisplayPreset
{
    /// <summary>The stable id a stored configuration refers to.</summary>
    public required string Id { get; init; }

    /// <summary>Plain words shown to the user.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Not used by Resolve; shown alongside Name.
    /// </summary>
    public required string Description { get; init; }
    public required SlideshowDisplayMode Mode { get; init; }
    public required CollageLayout Layout { get; init; }
    public required double PhotoSeconds { get; init; }
    public required bool CycleTiles { get; init; }
}

/// <summary>
/// The built-in presets.
/// </summary>
public static class PresetCatalog
{
    public const string DefaultId = "photo-wall";

    /// <summary>
    /// Resolves a stored id against the catalogue. An id the catalogue does
    /// not know resolves to the default rather than vanishing.
    /// </summary>
    public static DisplayPreset Resolve(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? All.First(p => p.Id == DefaultId);

    public static IReadOnlyList<DisplayPreset> All { get; } =
    [
        new()
        {
            // Must stay equal to DefaultId, or Resolve throws for every unknown id.
            Id = "photo-wall",
            Name = "Photo Wall",
            Description = "Many photos at once, drifting slowly. Nothing is cropped.",
            Mode = SlideshowDisplayMode.Collage,
            Layout = CollageLayout.Flow,
            PhotoSeconds = 8,
            CycleTiles = true,
        },
        new()
        {
            Id = "memory-table",
            Name = "Memory Table",
            Description = "Printed photos laid down one by one, as if on a table.",
            Mode = SlideshowDisplayMode.Collage,
            Layout = CollageLayout.Scatter,
            PhotoSeconds = 6,
            CycleTiles = false,
        },
        new()
        {
            Id = "classic",
            Name = "Classic",
            Description = "One photo at a time, full screen.",
            Mode = SlideshowDisplayMode.Standard,
            Layout = CollageLayout.Flow,
            PhotoSeconds = 8,
            CycleTiles = false,
        },
    ];
}
