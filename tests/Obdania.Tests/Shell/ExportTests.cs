/*
 * Checks the shell's export dialog and the static export helpers. The view model gets one photo, a
 * default config, an optional player payload folder and a destination notice callback;
 * InitializeAsync then settles CanExport, the notice flags and the size text. The helpers are
 * tested directly: the start guard, the wording for an occupied destination, and the conversion of
 * the config into playback preferences. The engine's app data folder is static and shared, so each
 * test points it into its own temporary folder and the collection attribute serialises these tests
 * with others that use it.
 */
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;
using Obdania.Services.Bundles;
using Obdania.Tests.Bundles;
using Obdania.Tests.Engine;
using Obdania.ViewModels;

namespace Obdania.Tests.Shell;

/// <summary>
/// The shell's export checks and the wording the user sees. CreateRequest reads the brand profile (a WPF
/// colour) and the writer's item loop WPF imaging, so the export's write itself is followed by reading.
/// </summary>
[Collection(EngineStateCollection.Name)]
public sealed class ExportTests : IDisposable
{
    private readonly TempFolder _temp = new();

    /// <summary>
    /// The static is reset to null in Dispose so the next test starts from its own value.
    /// </summary>
    public ExportTests() => EngineServices.AppDataFolderName = _temp.PathOf("engine");

    public void Dispose()
    {
        EngineServices.AppDataFolderName = null!;
        _temp.Dispose();
    }

    /// <summary>
    /// A bundle.json holding only the format marker is enough for the destination checks to see an
    /// existing slideshow.
    /// </summary>
    private static void MarkBundle(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "bundle.json"), "{ \"format\": \"obdania.bundle\" }");
    }

    /// <summary>
    /// The notice callback words every message against the bundle folder name "Service".
    /// </summary>
    private ExportBundleViewModel DialogFor(string destination, string? payload)
    {
        var media = new[] { new ImageItem(_temp.Write("photos/a.jpg", 100)) };
        var vm = new ExportBundleViewModel(media, new ShellConfig(), payload,
            destinationNotice: directory => ObdaniaBundleExport.DescribeDestination(directory, "Service"));
        vm.DestinationDirectory = destination;
        return vm;
    }

    [Fact]
    public async Task ExportMayStartWithMediaAPlayerAndAWritableStickAndSaysWhatItReplaces()
    {
        // The payload folder holds the player executable. stick/Service already holds a bundle, so
        // the notice is a replacement rather than a block.
        _temp.Write("payload/Play Slideshow.exe", 200);
        MarkBundle(_temp.PathOf("stick/Service"));

        var vm = DialogFor(_temp.PathOf("stick"), _temp.PathOf("payload"));
        await vm.InitializeAsync();

        Assert.True(vm.CanExport);
        Assert.False(vm.NoticeBlocked);
        // The replace notice names the destination folder, "stick", not the bundle folder inside
        // it.
        Assert.Equal("This replaces the slideshow already in stick.", vm.ReplaceNoticeText);
        // Only the prefix is checked because the size is an estimate.
        Assert.StartsWith("About ", vm.SizeText);
    }

    [Fact]
    public async Task ExportStaysDisabledWithoutThePlayerOrWithAMissingDestination()
    {
        _temp.Write("payload/Play Slideshow.exe", 200);

        // No payload given and none beside the test host: Locate finds no PortablePlayer folder.
        var noPlayer = DialogFor(_temp.Root, null);
        await noPlayer.InitializeAsync();
        // A destination that does not exist sets NoticeBlocked, and that alone disables export.
        var missing = DialogFor(_temp.PathOf("not-there"), _temp.PathOf("payload"));
        await missing.InitializeAsync();

        Assert.False(noPlayer.HasPlayerPayload);
        Assert.False(noPlayer.CanExport);
        Assert.NotEmpty(noPlayer.NoPlayerNotice);
        Assert.True(missing.NoticeBlocked);
        Assert.False(missing.CanExport);
    }

    /// <summary>
    /// Each row turns on exactly one blocking condition. The all-clear call is checked on every row
    /// too.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(false, true, true, true)]
    [InlineData(false, false, false, true)]
    [InlineData(false, false, true, false)]
    public void ExportCannotStartWhilePlayingOrExportingOrWithoutMediaOrPlayer(bool playing, bool exporting, bool media, bool player)
    {
        Assert.False(ObdaniaBundleExport.CanStartExport(playing, exporting, media, player));
        Assert.True(ObdaniaBundleExport.CanStartExport(false, false, true, true));
    }

    [Fact]
    public void DestinationNamesTheRenameAndTheBundleItWouldReplace()
    {
        // In drive, Service is a plain folder, so the export takes the next name, Service 2. In
        // stick, Service 2 already holds a bundle, so the wording says it replaces that one. An
        // empty destination gets no notice.
        Directory.CreateDirectory(_temp.PathOf("drive/Service"));
        Directory.CreateDirectory(_temp.PathOf("stick/Service"));
        MarkBundle(_temp.PathOf("stick/Service 2"));
        Directory.CreateDirectory(_temp.PathOf("empty"));

        Assert.Equal("A folder called Service is already there, so this will be saved as Service 2.",
            ObdaniaBundleExport.DescribeDestination(_temp.PathOf("drive"), "Service"));
        Assert.Equal("A folder called Service is already there, so this replaces the slideshow already saved as Service 2.",
            ObdaniaBundleExport.DescribeDestination(_temp.PathOf("stick"), "Service"));
        Assert.Null(ObdaniaBundleExport.DescribeDestination(_temp.PathOf("empty"), "Service"));
    }

    [Fact]
    public void TheExportCarriesTheChosenOrderAndPaceAndOnlyAShuffleHasASeed()
    {
        // ByName maps to Sequential with no seed, and Shuffled maps to Random with a seed.
        // Transition "none" turns crossfade off, while the default transition leaves it on.
        // PhotoSeconds carries over as IntervalSeconds.
        var byName = ObdaniaBundleExport.CreatePlaybackPreferences(
            new ShellConfig { Order = PhotoOrder.ByName, PhotoSeconds = 12, Transition = "none" });
        var shuffled = ObdaniaBundleExport.CreatePlaybackPreferences(
            new ShellConfig { Order = PhotoOrder.Shuffled, PhotoSeconds = 12 });

        Assert.Equal(BundleSort.Sequential, byName.Sort);
        Assert.Null(byName.ShuffleSeed);
        Assert.Equal(12, byName.IntervalSeconds);
        Assert.False(byName.Crossfade);
        Assert.Equal(BundleSort.Random, shuffled.Sort);
        Assert.NotNull(shuffled.ShuffleSeed);
        Assert.True(shuffled.Crossfade);
    }
}
