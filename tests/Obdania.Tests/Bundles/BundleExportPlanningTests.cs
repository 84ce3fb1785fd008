using Fennotec.DisplayEngine.Bundles;
using Obdania.Services.Bundles;

namespace Obdania.Tests.Bundles;

/// <summary>
/// The parts of an export the shell runs before and around the write: the estimate, the destination
/// and its capacity, the folder name, and the write's refusals before any item is touched.
/// </summary>
public class BundleExportPlanningTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void EstimateCountsTheMediaTheWriterWouldCollectWithOriginalsAndPlayer()
    {
        _temp.Write("photos/a.jpg", 100);
        _temp.Write("photos/sub/b.PNG", 50);
        _temp.Write("photos/notes.txt", 10);
        _temp.Write("photos/clip.mp4", 1000);
        _temp.Write("payload/Play Slideshow.exe", 200);
        _temp.Write("payload/runtime/x.dll", 100);
        var request = new BundleWriteRequest { Flavor = BundleFlavor.WithPlayer, PlayerPayloadDirectory = _temp.PathOf("payload") };
        request.SourceFolders.Add(_temp.PathOf("photos"));

        var estimate = BundleSizeEstimator.Estimate(request);

        Assert.Equal(2, estimate.ImageCount);
        Assert.Equal(1, estimate.VideoCount);
        Assert.Equal(1000, estimate.VideoBytes);
        // 100 + 50 + 1000. The text file is not collected, while the upper-case .PNG in a
        // subfolder is.
        Assert.Equal(1150, estimate.OriginalBytes);
        // The payload folder, plus its launcher that the writer copies again to the bundle root;
        // the shell's estimate (a list and the payload folder) counts it the same way.
        Assert.Equal(500, estimate.PlayerBytes);
        Assert.Equal(500, BundleSizeEstimator.Estimate(Array.Empty<string>(), true, _temp.PathOf("payload")).PlayerBytes);
        // A flat 276,000 bytes per collected item, whatever its size: two images and one video
        // make 3.
        Assert.Equal(3 * 276_000, estimate.DerivativeBytes);
    }

    [Fact]
    public void CapacityPassesAWritableFolderAndBlocksAMissingOne()
    {
        _temp.Write("photos/a.jpg", 100);
        // This overload takes a plain file list and the originals flag instead of a request.
        var estimate = BundleSizeEstimator.Estimate(new[] { _temp.PathOf("photos/a.jpg") }, includeOriginals: true);

        var writable = BundleDestination.Inspect(_temp.Root);
        var missing = BundleDestination.Inspect(_temp.PathOf("not-there"));
        var fits = BundleExportCapacity.Evaluate(estimate, writable, false);
        var blocked = BundleExportCapacity.Evaluate(estimate, missing, false);

        Assert.True(writable.Exists && writable.IsWritable);
        // A folder that does not exist counts as neither existing nor writable. That blocks the
        // export, and Text carries the reason.
        Assert.False(missing.Exists || missing.IsWritable);
        Assert.Equal(ExportCapacitySeverity.Ok, fits.Severity);
        Assert.True(fits.CanExport);
        Assert.Empty(fits.Messages);
        Assert.Equal(ExportCapacitySeverity.Blocked, blocked.Severity);
        Assert.False(blocked.CanExport);
        Assert.NotEmpty(blocked.Text);
    }

    [Fact]
    public void AnEarlierBundleIsReplacedButAFolderOfTheUsersIsWalkedPast()
    {
        // A folder holding a bundle.json whose format is "obdania.bundle" is taken as an earlier
        // bundle and reused under the same name.
        _temp.Write("stick/Service/media/full/x.jpg", 10);
        File.WriteAllText(_temp.PathOf("stick/Service/bundle.json"), "{ \"format\": \"obdania.bundle\" }");
        // Same name, but its bundle.json declares another format, so it is the user's folder and
        // the next free name, "Service 2", is chosen.
        _temp.Write("drive/Service/letter.docx", 10);
        File.WriteAllText(_temp.PathOf("drive/Service/bundle.json"), "{ \"format\": \"something.else\" }");

        Assert.Equal("Service", BundleWriter.ResolveBundleFolderName(_temp.PathOf("stick"), "Service"));
        Assert.Equal("Service 2", BundleWriter.ResolveBundleFolderName(_temp.PathOf("drive"), "Service"));
    }

    [Theory]
    [InlineData("blank destination", BundleWriteErrorCode.DestinationUnwritable, "Couldn't write to that folder. Choose another destination and try again.")]
    [InlineData("no player payload", BundleWriteErrorCode.PlayerPayloadMissing, "The built-in player is missing from this installation, so the slideshow couldn't be exported.")]
    [InlineData("player too old", BundleWriteErrorCode.PlayerTooOldForBundle, "The built-in player in this installation is too old to play this slideshow.")]
    [InlineData("no supported media", BundleWriteErrorCode.NoSourceMedia, "There are no photos to export yet. Choose a folder with photos in it.")]
    [InlineData("cancelled", BundleWriteErrorCode.Cancelled, "Export cancelled. Nothing was left behind.")]
    public void WriteRefusesBeforeTheFirstItemLeavesNothingBehindAndTheShellSaysWhy(string situation, BundleWriteErrorCode expected, string wording)
    {
        _temp.Write("photos/a.jpg", 100);
        _temp.Write("payload/Play Slideshow.exe", 200);
        Directory.CreateDirectory(_temp.PathOf("stick"));
        // Each situation changes exactly one input. A destination of a single space counts as
        // blank, and a capability version of 0 counts as too old for the bundle.
        var request = new BundleWriteRequest
        {
            DestinationDirectory = situation == "blank destination" ? " " : _temp.PathOf("stick"),
            Flavor = BundleFlavor.WithPlayer,
            PlayerPayloadDirectory = situation == "no player payload" ? null : _temp.PathOf("payload"),
            PlayerReaderCapabilityVersion = situation == "player too old" ? 0 : 1,
        };
        // The launcher .exe stands in as a source file that is no supported media.
        request.SourceFiles.Add(_temp.PathOf(situation == "no supported media" ? "payload/Play Slideshow.exe" : "photos/a.jpg"));

        // An already-cancelled token has to stop the write before the first item.
        var result = BundleWriter.Write(request, null, new CancellationToken(situation == "cancelled"));

        Assert.False(result.Succeeded);
        Assert.Equal(expected, result.ErrorCode);
        // Every refusal must leave the destination folder exactly as empty as it was.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_temp.PathOf("stick")));
        Assert.Equal(wording, ObdaniaBundleExport.DescribeFailure(result));
    }

    /// <summary>
    /// ':' '/' '?' are dropped and the gaps collapse to one space. Trailing dots and spaces are
    /// trimmed. A blank or null name falls back to the brand, and an empty brand falls back to
    /// "Slideshow".
    /// </summary>
    [Theory]
    [InlineData("St Mary's: Sunday / Evening?", "Obdania", "St Mary's Sunday Evening")]
    [InlineData("  Memorial..  ", "Obdania", "Memorial")]
    [InlineData(null, "Obdania", "Obdania")]
    [InlineData(" \t", "Obdania", "Obdania")]
    [InlineData("???", "", "Slideshow")]
    public void FolderNamesAreValidOnEveryDriveAndFallBackToTheBrand(string? effectiveName, string brand, string expected)
    {
        Assert.Equal(expected, BundleFolderNaming.Sanitize(effectiveName, brand));
    }
}
