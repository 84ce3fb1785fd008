using System.Text.Json;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;

namespace Obdania.Tests.Bundles;

/// <summary>
/// Bundles laid out the way the writer lays them out (its own manifest types, mapper and serializer
/// options), opened with BundleReader.Open as the player opens them.
/// </summary>
public class BundleReaderTests : IDisposable
{
    private readonly TempFolder _bundle = new();

    public void Dispose() => _bundle.Dispose();

    /// <summary>
    /// Writes a file of the given length. When recordedBytes is given, the manifest records that
    /// size instead, and a size that differs from the file makes the asset count as missing.
    /// </summary>
    private BundleAsset Asset(string relative, int length, long? recordedBytes = null)
    {
        _bundle.Write(relative, length);
        return new BundleAsset { Path = relative, Bytes = recordedBytes ?? length };
    }

    /// <summary>
    /// Recorded in the manifest, but no file is written.
    /// </summary>
    private static BundleAsset Absent(string relative) => new() { Path = relative, Bytes = 10 };

    private static BundleItem Item(string id, string? createdUtc, params (string Key, BundleAsset Asset)[] assets) => new()
    {
        Id = id,
        MediaType = "image",
        SourceName = id + ".jpg",
        SourceCreatedUtc = createdUtc,
        Assets = assets.ToDictionary(a => a.Key, a => a.Asset),
    };

    /// <summary>
    /// MinReaderVersion 1 equals the reader's supported version, so these manifests open.
    /// </summary>
    private static BundleManifest Manifest(params BundleItem[] items) => new()
    {
        Format = "obdania.bundle",
        FormatVersion = 2,
        MinReaderVersion = 1,
        BundleId = "6f1c2d",
        Title = "Sunday service",
        Items = items.ToList(),
    };

    private string Save(BundleManifest manifest)
    {
        // Written with the writer's own serializer options, so member names and null handling
        // match a real bundle.
        var json = JsonSerializer.Serialize(manifest, BundleFormat.SerializerOptions);
        File.WriteAllText(_bundle.PathOf("bundle.json"), json);
        return json;
    }

