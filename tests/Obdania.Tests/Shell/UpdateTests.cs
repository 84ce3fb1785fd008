/*
 * Runs UpdateNotifier and UpdateInstaller against a local UpdateFeedServer that offers version
 * 1.2.0 with a freshly generated random installer. Notifier tests compare an installed version
 * with the feed and watch the Changed event and the Available release. Installer tests first run a
 * check to get Available, then download into a per-test downloads folder and assert the outcome
 * and which files are left there. Feeds and downloads that cannot be reached are made by pointing
 * at a port that was just found free.
 */
using System.Security.Cryptography;
using Obdania.Updates;
using UpdateServer;

namespace Obdania.Tests.Shell;

[Collection(ShellState.Name)]
public sealed class UpdateTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("obdania-update-");
    private readonly DirectoryInfo _downloads;
    private readonly string _installer;
    private readonly UpdateFeedServer _server;

    public UpdateTests()
    {
        _downloads = _folder.CreateSubdirectory("downloads");
        _installer = Path.Combine(_folder.FullName, "Obdania-Setup-1.2.0.exe");
        // Random content makes the hash and bytes unique for this run, so the hash check and the
        // byte comparison below prove the exact file went through.
        File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(300_000));
        // FreePort finds a port that was free a moment ago, and the server is started on it.
        _server = new UpdateFeedServer(ShellState.FreePort(), "1.2.0", _installer, "Starts faster.");
    }

    public void Dispose()
    {
        _server.Dispose();
        _folder.Delete(recursive: true);
    }

    /// <summary>
    /// The feed URL comes from the shared server, and only the installed version changes between
    /// tests.
    /// </summary>
    private UpdateNotifier Notifier(string installed) => new(_server.FeedUrl, installedVersion: installed);

    [Fact]
    public async Task ANewerReleaseInTheFeedIsOfferedWithItsHashAndSize()
    {
        var notifier = Notifier("1.1.0");
        var changes = 0;
        notifier.Changed += (_, _) => changes++;

        var result = await notifier.CheckNowAsync();

        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, result.Outcome);
        // One successful check that finds a newer release raises Changed exactly once.
        Assert.Equal(1, changes);
        var release = notifier.Available!;
        Assert.Equal(("1.2.0", _server.DownloadUrl, new FileInfo(_installer).Length, "Starts faster."),
            (release.Version, release.DownloadUrl, release.Size, release.ReleaseNotes));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_installer))), release.Sha256, ignoreCase: true);
        Assert.True(release.CanBeVerified);
    }

    [Fact]
    public async Task TheSameVersionIsUpToDateAndOffersNothing()
    {
        var notifier = Notifier("1.2.0");

        var result = await notifier.CheckNowAsync();

        Assert.Equal(UpdateCheckOutcome.UpToDate, result.Outcome);
        Assert.Null(notifier.Available);
    }

    [Fact]
    public async Task ADismissedReleaseStaysHiddenFromScheduledChecksUntilACheckIsForced()
    {
        var notifier = Notifier("1.1.0");
        await notifier.CheckNowAsync();
        // Counting starts after the first check, so only Dismiss and the two later checks can add
        // to it, and together they are expected to add two.
        var changes = 0;
        notifier.Changed += (_, _) => changes++;

        notifier.Dismiss();
        Assert.Null(notifier.Available);
        await notifier.CheckNowAsync();
        Assert.Null(notifier.Available);

        await notifier.CheckNowAsync(force: true);
        Assert.Equal("1.2.0", notifier.Available?.Version);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task AnUnreachableFeedSaysSoAndIsLogged()
    {
        // Nothing listens on a port that FreePort just released, so the request fails and the
        // result is CouldNotReach.
        var notifier = new UpdateNotifier(new Uri($"http://127.0.0.1:{ShellState.FreePort()}/latest.json"), installedVersion: "1.1.0");

        UpdateCheckResult? result = null;
        // The call blocks inside the Action because Logged takes a plain Action; an async lambda
        // would return at its first await, and the sink would be reset before the failure was
        // logged.
        var lines = ShellState.Logged(() => result = notifier.CheckNowAsync().GetAwaiter().GetResult());

        Assert.Equal(UpdateCheckOutcome.CouldNotReach, result!.Outcome);
        Assert.Null(notifier.Available);
        Assert.Contains(lines, l => l.StartsWith("Update check failed"));
    }

    [Fact]
    public async Task AVerifiedDownloadReachesTheHandoffWithoutShuttingDown()
    {
        var notifier = Notifier("1.1.0");
        await notifier.CheckNowAsync();
        var progress = new Recorder();
        var shutdowns = 0;
        // The shutdown callback only counts calls, and the downloads folder is given as the temp
        // directory so the test can find the saved file.
        using var installer = new UpdateInstaller(shutdown: () => shutdowns++, tempDirectory: _downloads.FullName);

        var result = await installer.InstallAsync(notifier.Available!, progress);

        // No PowerShell here, so the verified installer is never handed off.
        Assert.Equal(UpdateInstallOutcome.HandoffFailed, result.Outcome);
        // Shutdown must not run when the handoff fails.
        Assert.Equal(0, shutdowns);
        // Progress must end at 100 once the whole file has been downloaded.
        Assert.Equal(100, progress.Values.Last());
        Assert.Equal(File.ReadAllBytes(_installer), File.ReadAllBytes(Path.Combine(_downloads.FullName, "Obdania-Setup-1.2.0.exe")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task AnUnverifiableDownloadIsRefusedAndLeavesNoInstaller(string? sha256)
    {
        var notifier = Notifier("1.1.0");
        await notifier.CheckNowAsync();
        // The shutdown callback throws, so any call to it fails the test.
        using var installer = new UpdateInstaller(shutdown: () => throw new InvalidOperationException(), tempDirectory: _downloads.FullName);

        // The with expression copies the offered release, changing only its hash to the inline
        // case.
        var result = await installer.InstallAsync(notifier.Available! with { Sha256 = sha256 });

        Assert.Equal(UpdateInstallOutcome.NotVerified, result.Outcome);
        // A refused download must leave nothing behind in the temp directory.
        Assert.Empty(_downloads.GetFiles());
    }

    [Fact]
    public async Task ADownloadFromNowhereFails()
    {
        // The release is built by hand, with a 64-character hash and a URL on a port that was just
        // free, so the download itself fails and the outcome is DownloadFailed.
        var release = new UpdateRelease
        {
            Version = "1.2.0",
            DownloadUrl = new Uri($"http://127.0.0.1:{ShellState.FreePort()}/Obdania-Setup-1.2.0.exe"),
            Sha256 = new string('a', 64),
        };
        using var installer = new UpdateInstaller(tempDirectory: _downloads.FullName);

        var result = await installer.InstallAsync(release);

        Assert.Equal(UpdateInstallOutcome.DownloadFailed, result.Outcome);
    }

    /// <summary>
    /// Keeps every reported value in order, so a test can read the last one.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();

        public void Report(double value) => Values.Add(value);
    }
}
