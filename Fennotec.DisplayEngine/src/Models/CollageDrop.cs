using System.Windows;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// A card dropped onto the wall: an image the operator dragged out of the
/// strip. <see cref="Unit"/> is a fraction of the stage (0..1), the only form
/// portable between screens. <see cref="Id"/> is the drop's own identity, separate
/// from <see cref="ImageItem.Id"/>, which names the source image.
/// </summary>
/// <remarks>
/// A class with identity equality, not a positional record.
/// </remarks>
public sealed class CollageDrop : IEquatable<CollageDrop> {
    /// <summary>
    /// A fresh id is made for every drop, unless an initializer supplies one to keep an existing
    /// identity, for example when decoding.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Never null once constructed normally; FitsPool reads Item.Id without a check.
    /// </summary>
    public ImageItem Item { get; init; } = null!;
    /// <summary>Top-left corner, as a fraction of the stage size.</summary>
    public Point Unit { get; init; }
    public double Rotation { get; init; }
    /// <summary>
    /// No range is enforced on scale or rotation here.
    /// </summary>
    public double Scale { get; init; }

    /// <summary>Equality is the drop's client identity -- two cards holding the same
    /// image stay distinct: the same <see cref="ImageItem"/> can be dropped more
    /// than once.</summary>
    public bool Equals(CollageDrop? other) => other is not null && Id == other.Id;
    /// <summary>
    /// Any object that is not a CollageDrop compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as CollageDrop);
    /// <summary>
    /// The hash matches Equals: both use only Id, so drops work as dictionary and set keys however
    /// their other fields differ.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