    [Fact]
    public void PlayerOpensTheItemsOrderBrandingAndPreferencesTheManifestDeclares()
    {
        var display = new BundleDisplayPreferences();
        display.PreferredPerScreen.Add(new BundlePerScreenPreference { ScreenOrdinal = 1, PreferredMode = SlideshowDisplayMode.Standard });
        display.PreferredPerScreen.Add(new BundlePerScreenPreference { ScreenOrdinal = 2, PreferredMode = SlideshowDisplayMode.Collage });
        _bundle.Write("assets/branding/logo.png", 40);

        // aaa has a tile and a full, bbb only an absent full, ccc has both, and ddd only a tile.
        var manifest = Manifest(
            Item("aaa", "2020-03-01T00:00:00Z", ("tile", Asset("media/tile/aaa.jpg", 20)), ("full", Asset("media/full/aaa.jpg", 30))),
            Item("bbb", "2020-01-01T00:00:00Z", ("full", Absent("media/full/bbb.jpg"))),
            Item("ccc", "2020-02-01T00:00:00Z", ("tile", Asset("media/tile/ccc.jpg", 21)), ("full", Asset("media/full/ccc.jpg", 31))),
            Item("ddd", "2020-04-01T00:00:00Z", ("tile", Asset("media/tile/ddd.jpg", 22))));
        manifest.Flavor = BundleFlavorNames.ToManifestValue(BundleFlavor.WithPlayer);
        manifest.Playback = BundleManifestMapper.WritePlayback(new BundlePlaybackPreferences
        {
            Mode = SlideshowDisplayMode.Collage,
            CollageLayout = CollageLayout.Scatter,
            IntervalSeconds = 7,
            Sort = BundleSort.Created,
        });
        manifest.Display = BundleManifestMapper.WriteDisplay(display);
        manifest.Branding = BundleManifestMapper.WriteBranding(new BundleBrandingRequest
        {
            DisplayName = "St Mary's",
            ShowOnHolding = true,
            Overlay = new BundleBrandOverlayRequest { Enabled = true, Corner = OverlayCorner.TopLeft, SizePercent = 8, Opacity = 0.5 },
        }, "assets/branding/logo.png");
        var json = Save(manifest);

        var result = BundleReader.Open(_bundle.Root);

        // Null members are left out of the text, the unused shuffle seed among them.
        Assert.DoesNotContain("null", json);
        Assert.DoesNotContain("shuffle_seed", json);
        Assert.True(result.HasPlayableMedia);
        var bundle = result.Bundle!;
        Assert.Equal("6f1c2d", bundle.BundleId);
        Assert.Equal(BundleFlavor.WithPlayer, bundle.Flavor);
        // bbb has no file and drops out; the created order skips it: ccc, aaa, ddd.
        Assert.Equal(new[] { "aaa", "ccc", "ddd" }, bundle.Items.Select(i => i.Id));
        // These are indexes into Items, not ids: ccc sits at 1, aaa at 0, ddd at 2.
        Assert.Equal(new[] { 1, 0, 2 }, bundle.PlayOrder());
        // The full is preferred over the tile when both are present. ddd has only a tile, so 425
        // falls back to it.
        Assert.Equal(_bundle.PathOf("media/full/aaa.jpg"), bundle.Items[0].ResolveStillPath());
        Assert.Equal(_bundle.PathOf("media/tile/ddd.jpg"), bundle.Items[2].ResolveStillPath());
        Assert.Equal("bbb", Assert.Single(bundle.Integrity.Missing).ItemId);
        Assert.Equal(3, bundle.Integrity.PlayableCount);

        Assert.Equal(SlideshowDisplayMode.Collage, bundle.Playback.Mode);
        Assert.Equal(CollageLayout.Scatter, bundle.Playback.CollageLayout);
        Assert.Equal(7, bundle.Playback.IntervalSeconds);
        Assert.Equal(SlideshowDisplayMode.Collage, bundle.Display.ForScreenOrdinal(2)!.PreferredMode);
        // A screen ordinal with no preference gives null, not a default.
        Assert.Null(bundle.Display.ForScreenOrdinal(3));

        Assert.Equal("St Mary's", bundle.Branding.DisplayName);
        Assert.True(bundle.Branding.Holding);
        Assert.Equal(_bundle.PathOf("assets/branding/logo.png"), bundle.Branding.LogoAbsolutePath);
        var overlay = bundle.Branding.Overlay!;
        Assert.True(overlay.Enabled);
        Assert.Equal(OverlayCorner.TopLeft, overlay.Corner);
        Assert.Equal(8, overlay.SizePercent);
        Assert.Equal(0.5, overlay.Opacity);
        // The margin was never set. 2 is the default supplied on the way through.
        Assert.Equal(2, overlay.MarginPercent);
    }

    [Fact]
    public void ABundleForANewerReaderIsRefusedBeforeItsItemsAreChecked()
    {
        var manifest = Manifest();
        manifest.MinReaderVersion = 2;
        // Null items would make the manifest malformed. The version check has to come first for
        // this to pass.
        manifest.Items = null;
        Save(manifest);

        var result = BundleReader.Open(_bundle.Root);

        Assert.False(result.HasPlayableMedia);
        Assert.Equal(BundleErrorCode.UnsupportedFutureVersion, result.Error!.Code);
        Assert.Equal(2, result.Error.RequiredReaderVersion);
        Assert.Equal(1, result.Error.SupportedReaderVersion);
    }

    [Fact]
    public void NoPresentAssetFailsWithNoPlayableMediaAndKeepsTheDeclaredCount()
    {
        Save(Manifest(Item("aaa", null, ("full", Absent("media/full/aaa.jpg"))),
                      Item("bbb", null, ("tile", Absent("media/tile/bbb.jpg")))));

        var result = BundleReader.Open(_bundle.Root);

        Assert.Null(result.Bundle);
        Assert.Equal(BundleErrorCode.NoPlayableMedia, result.Error!.Code);
        // The declared count survives even though nothing plays, with one missing report per
        // absent asset.
        Assert.Equal(2, result.Integrity.ManifestItemCount);
        Assert.Equal(2, result.Integrity.Missing.Count);
        Assert.Equal(2, result.Reports.Count(r => r.Code == BundleReportCode.ItemAssetMissing));
    }

