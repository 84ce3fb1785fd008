using System;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Junction model connecting one image to one tag. An image can have zero or more tags.
/// The image is identified by a hash of its absolute file path.
/// </summary>
public class ImageTag
{
    /// <summary>
    /// Stable hash of the absolute file path, used to identify the image in the database.
    /// Moving a file to a new folder changes this hash, which ties image metadata to
    /// the specific location on disk.
    /// </summary>
    public string ImagePathHash { get; set; }

    /// <summary>
    /// Original absolute file path, denormalized for convenient display and debugging.
    /// </summary>
    public string ImagePath { get; set; }

    /// <summary>
    /// Id of the tag this image is assigned to.
    /// Uses the GUID instead of the tag name so renaming a tag doesn't orphan its assignments.
    /// </summary>
    public Guid TagId { get; set; }

    /// <summary>
    /// When this junction was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Constructor that creates a junction record linking an image to a tag.
    /// The createdAt defaults to now if not provided.
    /// </summary>
    public ImageTag(string imagePathHash, string imagePath, Guid tagId, DateTime? createdAt = null)
    {
        // Arguments are stored as given; the hash is not recomputed from the path, so a mismatched
        // pair is kept as it is.
        ImagePathHash = imagePathHash;
        ImagePath = imagePath;
        TagId = tagId;
        CreatedAt = createdAt ?? DateTime.Now;
    }
}
