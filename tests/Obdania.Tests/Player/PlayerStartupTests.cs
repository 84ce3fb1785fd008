/*
 * Builds real bundles in a temporary folder and runs them through the launch chain:
 * BundleDiscovery.FindBundleRoot looks for bundle.json in the given folder only, BundleReader.Open
 * reads it, PlayerStartupDecision.Decide picks play or one of two holding screens, and
 * PlayerBranding turns the manifest's branding into overlay and holding settings. Manifests are
 * written with the bundle format's own serializer options. Item files are written only when a test
 * wants them present, so an absent file leaves an item unplayable.
 */
using System.Text.Json;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Obdania.Player.Services;
using Obdania.Tests.Bundles;

namespace Obdania.Tests.Player;

/// <summary>
/// The player's launch as App.OnStartup runs it: a bundle found beside a folder, opened with
/// BundleReader.Open, then the startup decision and the branding the player takes from it.
/// </summary>
public class PlayerStartupTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test, removed in Dispose.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Each item's "full" asset points at media/full/&lt;id&gt;.jpg. With filePresent false, the
    /// manifest names a file that is never written.
    /// </summary>
    private BundleItem Item(string id, bool filePresent)
    {
        var path = "media/full/" + id + ".jpg";
        if (filePresent) _folder.Write(path, 30);
        return new BundleItem
        {
            Id = id,
            MediaType = "image",
            Assets = new() { ["full"] = new BundleAsset { Path = path, Bytes = 30 } },
        };
    }

    /// <summary>
    /// The logo path goes to WriteBranding only when a branding request is given, so null leaves
    /// the manifest without branding.
    /// </summary>
    private void Save(BundleBrandingRequest? branding, params BundleItem[] items)
    {
        var manifest = new BundleManifest
        {
            Format = "obdania.bundle",
            FormatVersion = 2,
            MinReaderVersion = 1,
            BundleId = "b-1",
            Title = "Service",
            Items = items.ToList(),
            Branding = BundleManifestMapper.WriteBranding(branding, branding is null ? null : "assets/logo.png"),
        };
        File.WriteAllText(_folder.PathOf("bundle.json"), JsonSerializer.Serialize(manifest, BundleFormat.SerializerOptions));
    }

    /// <summary>
    /// The null-forgiving operator assumes discovery found the bundle. The test with no bundle
    /// passes null to Decide directly instead.
    /// </summary>
    private BundleOpenResult OpenBesideFolder() => BundleReader.Open(BundleDiscovery.FindBundleRoot(_folder.Root, File.Exists)!);

    [Fact]
    public void ABundleBesideTheFolderWithAPlayableItemIsPlayed()
    {
        Save(null, Item("aaa", filePresent: true));

        Assert.Equal(_folder.Root, BundleDiscovery.FindBundleRoot(_folder.Root, File.Exists));
        Assert.Equal(PlayerStartupAction.Play, PlayerStartupDecision.Decide(OpenBesideFolder()));
    }

    [Fact]
    public void NoBundleBesideTheFolderShowsTheHoldingScreen()
    {
        Assert.Null(BundleDiscovery.FindBundleRoot(_folder.Root, File.Exists));
        // A null open result gives ShowHolding, which is distinct from the no-playable-media
        // screen.
        Assert.Equal(PlayerStartupAction.ShowHolding, PlayerStartupDecision.Decide(null));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnUnreadableBundleOrOneWithNothingPlayableShowsTheHoldingScreen(bool unreadable)
    {
        // A truncated manifest and a valid one whose only item lacks its file both lead to
        // ShowHoldingNoPlayableMedia, so Decide does not tell these two cases apart.
        if (unreadable) File.WriteAllText(_folder.PathOf("bundle.json"), "{ \"format\": ");
        else Save(null, Item("aaa", filePresent: false));

        Assert.Equal(PlayerStartupAction.ShowHoldingNoPlayableMedia, PlayerStartupDecision.Decide(OpenBesideFolder()));
    }

    [Fact]
    public void OnlyTheFolderItselfIsSearchedForTheManifest()
    {
        Save(null, Item("aaa", filePresent: true));
        // A manifest one level up is not found when starting from a child folder.
        var child = Directory.CreateDirectory(_folder.PathOf("player")).FullName;

        Assert.Null(BundleDiscovery.FindBundleRoot(child, File.Exists));
        // A blank path returns null without probing, since the exists callback here throws if
        // called.
        Assert.Null(BundleDiscovery.FindBundleRoot(" ", _ => throw new InvalidOperationException("probed")));
    }

    [Fact]
    public void TheBundlesBrandingReachesTheOverlayAndTheHoldingScreen()
    {
        // The logo is written where the manifest's branding points, so the opened bundle can
        // resolve it to a full path.
        _folder.Write("assets/logo.png", 40);
        Save(new BundleBrandingRequest
        {
            ShowOnHolding = true,
            Overlay = new BundleBrandOverlayRequest { Enabled = true, Corner = OverlayCorner.TopLeft, SizePercent = 8 },
        }, Item("aaa", filePresent: true));
        var branding = OpenBesideFolder().Bundle!.Branding;

        // OverlayFor resolves the logo against the bundle root. HoldingFor takes a fallback name
        // for when the bundle gives none.
        var overlay = PlayerBranding.OverlayFor(branding)!;
        var holding = PlayerBranding.HoldingFor(branding, "Vendor")!.Value;

        Assert.True(overlay.Enabled);
        Assert.Equal(_folder.PathOf("assets/logo.png"), overlay.ImagePath);
        Assert.Equal(OverlayCorner.TopLeft, overlay.Corner);
        Assert.Equal(8, overlay.SizePercent);
        // No display name in the bundle: the holding screen names the vendor.
        Assert.Equal("Vendor", holding.EffectiveName);
        Assert.Equal(_folder.PathOf("assets/logo.png"), holding.LogoPath);
    }

    [Fact]
    public void BrandingTheBundleSwitchesOffIsNotShown()
    {
        // A display name alone, with ShowOnHolding unset and a default overlay request, turns on
        // neither the overlay nor the holding branding; both come back null.
        Save(new BundleBrandingRequest { DisplayName = "St Mary's", Overlay = new BundleBrandOverlayRequest() },
            Item("aaa", filePresent: true));
        var branding = OpenBesideFolder().Bundle!.Branding;

        Assert.Null(PlayerBranding.OverlayFor(branding));
        Assert.Null(PlayerBranding.HoldingFor(branding, "Vendor"));
    }
}