    [Fact]
    public void AnAssetOfAnotherSizeThanRecordedIsMissingAndTheLadderFallsToTheTile()
    {
        // The full file holds 30 bytes but 31 are recorded, so it counts as missing and the still
        // falls to the tile.
        Save(Manifest(Item("aaa", null,
            ("tile", Asset("media/tile/aaa.jpg", 20)),
            ("full", Asset("media/full/aaa.jpg", 30, recordedBytes: 31)))));

        var result = BundleReader.Open(_bundle.Root);

        Assert.Equal(_bundle.PathOf("media/tile/aaa.jpg"), result.Bundle!.Items[0].ResolveStillPath());
        var report = Assert.Single(result.Reports);
        Assert.Equal(BundleReportCode.ItemAssetMissing, report.Code);
        Assert.Equal("media/full/aaa.jpg", report.AssetPath);
    }

    [Fact]
    public void UnknownMembersAreKeptAndReported()
    {
        var item = Item("aaa", null, ("full", Asset("media/full/aaa.jpg", 30)));
        item.UnknownMembers = new() { ["rating"] = JsonSerializer.SerializeToElement(5) };
        var manifest = Manifest(item);
        manifest.UnknownMembers = new() { ["chapters"] = JsonSerializer.SerializeToElement(new[] { "intro" }) };
        Save(manifest);

        var result = BundleReader.Open(_bundle.Root);

        var report = Assert.Single(result.Reports);
        Assert.Equal(BundleReportCode.UnknownFieldsIgnored, report.Code);
        // One unknown member sits on the manifest and one on the item, and the message leads with
        // their total.
        Assert.StartsWith("2 ", report.Message);
        var again = JsonSerializer.Serialize(result.Bundle!.Manifest, BundleFormat.SerializerOptions);
        Assert.Contains("\"chapters\"", again);
        // Unknown members are written back unchanged. The space after the colon follows the
        // indented output of these options.
        Assert.Contains("\"rating\": 5", again);
    }

    [Theory]
    [InlineData("../outside.jpg")]
    [InlineData("media\\..\\..\\outside.jpg")]
    [InlineData("/etc/outside.jpg")]
    [InlineData("C:/outside.jpg")]
    public void AnAssetPathEscapingTheBundleRootFailsTheOpen(string path)
    {
        // The tile is fine, yet one escaping path fails the whole open as malformed instead of
        // just dropping the item. The JSON path names the offending asset.
        Save(Manifest(Item("aaa", null, ("tile", Asset("media/tile/aaa.jpg", 20)), ("full", new BundleAsset { Path = path }))));

        var result = BundleReader.Open(_bundle.Root);

        Assert.Null(result.Bundle);
        Assert.Equal(BundleErrorCode.ManifestMalformed, result.Error!.Code);
        Assert.Equal("$.items[0].assets.full.path", result.Error.JsonPath);
    }

    [Fact]
    public void AMissingOriginalIsReportedAndTheBundleStillPlays()
    {
        // A missing original is counted and reported on its own, but the item still plays from its
        // full.
        var manifest = Manifest(Item("aaa", null, ("full", Asset("media/full/aaa.jpg", 30)), ("original", Absent("originals/aaa.jpg"))));
        manifest.IncludeOriginals = true;
        Save(manifest);

        var result = BundleReader.Open(_bundle.Root);

        Assert.True(result.HasPlayableMedia);
        Assert.Equal(1, result.Integrity.MissingOriginalCount);
        Assert.Contains(result.Reports, r => r.Code == BundleReportCode.OriginalsMissing);
    }

    [Fact]
    public void AnUndecodableStillFallsDownTheLadderUntilTheItemIsDemoted()
    {
        Save(Manifest(Item("aaa", null, ("tile", Asset("media/tile/aaa.jpg", 20)), ("full", Asset("media/full/aaa.jpg", 30)))));
        var bundle = BundleReader.Open(_bundle.Root).Bundle!;

        // Accepts the path either relative to the bundle or absolute. It returns the next rung
        // down the ladder, or null once none is left, at which point the item is demoted and both
        // failures are reported.
        var afterFull = bundle.ReportUndecodable("aaa", "media/full/aaa.jpg");
        var afterTile = bundle.ReportUndecodable("aaa", _bundle.PathOf("media/tile/aaa.jpg"));

        Assert.Equal(_bundle.PathOf("media/tile/aaa.jpg"), afterFull);
        Assert.Null(afterTile);
        Assert.Equal(0, bundle.Integrity.PlayableCount);
        Assert.Equal("aaa", Assert.Single(bundle.Integrity.Missing).ItemId);
        Assert.Equal(2, bundle.Reports.Count(r => r.Code == BundleReportCode.ItemAssetUndecodable));
    }
}
