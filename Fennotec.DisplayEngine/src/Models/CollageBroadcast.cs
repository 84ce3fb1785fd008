using System.Diagnostics.CodeAnalysis;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// What the walls collage is showing right now, as seen from outside the
/// process that decided it: the layout, the cells (by <see cref="ImageItem"/>,
/// which carries its own stable Id, so identity survives the hop), and
/// the cards the operator has dropped.
/// </summary>
public sealed class CollageBroadcast {
    /// <summary>
    /// The receiver draws this picture from these fields; nothing here points back at the sender's
    /// live state.
    /// </summary>
    public CollageLayout Layout { get; init; }
    public List<ImageItem> Slots { get; init; } = new();

    /// <summary>The shared flow's variation, riding beside the picture the rail is
    /// built for: its slots and this index have to arrive together to show together.</summary>
    public int VariantIndex { get; init; }

    /// <summary>Part of the picture, not incidental: two kinds with the same slots
    /// and order are different transitions, so identity has to carry it or the
    /// consumer half can't tell which one it's receiving.</summary>
    public CollageMutationKind Kind { get; init; }

    /// <summary>A monotonically increasing counter completing the picture's
    /// identity, so a receiver that holds a picture can tell a new one from a
    /// repeat it has already seen. Slots and order can't do that on their own --
    /// a reshuffle whose flow replays the same arrangement names a picture
    /// identical to the one on screen. Defaults to 0, so a picture that doesn't
    /// carry one still decodes.</summary>
    public int Seq { get; init; }

    /// <summary>
    /// Front last, the same order as the scatter deck.
    /// </summary>
    public List<CollageDrop> Drops { get; init; } = new();
}
