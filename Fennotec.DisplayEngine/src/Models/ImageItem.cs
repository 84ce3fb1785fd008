/*
 * Describes one slideshow media entry: its local path, an optional cloud origin and metadata, and
 * its media kind. Small holder types carry the cloud link and the descriptive metadata. ImageItem
 * equality and hashing rest only on a Guid generated per instance, so items can sit in sets and
 * dictionaries even though their other fields are mutable.
 */
namespace Fennotec.DisplayEngine.Models;

public class ImageItem : IEquatable<ImageItem>
{
    /// <summary>
    /// A new Guid is made for each constructed item, so two items built from the same file path are
    /// still unequal.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string FilePath { get; init; }
    public string RelativePath { get; set; } = string.Empty;
    public int OriginalIndex { get; set; }
    public bool IsAnimated { get; set; }
    public AnimationType AnimationType { get; set; }
    public MediaType MediaType { get; set; } = MediaType.Image;
    public VideoTier? VideoTier { get; set; }
    public CloudSource CloudSource { get; set; }
    public ImageMetadata Metadata { get; set; }
    /// <summary>
    /// Cloud-based means only that a CloudSource object is attached, whatever its contents.
    /// </summary>
    public bool IsCloudBased => CloudSource != null;
    public bool IsVideo => MediaType == MediaType.Video;
    /// <summary>
    /// Prefers the metadata name; without metadata it falls back to the file name taken from
    /// FilePath.
    /// </summary>
    public string DisplayName => Metadata != null ? Metadata.Name : Path.GetFileName(FilePath);
    public string FolderName
    {
        get
        {
            // Gives the immediate parent folder's name: for C:\Photos\Trip\a.jpg the directory is
            // C:\Photos\Trip, giving Trip. A bare file name or a null path yields an empty or null
            // directory, and so an empty result.
            var directory = Path.GetDirectoryName(FilePath);
            return string.IsNullOrEmpty(directory) ? string.Empty : Path.GetFileName(directory);
        }
    }

    public ImageItem(string filePath, 
                    string relativePath = "", 
                    int originalIndex = 0,
                    bool isAnimated = false,
                    AnimationType animationType = AnimationType.None,
                    CloudSource cloudSource = null,
                    ImageMetadata metadata = null,
                    MediaType mediaType = MediaType.Image,
                    VideoTier? videoTier = null)
    {
        FilePath = filePath;
        RelativePath = relativePath;
        OriginalIndex = originalIndex;
        IsAnimated = isAnimated;
        AnimationType = animationType;
        CloudSource = cloudSource;
        Metadata = metadata;
        MediaType = mediaType;
        VideoTier = videoTier;
    }

    public bool Equals(ImageItem other)
    {
        // No == operator is defined on this class, so this is a reference null check.
        if (other == null)
            return false;
        return Id == other.Id;
    }

    public override bool Equals(object obj) => Equals(obj as ImageItem);
    public override int GetHashCode() => Id.GetHashCode();
}

public class CloudSource
{
    public CloudProviderType Provider { get; set; }
    public string AccountId { get; set; }
    public string ImageId { get; set; }
    public string ThumbnailUrl { get; set; }
    public string CachedThumbnailPath { get; set; }

    public CloudSource(CloudProviderType provider, string accountId, string imageId, 
                      string thumbnailUrl = null, string cachedThumbnailPath = null)
    {
        Provider = provider;
        AccountId = accountId;
        ImageId = imageId;
        ThumbnailUrl = thumbnailUrl;
        CachedThumbnailPath = cachedThumbnailPath;
    }
}

public class ImageMetadata
{
    public string Name { get; set; }
    public DateTime? DateTaken { get; set; }
    public long? FileSize { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }

    public ImageMetadata(string name)
    {
        Name = name;
    }
}
