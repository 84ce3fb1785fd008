/*
 * Tests loading and saving engine settings files, with the engine's app-data folder redirected to
 * a fresh temporary path for each test. It covers the global slideshow settings, the collage
 * settings store, the brand overlay file and tag import. It checks clamping of out-of-range
 * values, defaults on unreadable files, and which fields are persisted. The collection keeps these
 * tests from running alongside others that change the same static folder setting.
 */
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Obdania.Tests.Engine;

/// <summary>The stores read and write under the engine's app-data folder, pointed here at a temporary one.</summary>
[Collection(EngineStateCollection.Name)]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "obdania-engine-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with its own empty folder.
    /// </summary>
    public SettingsStoreTests() => EngineServices.AppDataFolderName = _folder;

    public void Dispose()
    {
        // Clears the static redirect and removes whatever the test wrote.
        EngineServices.AppDataFolderName = null!;
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void GlobalSettingsStartAtDefaultsAndRoundTripClampedWithoutTheTipFlag()
    {
        // No file exists yet, so Load gives defaults.
        var settings = SlideshowGlobalSettings.Load();
        Assert.Equal(ControlScope.All, settings.ControlScope);

        settings.ControlScope = ControlScope.Mirrored;
        settings.EscBehavior = EscBehavior.StopFocused;
        // 12 is above the allowed range, so it is saved clamped to PhaseDelay.Maximum.
        settings.PhasedDelaySeconds = 12;
        settings.HasShownMultiMonitorTip = true;
        settings.Save();
        var loaded = SlideshowGlobalSettings.Load();

        Assert.Equal(ControlScope.Mirrored, loaded.ControlScope);
        Assert.Equal(EscBehavior.StopFocused, loaded.EscBehavior);
        Assert.Equal(PhaseDelay.Maximum, loaded.PhasedDelaySeconds);
        // The tip flag is not written to the file, so it loads as false.
        Assert.False(loaded.HasShownMultiMonitorTip);
    }

    [Fact]
    public void CollageStoreSavesEveryChangeAndClampsTheColumnAdjustment()
    {
        // The store is a shared instance that saves on each change; the values below are read back
        // with Load, with no Save call.
        var store = CollageSlideshowSettingsStore.Instance;
        store.ImageChangeInterval += 1.5;
        store.FlowColumnAdjustment = 5;
        // 5 plus 3 lands above the allowed range, so the saved value is FlowColumnAdjustmentMax.
        store.AdjustFlowColumns(3);

        var saved = CollageSlideshowSettings.Load();
        Assert.Equal(store.ImageChangeInterval, saved.ImageChangeInterval);
        Assert.Equal(CollageSlideshowSettings.FlowColumnAdjustmentMax, saved.FlowColumnAdjustment);

        // Stepping by -20 clamps to the minimum.
        store.AdjustFlowColumns(-20);
        Assert.Equal(CollageSlideshowSettings.FlowColumnAdjustmentMin, CollageSlideshowSettings.Load().FlowColumnAdjustment);
    }

    [Fact]
    public void CollageSettingsClampAHandEditedFileAndFallBackToDefaultsOnGarbage()
    {
        var path = EngineServices.RoamingAppDataPath("collage_settings.json");
        // Nothing has created the folder yet, so it is made before writing the hand-edited file.
        Directory.CreateDirectory(_folder);
        // 9 is in range and kept, 500 is above the speed maximum, and -3 is below the pause
        // minimum.
        File.WriteAllText(path, """{ "ImageChangeInterval": 9, "FlowScrollSpeed": 500, "FlowScrollPointerPause": -3 }""");

        var edited = CollageSlideshowSettings.Load();
        Assert.Equal(9, edited.ImageChangeInterval);
        Assert.Equal(CollageSlideshowSettings.FlowScrollSpeedMax, edited.FlowScrollSpeed);
        Assert.Equal(CollageSlideshowSettings.FlowScrollPointerPauseMin, edited.FlowScrollPointerPause);

        // A file that is not JSON loads as a default instance.
        File.WriteAllText(path, "not json");
        Assert.Equal(new CollageSlideshowSettings().ImageChangeInterval, CollageSlideshowSettings.Load().ImageChangeInterval);
    }

    [Fact]
    public void BrandOverlayClampsAHandEditedFileAndHealsAnUnknownCorner()
    {
        // Current is set to null first, so no value from another test is in place before loading.
        BrandOverlaySettings.Current = null;
        Directory.CreateDirectory(_folder);
        // Size 40 is above the maximum and opacity 0.01 below the minimum. "Middle" is not a known
        // corner and is replaced with BottomRight.
        File.WriteAllText(EngineServices.RoamingAppDataPath("brand_overlay.json"),
            """{ "enabled": true, "sizePercent": 40, "opacity": 0.01, "corner": "Middle" }""");

        var overlay = BrandOverlaySettings.Load();

        Assert.True(overlay.Enabled);
        Assert.Equal(BrandOverlaySettings.MaxSizePercent, overlay.SizePercent);
        Assert.Equal(BrandOverlaySettings.MinOpacity, overlay.Opacity);
        Assert.Equal(OverlayCorner.BottomRight, overlay.Corner);
    }

    [Fact]
    public void ATagImportWithASectionThatCannotBeReadKeepsTheTagsThereWere()
    {
        Directory.CreateDirectory(_folder);
        // The existing tags file holds one tag. The import has readable Tags but an ImageTags
        // value that is a number.
        File.WriteAllText(EngineServices.RoamingAppDataPath("tags.json"), """[{ "Name": "Choir" }]""");
        var import = Path.Combine(_folder, "import.json");
        File.WriteAllText(import, """{ "Tags": [{ "Name": "Youth" }], "ImageTags": 5 }""");

        var tags = Fennotec.DisplayEngine.Services.TagManager.Instance;

        // Assert.Throws matches the exact type, so the import must throw Exception itself, not a
        // subclass. After the throw, only the tag that was already there remains.
        Assert.Throws<Exception>(() => tags.ImportTags(import));
        Assert.Equal("Choir", Assert.Single(tags.Tags).Name);
    }
}
