using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows.Threading;
using Obdania.Diagnostics;

namespace Obdania.Updates;

/// <summary>
/// Reads the release feed a few minutes after launch and then once a day, and
/// offers a release newer than this one. Changed is raised on the context given
/// (the UI thread in the shell).
/// </summary>
public sealed class UpdateNotifier : IUpdateNotifier
{
    /// <summary>The release feed.</summary>
    public static readonly Uri FeedUrl = new("https://updates.solrotia.example/obdania/latest.json");

    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(3);

    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    private const string CouldNotReachMessage =
        "Couldn't reach the update service. Check this computer's internet connection and try again.";

    private readonly Uri _feedUrl;
    private readonly HttpClient _client;
    private readonly SynchronizationContext? _syncContext;
    private Timer? _timer;
    private string? _dismissedVersion;

    public UpdateNotifier(Uri feedUrl, HttpClient? client = null, SynchronizationContext? syncContext = null,
        string? installedVersion = null)
    {
        _feedUrl = feedUrl ?? throw new ArgumentNullException(nameof(feedUrl));
        _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _syncContext = syncContext;
        InstalledVersion = installedVersion
            ?? typeof(UpdateNotifier).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public string InstalledVersion { get; }

    public UpdateRelease? Available { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Starts the scheduled checks; their results only show through Changed.</summary>
    public void Start() => _timer ??= new Timer(_ => _ = CheckNowAsync(), null, FirstCheckDelay, CheckInterval);

    public void Dismiss()
    {
        _dismissedVersion = Available?.Version ?? _dismissedVersion;
        Offer(null);
    }

    /// <summary>
    /// Reads the feed. A dismissed release is offered again only when <paramref name="force"/>
    /// is set, as when a person asks from Settings.
    /// </summary>
    public async Task<UpdateCheckResult> CheckNowAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        UpdateRelease? release;
        try
        {
            release = await _client.GetFromJsonAsync<UpdateRelease>(_feedUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Update check failed: {exception.Message}");
            return new UpdateCheckResult(UpdateCheckOutcome.CouldNotReach, CouldNotReachMessage);
        }

        if (release is null || !IsNewer(release.Version))
        {
            Offer(null);
            return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, $"This is the latest version ({InstalledVersion}).");
        }

        if (force || release.Version != _dismissedVersion)
        {
            Offer(release);
        }

        return new UpdateCheckResult(UpdateCheckOutcome.UpdateAvailable, $"Version {release.Version} is available.");
    }

    private bool IsNewer(string version) =>
        Version.TryParse(version, out var offered)
        && Version.TryParse(InstalledVersion, out var installed)
        && offered > installed;

    private void Offer(UpdateRelease? release)
    {
        if (Equals(Available, release))
        {
            return;
        }

        Available = release;
        if (_syncContext is null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _syncContext.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
        }
    }
}

/// <summary>
/// Composition entry point for updates. Both members are usable before
/// <see cref="Install"/>, which starts the real schedule on the UI thread.
/// </summary>
public static class ShellUpdates
{
    public static IUpdateNotifier Notifier { get; private set; } = new UpdateNotifier(UpdateNotifier.FeedUrl);

    public static IUpdateInstaller Installer { get; private set; } = new UpdateInstaller();

    public static void Install()
    {
        var notifier = new UpdateNotifier(UpdateNotifier.FeedUrl,
            syncContext: new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        Notifier = notifier;
        notifier.Start();
    }
}

/// <summary>Hands a release's download page to the browser.</summary>
public static class DownloadLink
{
    public static void Open(Uri url)
    {
        try
        {
            // UseShellExecute opens the address in the default browser rather than running it.
            Process.Start(new ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true });
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Couldn't open {url}: {exception.Message}");
        }
    }
}
