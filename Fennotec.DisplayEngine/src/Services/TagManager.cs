/*
 * Keeps the user's tags, and the links between tags and image paths, in two observable
 * collections, each saved to its own JSON file in the roaming application-data folder. A single
 * lazily created instance loads both files when it is constructed. Every method that changes the
 * collections edits them first and then rewrites the affected file in full. A link is keyed by a
 * SHA-256 hash of the path plus the tag Id. Tags are kept with pinned ones first and then ordered
 * by name.
 */
using System.Collections.ObjectModel;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

public partial class TagManager : ObservableObject
{
    private static TagManager? _instance;
    /// <summary>
    /// Created on first read, and that first access creates the data folder and reads both JSON
    /// files.
    /// </summary>
    public static TagManager Instance => _instance ??= new TagManager();

    private readonly string _tagsFile;
    private readonly string _imageTagsFile;

    /// <summary>
    /// The ObservableProperty attribute generates public Tags and ImageTags properties from these
    /// fields, and assigning a new collection through them raises change notification, as the load
    /// methods do.
    /// </summary>
    [ObservableProperty] ObservableCollection<Tag> tags = new();
    [ObservableProperty] ObservableCollection<ImageTag> imageTags = new();

    /// <summary>
    /// If a file is missing or fails to read or parse, the empty collections from the field
    /// initializers stay in place.
    /// </summary>
    private TagManager()
    {
        string dataPath = EngineServices.RoamingAppDataPath();
        Directory.CreateDirectory(dataPath);
        _tagsFile = Path.Combine(dataPath, "tags.json");
        _imageTagsFile = Path.Combine(dataPath, "imageTags.json");

        LoadTags();
        LoadImageTags();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the path exactly as given, so paths differing only in case give
    /// different keys; the 32 dash-separated byte pairs become a 64-character lower-case hex
    /// string.
    /// </summary>
    public string HashImagePath(string path)
    {
        using var sha = SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(path);
        var hash = sha.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }

    private void LoadTags()
    {
        try
        {
            if (File.Exists(_tagsFile))
            {
                var json = File.ReadAllText(_tagsFile);
                var loadedTags = JsonSerializer.Deserialize<List<Tag>>(json) ?? new();
                // Ordering on !IsPinned puts pinned tags first because false sorts before true,
                // matching SortTags.
                Tags = new ObservableCollection<Tag>(loadedTags.OrderBy(t => !t.IsPinned).ThenBy(t => t.Name));
            }
        }
        catch (Exception)
        {
            // Fallback to empty if corrupted
        }
    }

    private void LoadImageTags()
    {
        try
        {
            if (File.Exists(_imageTagsFile))
            {
                var json = File.ReadAllText(_imageTagsFile);
                var loaded = JsonSerializer.Deserialize<List<ImageTag>>(json) ?? new();
                ImageTags = new ObservableCollection<ImageTag>(loaded);
            }
        }
        catch (Exception)
        {
            // Fallback to empty if corrupted
        }
    }

    private void SaveTags()
    {
        try
        {
            // On failure the user sees a message box and the in-memory collection keeps the
            // unsaved change.
            var json = JsonSerializer.Serialize(Tags.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_tagsFile, json);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Failed to save tags: {ex.Message}", "Save Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void SaveImageTags()
    {
        try
        {
            var json = JsonSerializer.Serialize(ImageTags.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_imageTagsFile, json);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Failed to save image tags: {ex.Message}", "Save Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Analytics receive only the pinned flag, not the name or color.
    /// </summary>
    public Tag CreateTag(string name, string colorHex = "#FF0000", bool isPinned = false)
    {
        var tag = new Tag(name, colorHex, isPinned);
        Tags.Add(tag);
        SortTags();
        SaveTags();
        EngineServices.Analytics.Track("tag_created", new Dictionary<string, object?> { ["is_pinned"] = isPinned });
        return tag;
    }

    public void UpdateTag(Tag tag)
    {
        // Matches by Id, so a different instance with the same Id replaces the stored one in place
        // before re-sorting; an unknown Id changes and saves nothing.
        var existing = Tags.FirstOrDefault(t => t.Id == tag.Id);
        if (existing != null)
        {
            int index = Tags.IndexOf(existing);
            Tags[index] = tag;
            SortTags();
            SaveTags();
        }
    }

    public void DeleteTag(Tag tag)
    {
        Tags.Remove(tag);
        // Links are collected into a list first because removing from ImageTags while enumerating
        // it would throw.
        var imageTagsToRemove = ImageTags.Where(it => it.TagId == tag.Id).ToList();
        foreach (var it in imageTagsToRemove)
        {
            ImageTags.Remove(it);
        }
        SaveTags();
        SaveImageTags();
    }

    public void AssignTagToImage(string imagePath, Tag tag)
    {
        var hash = HashImagePath(imagePath);
        // If this hash and tag Id pair already exists, the call does nothing, saves nothing and
        // tracks nothing.
        var existing = ImageTags.FirstOrDefault(it => it.ImagePathHash == hash && it.TagId == tag.Id);
        if (existing == null)
        {
            var imageTag = new ImageTag(hash, imagePath, tag.Id);
            ImageTags.Add(imageTag);
            SaveImageTags();

            // Track tag assignment
            var assignedCount = ImageTags.Count(it => it.TagId == tag.Id);
            // The count is taken after the add, so the first image given a tag reports an
            // image_count of 1.
            EngineServices.Analytics.Track("tag_assigned_to_image", new Dictionary<string, object?> { ["image_count"] = assignedCount });
        }
    }

    public void RemoveTagFromImage(string imagePath, Tag tag)
    {
        var hash = HashImagePath(imagePath);
        var existing = ImageTags.FirstOrDefault(it => it.ImagePathHash == hash && it.TagId == tag.Id);
        if (existing != null)
        {
            ImageTags.Remove(existing);
            SaveImageTags();

            // Track tag removal
            var assignedCount = ImageTags.Count(it => it.TagId == tag.Id);
            // Counted after removal, so removing the last image for a tag reports 0.
            EngineServices.Analytics.Track("tag_removed_from_image", new Dictionary<string, object?> { ["image_count"] = assignedCount });
        }
    }

    public List<Tag> GetTagsForImage(string imagePath)
    {
        var hash = HashImagePath(imagePath);
        // This query is lazy and runs again for each tag checked below; results follow the order
        // of Tags, not of assignment.
        var tagIds = ImageTags.Where(it => it.ImagePathHash == hash).Select(it => it.TagId);
        return Tags.Where(t => tagIds.Contains(t.Id)).ToList();
    }

    public int GetImageCountForTag(Tag tag)
    {
        return ImageTags.Count(it => it.TagId == tag.Id);
    }

    public List<string> GetImagePathsForTag(Tag tag)
    {
        return ImageTags.Where(it => it.TagId == tag.Id).Select(it => it.ImagePath).ToList();
    }

    /// <summary>
    /// Both files are overwritten with empty lists and nothing is kept aside first.
    /// </summary>
    public void NukeAllTags()
    {
        Tags.Clear();
        ImageTags.Clear();
        SaveTags();
        SaveImageTags();
    }

    /// <summary>
    /// Rebuilds the same collection instance rather than replacing it, so bindings to Tags keep
    /// their reference; pinned "Zoo" with unpinned "Bird" and "Apple" comes out as Zoo, Apple,
    /// Bird.
    /// </summary>
    private void SortTags()
    {
        var sorted = Tags.OrderBy(t => !t.IsPinned).ThenBy(t => t.Name).ToList();
        Tags.Clear();
        foreach (var tag in sorted)
        {
            Tags.Add(tag);
        }
    }

    // Export/Import functionality
    public void ExportTags(string filePath)
    {
        try
        {
            // ImportTags looks up the Tags and ImageTags names written here; Version is written
            // but not read back.
            var exportData = new
            {
                Version = 1,
                ExportDate = DateTime.Now,
                Tags = Tags.ToList(),
                ImageTags = ImageTags.ToList()
            };
            var json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            // Only the message of the failure is carried into the new exception.
            throw new Exception($"Failed to export tags: {ex.Message}");
        }
    }

    public void ImportTags(string filePath, bool merge = false)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            using var data = JsonDocument.Parse(json);

            var root = data.RootElement;

            // Both sections are read before anything is cleared, so a section that fails to read
            // leaves the existing tags as they were.
            List<Tag>? importedTags = root.TryGetProperty("Tags", out var tagsElement)
                ? JsonSerializer.Deserialize<List<Tag>>(tagsElement.GetRawText()) ?? new()
                : null;
            // A missing section gives null, which leaves that collection untouched when merging
            // and empty otherwise.
            List<ImageTag>? importedImageTags = root.TryGetProperty("ImageTags", out var imageTagsElement)
                ? JsonSerializer.Deserialize<List<ImageTag>>(imageTagsElement.GetRawText()) ?? new()
                : null;

            // Clear existing data if not merging
            if (!merge)
            {
                Tags.Clear();
                ImageTags.Clear();
            }

            // Import tags
            if (importedTags is not null)
            {
                foreach (var tag in importedTags)
                {
                    // Duplicates by Id are skipped against existing tags and against earlier
                    // entries in the same file, so the first one seen wins.
                    if (!Tags.Any(t => t.Id == tag.Id))
                    {
                        Tags.Add(tag);
                    }
                }
            }

            // Import image tags
            if (importedImageTags is not null)
            {
                foreach (var imageTag in importedImageTags)
                {
                    // Links are deduplicated on path hash plus tag Id, and they are added even
                    // when their tag Id matches no tag.
                    if (!ImageTags.Any(it => it.ImagePathHash == imageTag.ImagePathHash && it.TagId == imageTag.TagId))
                    {
                        ImageTags.Add(imageTag);
                    }
                }
            }

            // Imported tags are appended in file order, so they are sorted before saving.
            SortTags();
            SaveTags();
            SaveImageTags();
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to import tags: {ex.Message}");
        }
    }
}
