using System;
using System.Windows.Media;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// A named, colored label for organizing images and videos. Tags consist of
/// a name, hex color code (RGB or ARGB format), a stable ID,
/// and a pin flag. Can be pinned to the quick-access strip or assigned to
/// photos for filtering.
/// </summary>
public class Tag : IEquatable<Tag>
{
    /// <summary>
    /// Stable unique identifier. Generated once at creation and preserved across renames.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Display name. Not unique - two tags can have the same name with different Ids.
    /// Renaming does not change Id.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Color in hex format. Accepts RGB format "#FF0000" or ARGB format "#FFFF0000".
    /// </summary>
    public string ColorHex { get; set; }

    /// <summary>
    /// Whether the tag is pinned to the quick-access strip.
    /// </summary>
    public bool IsPinned { get; set; }

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Last modified timestamp.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Parameterless constructor for JSON deserialization.
    /// </summary>
    public Tag()
        : this(string.Empty, "#FF0000", false)
    {
    }

    /// <summary>
    /// Constructor for new tags. Generates a fresh Id - use the overload taking an Id
    /// when loading an existing tag from settings or the database.
    /// </summary>
    public Tag(string name, string colorHex = "#FF0000", bool isPinned = false)
    {
        // Each call mints a new Id, so two tags built from the same name are never equal.
        Id = Guid.NewGuid();
        Name = name;
        ColorHex = colorHex;
        IsPinned = isPinned;
        // Two separate Now reads, so CreatedAt and UpdatedAt can differ by a tick.
        CreatedAt = DateTime.Now;
        UpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// Constructor with explicit metadata and Id. Use when loading a tag from
    /// storage or applying sync updates.
    /// </summary>
    public Tag(Guid id, string name, string colorHex = "#FF0000", bool isPinned = false, DateTime? createdAt = null, DateTime? updatedAt = null)
    {
        Id = id;
        Name = name;
        ColorHex = colorHex;
        IsPinned = isPinned;
        // A missing timestamp becomes local Now rather than staying unset.
        CreatedAt = createdAt ?? DateTime.Now;
        UpdatedAt = updatedAt ?? DateTime.Now;
    }

    /// <summary>
    /// Get the System.Windows.Media.Color for this tag.
    /// Supports both RGB (#RRGGBB) and ARGB (#AARRGGBB) formats.
    /// </summary>
    public Color GetWpfColor()
    {
        try
        {
            // ColorConverter also accepts named colours such as "Blue" and short forms, not only
            // the two hex shapes listed above.
            return (Color)ColorConverter.ConvertFromString(ColorHex);
        }
        catch
        {
            // A null or unparseable ColorHex shows as red instead of throwing during rendering.
            return Colors.Red; // fallback only if String parsing fails
        }
    }

    /// <summary>
    /// Create a SolidColorBrush for UI rendering.
    /// </summary>
    public SolidColorBrush GetBrush()
    {
        return new SolidColorBrush(GetWpfColor());
    }

    /// <summary>
    /// Two tags are the same tag if they have the same Id. Name, color, and pinned state
    /// are metadata - a user renaming "work" to "Work" must not fork their image assignments.
    /// </summary>
    public bool Equals(Tag? other)
    {
        if (other is null) return false;
        // Identity is the Id alone, so a renamed or recoloured copy still matches in sets and
        // dictionaries.
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as Tag);
    }

    public override int GetHashCode()
    {
        // Hashes the same field Equals compares, keeping hash-based lookup consistent.
        return Id.GetHashCode();
    }
}
