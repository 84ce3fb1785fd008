namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Ordering for the walls scatter layer. Pure on purpose: the deck is a plain
/// list, and these are the only movements it makes -- append-and-trim on a drop,
/// move-to-top on a grab. Keeping it here is what makes that ordering testable
/// without standing up the stage.
/// </summary>
public static class ScatterDeck
{
    /// <summary>
    /// Adds a drop on top, then trims the oldest off the bottom past <paramref name="max"/>.
    /// Returns the evicted drop, or null if nothing fell off -- so the caller can drop
    /// its own state for it too.
    /// </summary>
    public static CollageDrop AppendAndTrim(
        List<CollageDrop> drops, CollageDrop drop, int max)
    {
        // The end of the list is the top of the deck, the card drawn last and shown in front.
        drops.Add(drop);
        // Only one card is removed per call, so a list already more than one over max stays over.
        // A max of 0 evicts the card that was just added.
        if (drops.Count <= max) return null;
        var evicted = drops[0];
        drops.RemoveAt(0);
        return evicted;
    }

    /// <summary>
    /// Moves one drop to the top of the deck -- the grabbed card, raised the way a
    /// touch display raises whatever is under the operator's hand. No-op on an id
    /// that's already on top or unknown.
    /// </summary>
    public static void Raise(List<CollageDrop> drops, Guid id)
    {
        var index = drops.FindIndex(d => d.Id == id);
        // Moving the top card would leave the list unchanged, so it returns early.
        if (index < 0 || index == drops.Count - 1) return;
        var drop = drops[index];
        drops.RemoveAt(index);
        drops.Add(drop);
    }

    /// <summary>
    /// Lifts the top card out of the deck to start dragging it, and hands it back.
    /// Null when the deck is empty.
    /// </summary>
    public static CollageDrop LiftTop(List<CollageDrop> drops)
    {
        if (drops.Count == 0) return null;
        // The card is removed from the deck, so during a drag it is held only by the caller.
        var drop = drops[^1];
        drops.RemoveAt(drops.Count - 1);
        return drop;
    }
}
