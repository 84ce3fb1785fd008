using CommunityToolkit.Mvvm.ComponentModel;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// The engine's output side of the collage: it publishes what the collage is showing,
/// so a window nowhere near the engine can draw it.
///
/// Publishing is a call the engine makes after it has applied something itself, and the
/// surfaces read one folded picture instead of watching a state and redrawing.
/// </summary>
public partial class CollageCoordinator : ObservableObject {
    /// <summary>What this side is showing, if anything -- set by <see cref="Publish"/>, and
    /// cleared by <see cref="Clear"/>.</summary>
    [ObservableProperty] private CollageBroadcast? _mirror;

    /// <summary>
    /// Monotonic, so a picture arriving twice folds once.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Each call makes a new picture with a new number, so publishing the same slots twice still
    /// counts as two pictures.
    /// </summary>
    public void Publish(CollageLayout layout,
                       List<ImageItem> slots,
                       List<CollageDrop> drops,
                       int variantIndex,
                       CollageMutationKind kind) {
        // Counting starts at 1 for the first picture, so 0 stays the value for a picture that
        // carries no number.
        _seq++;
        Mirror = new CollageBroadcast {
            Layout = layout,
            Slots = new List<ImageItem>(slots),
            Drops = new List<CollageDrop>(drops),
            VariantIndex = variantIndex,
            Kind = kind,
            Seq = _seq,
        };
    }

    /// <summary>
    /// The counter is not reset, so a picture published after a clear still numbers above every
    /// earlier one.
    /// </summary>
    public void Clear() {
        // The guard stops a change notification from firing when there is already nothing showing.
        if (Mirror is not null) Mirror = null;
    }
}
