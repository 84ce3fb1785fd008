namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Undo history of slot swaps on the wall, grouped in batches and bounded to
/// <see cref="Depth"/> batches, the oldest dropped first.
/// </summary>
public sealed class CollageWallHistory
{
    /// <summary>
    /// Oldest batch first; the last batch is the one that swaps are recorded into.
    /// </summary>
    private readonly List<List<CollageSlotSwap>> _batches = new();

    public CollageWallHistory(int depth = 8)
    {
        // A depth below 1 is raised to 1, so a batch that was just begun is never trimmed away at
        // once.
        Depth = Math.Max(1, depth);
    }

    public int Depth { get; }

    public IReadOnlyList<IReadOnlyList<CollageSlotSwap>> Batches => _batches;

    public void BeginBatch()
    {
        _batches.Add(new List<CollageSlotSwap>());
        // Starting a new batch can push out the oldest ones, even if the new batch stays empty.
        if (_batches.Count > Depth)
            _batches.RemoveRange(0, _batches.Count - Depth);
    }

    public void Record(CollageSlotSwap swap)
    {
        // A swap recorded with no open batch opens one, so the swap is never lost.
        if (_batches.Count == 0) BeginBatch();
        _batches[^1].Add(swap);
    }

    public void Clear() => _batches.Clear();

    /// <summary>Drops every swap touching an image <paramref name="keep"/> rejects, then any
    /// batch left empty.</summary>
    public void Retain(Func<ImageItem, bool> keep)
    {
        // Swaps whose image has left the pool cannot be undone to a valid picture, so they are
        // dropped before any undo sees them.
        foreach (var batch in _batches)
            batch.RemoveAll(s => !keep(s.Outgoing) || !keep(s.Incoming));
        _batches.RemoveAll(b => b.Count == 0);
    }

    /// <summary>
    /// Pops the newest non-empty batch and returns the swaps in it that still apply to
    /// <paramref name="slots"/> (the slot still holds the incoming image), newest first.
    /// Null when there is nothing to undo.
    /// </summary>
    public List<CollageSlotSwap>? Undo(IReadOnlyList<ImageItem> slots)
    {
        // Empty batches are popped and skipped, so an undo always reaches the newest batch that
        // holds swaps.
        while (_batches.Count > 0)
        {
            var batch = _batches[^1];
            _batches.RemoveAt(_batches.Count - 1);
            if (batch.Count == 0) continue;

            // Undo works on a copy, so the caller's slots are not changed; the caller applies the
            // returned swaps itself.
            var working = new List<ImageItem>(slots);
            var undone = new List<CollageSlotSwap>();
            // Walking newest to oldest lets a slot swapped twice in one batch unwind in order. For
            // example, A→B then B→C undoes C→B and then B→A.
            for (var i = batch.Count - 1; i >= 0; i--)
            {
                var swap = batch[i];
                // A swap is skipped if its slot is out of range or was changed since, but the
                // batch is still used up, so the result can be an empty list, which is not null.
                if (swap.Slot < working.Count && working[swap.Slot].Id == swap.Incoming.Id)
                {
                    working[swap.Slot] = swap.Outgoing;
                    undone.Add(swap);
                }
            }
            return undone;
        }
        return null;
    }
}
