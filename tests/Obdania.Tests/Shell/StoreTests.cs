/*
 * Checks that JsonConfigStore and JsonBrandingStore round-trip their settings through files in a
 * temp folder, and that unusable or hand-edited files fall back to defaults. It also checks
 * CustomerBranding's logo and overlay rules and BrandOverlayConfig.Clamp directly. The
 * load-failure tests wrap Load in ShellState.Logged so they can assert which lines reach the error
 * log.
 */
using Obdania.Configuration;

namespace Obdania.Tests.Shell;

/// <summary>
/// Being in this collection means no test from another class in it runs at the same time, so the
/// lines captured by ShellState.Logged come only from this test.
/// </summary>
[Collection(ShellState.Name)]
public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose removes it with its contents.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("obdania-store-");

    public void Dispose() => _folder.Delete(recursive: true);

    private string PathOf(string name) => Path.Combine(_folder.FullName, name);

    [Fact]
    public void ConfigSurvivesASaveAndLoadWithItsSessionAndWindow()
    {
        var store = new JsonConfigStore(PathOf("config.json"));
        // The saved session has no StoppedUtc, so the load is expected to give null for it.
        var started = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        store.Save(new ShellConfig
        {
            Folders = ["/photos/a", "/photos/b"],
            PresetId = "classic",
            PhotoSeconds = 5,
            IncludeVideos = false,
            Order = PhotoOrder.ByName,
            Transition = "crossfade",
            Session = new PlaybackSession { StartedUtc = started, HeartbeatUtc = started.AddMinutes(1), PresetId = "classic", Folders = ["/photos/a"] },
            Window = new WindowPlacement { Left = 10, Top = 20, Width = 800, Height = 600 },
        });

        var loaded = store.Load();

        Assert.Equal(["/photos/a", "/photos/b"], loaded.Folders);
        // The expected tuple uses 5.0 because PhotoSeconds is compared as a double, and the 5
        // saved above must come back unchanged.
        Assert.Equal(("classic", 5.0, false, PhotoOrder.ByName, "crossfade"),
            (loaded.PresetId, loaded.PhotoSeconds, loaded.IncludeVideos, loaded.Order, loaded.Transition));
        Assert.Equal((started, started.AddMinutes(1), (DateTime?)null), (loaded.Session!.StartedUtc, loaded.Session.HeartbeatUtc, loaded.Session.StoppedUtc));
        Assert.Equal(["/photos/a"], loaded.Session.Folders);
        Assert.Equal((10.0, 20.0, 800.0, 600.0), (loaded.Window!.Left, loaded.Window.Top, loaded.Window.Width, loaded.Window.Height));
    }

    /// <summary>
    /// Missing, blank and literal "null" files give the defaults without logging; only the
    /// truncated JSON is reported as "Config load failed".
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("  ", false)]
    [InlineData("null", false)]
    [InlineData("{ \"Folders\": [", true)]
    public void AnUnusableConfigFileGivesTheDefaultsAndACorruptOneIsLogged(string? content, bool logged)
    {
        var path = PathOf("config.json");
        // The null case writes no file at all, so Load has to handle a path that does not exist.
        if (content is not null)
            File.WriteAllText(path, content);

        ShellConfig? config = null;
        var lines = ShellState.Logged(() => config = new JsonConfigStore(path).Load());

        // These four values are the defaults the test expects: videos on, every screen used, no
        // session and no folders.
        Assert.True(config!.IncludeVideos && config.UseEveryScreen && config.Session is null && config.Folders.Count == 0);
        Assert.Equal(logged, lines.Any(l => l.StartsWith("Config load failed")));
    }

    [Fact]
    public void BrandingSurvivesASaveAndLoadWithItsStoredLogo()
    {
        var store = new JsonBrandingStore(PathOf("branding.json"));
        // The display name carries padding, and the load is expected to return it trimmed.
        var branding = new CustomerBranding { DisplayName = "  St Mary's  " };
        branding.AdoptLogo("branding/logo.png", "crest.png");
        branding.Overlay.Corner = OverlayCorner.TopLeft;
        store.Save(branding);

        var loaded = store.Load();

        Assert.Equal(("St Mary's", "branding/logo.png", "crest.png"), (loaded.DisplayName, loaded.LogoFile, loaded.LogoOriginalName));
        // The overlay was never turned on by hand: AdoptLogo on a first logo enables it, and that
        // setting must survive the file.
        Assert.True(loaded.Overlay.Enabled);
        Assert.Equal(OverlayCorner.TopLeft, loaded.Overlay.Corner);
    }

    /// <summary>
    /// The cases are an absolute path, a parent step, a parent step that escapes after a subfolder,
    /// and a blank string; the load must drop each one while keeping the other fields.
    /// </summary>
    [Theory]
    [InlineData("/etc/logo.png")]
    [InlineData("../logo.png")]
    [InlineData("branding/../../logo.png")]
    [InlineData(" ")]
    public void AHandEditedLogoPathOutsideTheStorageFolderIsDropped(string logoFile)
    {
        var path = PathOf("branding.json");
        // The $$ raw string treats single braces as literal JSON and {{ }} as interpolation, and
        // Serialize quotes and escapes the path as a JSON string.
        File.WriteAllText(path, $$"""{ "displayName": "Hall", "logoFile": {{System.Text.Json.JsonSerializer.Serialize(logoFile)}} }""");

        var loaded = new JsonBrandingStore(path).Load();

        Assert.Null(loaded.LogoFile);
        Assert.Equal("Hall", loaded.DisplayName);
    }

    [Fact]
    public void ACorruptBrandingFileShowsNoBrandingAndIsLogged()
    {
        var path = PathOf("branding.json");
        File.WriteAllText(path, "{ \"displayName\": ");

        CustomerBranding? loaded = null;
        var lines = ShellState.Logged(() => loaded = new JsonBrandingStore(path).Load());

        // A half-written file must give branding with IsConfigured false and a "Branding load
        // failed" log line.
        Assert.False(loaded!.IsConfigured);
        Assert.Contains(lines, l => l.StartsWith("Branding load failed"));
    }

    [Fact]
    public void AFirstLogoTurnsTheOverlayOnASwapKeepsTheChoiceAndClearingTurnsItOff()
    {
        var branding = new CustomerBranding();
        branding.AdoptLogo("branding/logo.png", "one.png");
        Assert.True(branding.Overlay.Enabled);

        // Turning the overlay off by hand before a second logo shows that a swap keeps the user's
        // choice instead of forcing it back on.
        branding.Overlay.Enabled = false;
        branding.AdoptLogo("branding/logo.png", "two.png");
        Assert.False(branding.Overlay.Enabled);

        branding.Overlay.Enabled = true;
        branding.ClearLogo();
        Assert.Equal((null, null, false), (branding.LogoFile, branding.LogoOriginalName, branding.Overlay.Enabled));
    }

    [Fact]
    public void ACloneDoesNotShareItsOverlayWithTheOriginal()
    {
        var original = new CustomerBranding { DisplayName = "Hall" };
        var clone = original.Clone();
        clone.Overlay.SizePercent = 5;
        clone.DisplayName = "Chapel";

        // SizePercent still being 12.0 on the original shows the clone got its own overlay object.
        Assert.Equal((12.0, "Hall"), (original.Overlay.SizePercent, original.DisplayName));
    }

    /// <summary>
    /// Row one hits the upper bounds (size 20 to 15, margin 9 to 5) and the opacity floor (0 to
    /// 0.15); row two hits the size and margin floors (1 to 3, 0.5 to 1) and the opacity ceiling (2
    /// to 1); row three shows NaN and both infinities reset to the defaults 12, 0.6 and 2 instead
    /// of being clamped.
    /// </summary>
    [Theory]
    [InlineData(20, 0, 9, 15, 0.15, 5)]
    [InlineData(1, 2, 0.5, 3, 1, 1)]
    [InlineData(double.NaN, double.PositiveInfinity, double.NegativeInfinity, 12, 0.6, 2)]
    public void TheOverlayIsClampedToTheSliderBoundsAndANonNumberGoesBackToItsDefault(
        double size, double opacity, double margin, double expectedSize, double expectedOpacity, double expectedMargin)
    {
        var overlay = new BrandOverlayConfig { SizePercent = size, Opacity = opacity, MarginPercent = margin };

        overlay.Clamp();

        Assert.Equal((expectedSize, expectedOpacity, expectedMargin), (overlay.SizePercent, overlay.Opacity, overlay.MarginPercent));
    }
}
