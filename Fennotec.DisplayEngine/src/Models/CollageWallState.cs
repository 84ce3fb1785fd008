using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// What one collage half is showing: which layout, its current cell contents,
/// the flow columns that region of the pool was seeded into, and the cards on
/// its scatter layer.
/// </summary>
public sealed class CollageWallState
{
    /// <summary>Which collage this half is showing. Collage is a family, and its
    /// members swap here without anything else on the stage moving.</summary>
    public CollageLayout Layout { get; init; }

    /// <summary>This state's cells, index = slot.</summary>
    public List<ImageItem> Slots { get; init; } = new();

    /// <summary>The width the flow was seeded against.</summary>
    public double FlowSeededWidth { get; init; }

    /// <summary>The column the pool was seeded into, for resetting without
    /// remeasuring.</summary>
    public List<int> FlowColumnOf { get; init; } = new();

    /// <summary>Aspect each card is set in, rebuilt with the columns.</summary>
    public Dictionary<Guid, double> FlowAspect { get; init; } = new();

    /// <summary>The height the flow was seeded against.</summary>
    public double FlowSeededHeight { get; init; }

    /// <summary>The column count the flow was seeded with.</summary>
    public int FlowSeededColumns { get; init; }

    /// <summary>The flow orientation this state was seeded for.</summary>
    public FlowOrientation FlowOrientation { get; init; }

    /// <summary>The cards on the scatter layer, front last.</summary>
    public List<CollageDrop> Drops { get; init; } = new();

    /// <summary>
    /// True when everything this state references exists in the pool.
    ///
    /// A half left holding an image that has since left the pool would keep
    /// showing it, so such a state has to be rebuilt rather than reused.
    /// </summary>
    public bool FitsPool(IReadOnlyList<ImageItem> pool)
    {
        // Building a set makes the check linear in pool size plus references, instead of a pool
        // scan for each slot.
        var ids = new HashSet<Guid>();
        foreach (var item in pool) ids.Add(item.Id);

        // An empty state with no slots and no drops always fits, even an empty pool.
        foreach (var slot in Slots) if (!ids.Contains(slot.Id)) return false;
        // Dropped cards count too, since a card whose image has left the pool would keep drawing
        // it.
        foreach (var drop in Drops) if (!ids.Contains(drop.Item.Id)) return false;
        return true;
    }

    /// <summary>Which variation the tiles had shuffled to in this state, so
    /// restoring a wall puts the flow back the way it was.</summary>
    public int VariantIndex { get; init; }

    /// <summary>The pool version this state was built against.</summary>
    public int PoolGeneration { get; init; }
}
