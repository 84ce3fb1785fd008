/*
 * Drives LibraryScanner over a temporary folder tree through both ScanAsync and Scan. It checks
 * which files become items, their paths relative to the chosen folder, the photo and video counts,
 * and which chosen folders are reported missing. Paths are compared after ordinal sorting, so the
 * scan's own order is not asserted. OriginalIndex values are checked only as the set 0..n−1.
 */
using Fennotec.DisplayEngine.Models;
using Obdania.Services;
using Obdania.Tests.Bundles;

namespace Obdania.Tests.Shell;

public sealed class LibraryScannerTests : IDisposable
{
    private readonly TempFolder _root = new();

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// Expected paths are written with slashes and converted to the platform's separator before
    /// comparing.
    /// </summary>
    private static string Native(string relative) => relative.Replace('/', Path.DirectorySeparatorChar);

    private static string[] RelativePaths(LibraryScanResult result) =>
        result.Items.Select(i => i.RelativePath).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task PhotosAreFoundAtAnyDepthWhateverTheCaseOfTheirExtension()
    {
        _root.Write("a.jpg", 10);
        _root.Write("2024/June/B.JPG", 10);
        _root.Write("2024/c.Png", 10);
        _root.Write("2024/notes.txt", 10);
        _root.Write("clip.MOV", 10);

        // Extensions match in any case. The .txt file is ignored, and the .MOV is skipped with
        // videos off, giving 3 photos and 0 videos.
        var result = await LibraryScanner.ScanAsync([_root.Root], includeVideos: false);

        Assert.Equal(new[] { "2024/June/B.JPG", "2024/c.Png", "a.jpg" }.Select(Native), RelativePaths(result));
        Assert.Equal([0, 1, 2], result.Items.Select(i => i.OriginalIndex).Order());
        Assert.Equal((3, 0), (result.PhotoCount, result.VideoCount));
    }

    [Fact]
    public void AVideoIsTakenOnlyWhenVideosAreIncluded()
    {
        _root.Write("a.jpg", 10);
        _root.Write("clip.MOV", 10);

        var result = LibraryScanner.Scan([_root.Root], includeVideos: true);

        var video = Assert.Single(result.Items, i => i.IsVideo);
        // The .MOV file is classed as Tier1.
        Assert.Equal(("clip.MOV", VideoTier.Tier1), (video.RelativePath, video.VideoTier));
        Assert.Equal((1, 1), (result.PhotoCount, result.VideoCount));
    }

    [Fact]
    public void AMissingFolderIsReportedABlankOneIsNotAndTheOthersStillScan()
    {
        var missing = _root.PathOf("unplugged");
        _root.Write("photos/a.jpg", 10);

        // The absent folder appears in MissingFolders, but the whitespace entry is neither scanned
        // nor reported. Paths are relative to the folder they were found under, so photos/a.jpg
        // reads as a.jpg.
        var result = LibraryScanner.Scan([missing, "  ", _root.PathOf("photos")], includeVideos: true);

        Assert.Equal([missing], result.MissingFolders);
        Assert.Equal(["a.jpg"], RelativePaths(result));
    }

    [Fact]
    public void OverlappingFoldersGiveEachPhotoOnceNamedFromTheFirstFolder()
    {
        _root.Write("a.jpg", 10);
        _root.Write("sub/b.jpg", 10);

        // b.jpg lies under both roots but appears once, relative to the first root as sub/b.jpg.
        // Indexes stay 0 and 1, with no gap.
        var result = LibraryScanner.Scan([_root.Root, _root.PathOf("sub")], includeVideos: true);

        Assert.Equal(new[] { "a.jpg", "sub/b.jpg" }.Select(Native), RelativePaths(result));
        Assert.Equal([0, 1], result.Items.Select(i => i.OriginalIndex).Order());
    }

    [Fact]
    public void HiddenFilesAndFoldersAreSkippedButAHiddenChosenFolderIsScanned()
    {
        // A leading dot hides an entry on Linux; the attribute hides it on Windows.
        File.SetAttributes(_root.Write(".cover.jpg", 10), FileAttributes.Hidden);
        _root.Write(".albums/x.jpg", 10);
        // The folder itself is marked hidden as well, so both the Windows and Linux forms of
        // hiding apply.
        File.SetAttributes(_root.PathOf(".albums"), FileAttributes.Directory | FileAttributes.Hidden);
        _root.Write("a.jpg", 10);

        Assert.Equal(["a.jpg"], RelativePaths(LibraryScanner.Scan([_root.Root], includeVideos: true)));
        // Hiding is applied only to entries below a chosen folder; a chosen folder that is itself
        // hidden is still scanned.
        Assert.Equal(["x.jpg"], RelativePaths(LibraryScanner.Scan([_root.PathOf(".albums")], includeVideos: true)));
    }
}
