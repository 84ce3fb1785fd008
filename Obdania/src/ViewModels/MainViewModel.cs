using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Ookii.Dialogs.Wpf;
using Obdania.Branding;
using Obdania.Configuration;
using Obdania.Presets;
using Obdania.Licensing;
using Obdania.Updates;
using Obdania.Services;
using Obdania.Views;
using System.IO;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;

namespace Obdania.ViewModels;

/// <summary>
/// Everything the single window shows: the chosen folders, how the slideshow will look, and
/// the Start / Stop controls.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    private const int ThumbnailCount = 8;

    // What the window says while it looks. No count exists yet, so this says so.
    private const string CountingLine = "Counting…";
    private const string ScanningOneFolder = "Looking through the folder for photos…";
    private const string ScanningSeveralFolders = "Looking through the folders for photos…";
    private const string LoadingPreviews = "Loading previews…";

    // What the window says under a disabled Start. Each of these names one reason.
    private const string ScanningStartHint = "Start will be ready once the photos have loaded.";
    private const string NoPhotosStartHint = "There are no photos in this folder yet. Choose another folder.";

    // Said when Start was reached with nothing to show; the refusal is also written to the
    // error log.
    private const string NothingToShowStartHint = "There are no photos to show yet. Choose a folder with photos in it.";

    // What the window says when the scan itself failed — neither "never opened" nor "nothing
    // there". The folder is not empty and the state is not settled, so the count must not say
    // "No photos found".
    private const string ScanFailedNotice = "These photos couldn't be read just now. Try choosing the folder again.";

    private readonly IConfigStore _store;
    private readonly PlaybackController _playback;
    private readonly AutoStartService _autoStart;
    private readonly ThumbnailCache _thumbnails = new();
    private readonly DispatcherTimer _heartbeat;
    private readonly ILicenseGate _gate;
    private readonly IUpdateNotifier _updates;
    private readonly IUpdateInstaller _updateInstaller;
    private ShellConfig _config;
    private CancellationTokenSource? _scan;
    private IReadOnlyList<ImageItem> _media = Array.Empty<ImageItem>();
    private bool _loading = true;
    // False until StartUpAsync has acted, so no refresh before it stamps a stop on the session
    // recovery is about to resume or hold.
    private bool _startedUp;

    public MainViewModel()
        : this(new JsonConfigStore(), new PlaybackController(), new AutoStartService())
    {
    }

    public MainViewModel(
        IConfigStore store,
        PlaybackController playback,
        AutoStartService autoStart,
        ILicenseGate? gate = null,
        IUpdateNotifier? updates = null,
        IUpdateInstaller? updateInstaller = null)
    {
        _store = store;
        _playback = playback;
        _autoStart = autoStart;
        // The config is loaded before the presets and paces are built, since ApplyConfig reads
        // both.
        _config = store.Load();

        Presets = new ObservableCollection<PresetOption>(PresetCatalog.All.Select(p => new PresetOption(p)));
        Paces = new ObservableCollection<PaceOption>(new[]
        {
            new PaceOption("Calm", 12),
            new PaceOption("Steady", 8),
            new PaceOption("Brisk", 5)
        });

        foreach (var option in Presets)
        {
            option.PropertyChanged += OnPresetOptionChanged;
        }

        foreach (var option in Paces)
        {
            option.PropertyChanged += OnPaceOptionChanged;
        }

        // Subscribed here and removed in Dispose, along with the gate, update and branding events.
        _playback.StateChanged += RefreshWallState;

        _gate = gate ?? ShellLicensing.Gate;
        _gate.Changed += OnLicenseChanged;

        _updates = updates ?? ShellUpdates.Notifier;
        _updates.Changed += OnUpdateChanged;

        _updateInstaller = updateInstaller ?? ShellUpdates.Installer;

        _heartbeat = new DispatcherTimer { Interval = RecoveryDecision.HeartbeatInterval };
        _heartbeat.Tick += (_, _) => Beat();

        ShellBranding.Changed += RefreshCustomerBrand;
        RefreshCustomerBrand();

        // ApplyConfig runs with _loading still true, so restoring saved values does not save them
        // back or start a scan.
        ApplyConfig();
        // The initial scan is left to StartUpAsync; the constructor only fills in the folders.
        _loading = false;
    }

    // ------------------------------------------------------------------
    // Branding
    // ------------------------------------------------------------------

    /// <summary>FennoTec — formal name. The service window always shows it.</summary>
    public string BrandName => BrandProfile.Current.Name;

    /// <summary>False unless this is an OEM build with the control window switched on.</summary>
    public bool ShowCustomerBrand => ShellBranding.ShowOnControlWindow;

    /// <summary>The customer's own name, for the header. Blank on a normal build.</summary>
    public string CustomerBrandName => ShellBranding.EffectiveName;

    /// <summary>The customer's logo for the header, or null when there is none to show.</summary>
    public System.Windows.Media.ImageSource? CustomerBrandLogo { get; private set; }

    /// <summary>"FennoTec 1.0.0" — a small, factual footer line.</summary>
    /// <remarks>
    /// Deliberately not "Powered by" and deliberately not the version string from the
    /// customer's channel: this is the shell marking its own window, nothing more.
    /// </remarks>
    public string VendorFooterLine => $"{BrandProfile.Current.Name} {_updates.InstalledVersion}";

    private void RefreshCustomerBrand()
    {
        // Cleared first, so a failed or hidden logo never leaves the previous one in place.
        CustomerBrandLogo = null;
        try
        {
            if (ShellBranding.ShowOnControlWindow && ShellBranding.LogoPath is { } path)
            {
                // The bitmap is cached and frozen so it can be read off its Dispatcher.
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // IgnoreImageCache loads a replaced file at the same path again, not an earlier
                // cached copy.
                bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();
                bitmap.Freeze();
                CustomerBrandLogo = bitmap;
            }
        }
        catch (Exception ex)
        {
            // A logo that is listed but missing leaves the header plain; it must never stop
            // the vendor shell from opening.
            Diagnostics.ErrorLog.WriteLine("Control-window logo could not be shown: " + ex.Message);
        }

        // Raised even on failure, so the header follows the current branding settings.
        OnPropertyChanged(nameof(ShowCustomerBrand));
        OnPropertyChanged(nameof(CustomerBrandName));
        OnPropertyChanged(nameof(CustomerBrandLogo));
        OnPropertyChanged(nameof(VendorFooterLine));
    }

    // ------------------------------------------------------------------
    // Which controls this build shows — decided once, in one place
    // ------------------------------------------------------------------
    //
    // Every surface reads these rather than asking ShellFeatures itself, so "what may this
    // shell offer?" has the same answer everywhere.

    /// <summary>The first-run headline.</summary>
    public string OnboardingHeadline => BrandProfile.Current.OnboardingHeadline;

    public string OnboardingBody => BrandProfile.Current.OnboardingBody;

    public bool ShowAddAnotherFolder =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.AddAnotherFolder);

    public bool ShowRemovePhotosButton =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.RemovePhotosButton);

    public bool ShowIncludeVideosToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.IncludeVideosToggle);

    public bool ShowMultiDisplayToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.MultiDisplayToggle);

    public bool ShowAdvancedPanel =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.AdvancedPanel);

    public bool ShowAutoStartToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.AutoStartToggle);

    public ObservableCollection<string> Folders { get; } = new();
    public ObservableCollection<System.Windows.Media.ImageSource> Thumbnails { get; } = new();
    public ObservableCollection<PresetOption> Presets { get; }
    public ObservableCollection<PaceOption> Paces { get; }

    [ObservableProperty] private bool _hasFolders;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string _scanStatus = string.Empty;

    // What Start means right now, said out loud instead of being left to a disabled button.
    [ObservableProperty] private string _startHint = string.Empty;
    /// <summary>The chosen folder's name, for the headline above it.</summary>
    [ObservableProperty] private string _photosHeadline = string.Empty;
    /// <summary>How many photos were found — said plainly, not implied by the thumbnails.</summary>
    [ObservableProperty] private string _photosCount = string.Empty;
    /// <summary>Where the photos live, so the count means something.</summary>
    [ObservableProperty] private string _photosPath = string.Empty;
    /// <summary>Photos past the first eight thumbnails, said as a number not as "…".</summary>
    [ObservableProperty] private string _photosMore = string.Empty;
    [ObservableProperty] private string _folderNotice = string.Empty;

    [ObservableProperty] private bool _useEveryScreen = true;
    [ObservableProperty] private string _screensLine = string.Empty;

    [ObservableProperty] private bool _isAdvancedOpen;
    [ObservableProperty] private bool _includeVideos = true;
    [ObservableProperty] private bool _startWithWindows;

    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool _canStart;
    [ObservableProperty] private string _wallStatus = string.Empty;

    // Licensing is informative, not blocking: a notice says where the entitlement stands, but
    // the control surface stays available — settings, license entry and an already-running
    // slideshow.
    [ObservableProperty] private string _licenseNotice = string.Empty;
    [ObservableProperty] private bool _showLicenseNotice;
    [ObservableProperty] private bool _isLicenseNoticeProminent;

    // Updates are informative and optional: a notice says a newer release exists,
    // but nothing is replaced and the current version keeps working until the
    // customer chooses to install.
    [ObservableProperty] private bool _showUpdateNotice;
    [ObservableProperty] private string _updateVersionLine = string.Empty;
    [ObservableProperty] private string _updateReleaseNotes = string.Empty;

    // Applying an accepted update is one optional step the customer took, in
    // progress until Windows installs the release and replaces this shell.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DismissUpdateCommand))]
    private bool _isInstallingUpdate;
    [ObservableProperty] private double _updateProgress;
    [ObservableProperty] private string _updateStatus = string.Empty;

    // Building a portable copy reads and re-encodes every photo, which takes
    // real seconds on real libraries — disabled for the whole of it.
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExportBundleCommand))]
    private bool _isExportingBundle;

    // How close to the end of the permitted trial still counts as worth saying.
    // The contract's rule is "late in the trial", and "late" needs a boundary.
    private const int TrialEmphasisThresholdDays = 3;

    // ------------------------------------------------------------------

    [RelayCommand]
    private void OpenLicense()
    {
        var window = new ActivationWindow { DataContext = new ActivationViewModel(), Owner = System.Windows.Application.Current?.MainWindow };
        window.ShowDialog();
        // Activation can change whether a new session is allowed, so Start and the notice are
        // rechecked.
        RefreshWallState();
    }

    [RelayCommand(CanExecute = nameof(CanOpenSettings))]
    private void OpenSettings()
    {
        if (IsPlaying)
        {
            // Enforced here, not only by the button: the control is also disabled
            // while playing, but a command must still refuse to open another
            // window over a slideshow that is running — the shared-settings rule
            // and the update rule both rest on this never happening.
            return;
        }

        var window = new SettingsWindow
        {
            DataContext = new SettingsViewModel(
                _store, _config, _updates, _autoStart, InstallUpdateCommand, () => IsPlaying, ShellLicensing.Service),
            Owner = System.Windows.Application.Current?.MainWindow
        };
        window.ShowDialog();

        // Settings can change the folders, and with them the photo count and the
        // Start gate. Mirror them, then recheck everything that reads them.
        SyncSharedSettings();
        RefreshWallState();
    }

    private bool CanOpenSettings() => !IsPlaying;

    [RelayCommand(CanExecute = nameof(CanExportBundle))]
    private void ExportBundle()
    {
        if (IsPlaying || IsExportingBundle)
        {
            // Enforced here, not only by the button: a command must still refuse to
            // open another window over a running slideshow or a copy already being
            // made. OpenSettings makes the same arrangement for the same reason.
            return;
        }

        // Disabled for the whole of building the copy — it reads and re-encodes
        // every photo, which takes real seconds on real libraries, and nothing may
        // remove a file from under it.
        IsExportingBundle = true;
        try
        {
            var window = new ExportBundleWindow
            {
                DataContext = new ExportBundleViewModel(_media, _config),
                Owner = System.Windows.Application.Current?.MainWindow
            };
            window.ShowDialog();
        }
        finally
        {
            IsExportingBundle = false;
        }
    }

    private bool CanExportBundle() => !IsPlaying && !IsExportingBundle;

    private void SyncSharedSettings()
    {
        // Setting these with _loading raised keeps the change handlers from saving again or
        // starting a second rescan; the earlier value is restored instead of false in case this
        // runs during loading.
        var wasLoading = _loading;
        _loading = true;

        // Compared before IncludeVideos is overwritten; afterwards the two would always agree.
        var videosChanged = IncludeVideos != _config.IncludeVideos;

        UseEveryScreen = _config.UseEveryScreen;
        IncludeVideos = _config.IncludeVideos;
        StartWithWindows = _autoStart.IsEnabled();

        _loading = wasLoading;

        if (videosChanged)
        {
            // The count depends on whether videos are included.
            _ = RescanAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanActOnUpdate))]
    private async Task InstallUpdate()
    {
        // Repeats CanActOnUpdate so a direct call cannot start a second install or one during a
        // slideshow.
        if (IsPlaying || IsInstallingUpdate)
        {
            return;
        }

        var release = _updates.Available;
        if (release is null)
        {
            return;
        }

        IsInstallingUpdate = true;
        UpdateProgress = 0;
        UpdateStatus = "Downloading the update…";

        try
        {
            // Progress<T> built on the UI thread reports back on that thread, so UpdateProgress
            // can be set here directly.
            var progress = new Progress<double>(percent => UpdateProgress = percent);
            var result = await _updateInstaller.InstallAsync(release, progress, CancellationToken.None);

            UpdateStatus = result.Message;

            // On success IsInstallingUpdate stays true, which keeps Install, Download and Dismiss
            // disabled.
            if (!result.IsStarted)
            {
                // The installer never started, so nothing is coming to replace
                // this shell — give the window back. A successful start leaves
                // it disabled: Windows is about to close it.
                IsInstallingUpdate = false;
            }
        }
        catch (Exception ex)
        {
            // Catches whatever escapes the installer, e.g. before it started.
            Diagnostics.ErrorLog.WriteLine($"Update install failed unexpectedly: {ex.Message}");
            UpdateStatus = "The update couldn't be installed. Use Download instead.";
            IsInstallingUpdate = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanActOnUpdate))]
    private void DownloadUpdate()
    {
        var release = _updates.Available;
        if (release is null)
        {
            return;
        }

        // Hands the download page to the browser; this never installs anything.
        DownloadLink.Open(release.DownloadUrl);
    }

    private bool CanActOnUpdate() => !IsInstallingUpdate && !IsPlaying;

    [RelayCommand(CanExecute = nameof(CanActOnUpdate))]
    private void DismissUpdate() => _updates.Dismiss();

    [RelayCommand]
    private async Task ChooseFolder()
    {
        var folder = PickFolder("Choose the folder with this service's photos");
        if (folder is null)
        {
            return;
        }

        // Choosing replaces all folders; AddFolder keeps the existing ones.
        Folders.Clear();
        Folders.Add(folder);
        await FoldersChanged();
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        var folder = PickFolder("Add another folder of photos");
        // Folders are compared ignoring case, so the same folder picked with different case is not
        // added twice.
        if (folder is null || Folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        Folders.Add(folder);
        await FoldersChanged();
    }

    [RelayCommand]
    private async Task ClearFolders()
    {
        Folders.Clear();
        await FoldersChanged();
    }

    [RelayCommand]
    private void ToggleAdvanced() => IsAdvancedOpen = !IsAdvancedOpen;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        // CanStart already needs media, but the command can still be invoked directly, so an empty
        // list is refused here as well.
        if (_media.Count == 0)
        {
            RefuseStart();
            return;
        }

        var plan = PresetMapper.Plan(_config);
        _playback.Start(_media, plan);

        // The session is written before the heartbeat starts, so Beat always has a session to
        // stamp.
        _config.Session = new PlaybackSession
        {
            StartedUtc = DateTime.UtcNow,
            HeartbeatUtc = DateTime.UtcNow,
            StoppedUtc = null,
            PresetId = plan.PresetId,
            Folders = Folders.ToList()
        };

        // Saved at once so a restart right after Start finds a session to resume.
        _store.Save(_config);
        _heartbeat.Start();
        RefreshWallState();
    }

    // Start reached with nothing to show says why instead of doing nothing. The wall state is
    // refreshed first so CanStart and the hint agree about whether Start is available.
    private void RefuseStart()
    {
        Diagnostics.ErrorLog.WriteLine($"{DateTime.UtcNow:u} [Start] Refused: Start reached with no media " +
                                       $"(CanStart={CanStart}, folders={Folders.Count}, scanning={IsScanning}).");
        RefreshWallState();
        // Set after RefreshWallState, which would otherwise overwrite the hint with its own
        // choice.
        StartHint = NothingToShowStartHint;
    }

    [RelayCommand]
    private void Stop()
    {
        // Stopping the wall and closing the control window are separate decisions, and
        // separate calls.
        _playback.Stop();
        RecordStopped();
        RefreshWallState();
    }

    // ------------------------------------------------------------------
    // Wall keys
    // ------------------------------------------------------------------

    /// <summary>
    /// One key handler for every wall window. Esc means the same thing everywhere —
    /// stop the slideshow and get the screens back — and it is checked against the
    /// current playing state.
    /// </summary>
    public bool HandleWallKey(Key key)
    {
        // Only Esc during playback is handled; false passes other keys on to the window.
        if (key != Key.Escape || !IsPlaying)
        {
            return false;
        }

        Stop();
        return true;
    }

    /// <summary>Every wall window over the real screens goes away before the application exits.</summary>
    /// <remarks>
    /// Always calls Stop(), never HandleWallKey(Key.Escape), which does nothing unless IsPlaying.
    /// </remarks>
    public void StopForCleanShutdown() => Stop();

    public void Dispose()
    {
        // The heartbeat stops first so no tick saves config while the handlers are removed.
        _heartbeat.Stop();
        _playback.StateChanged -= RefreshWallState;
        _gate.Changed -= OnLicenseChanged;
        _updates.Changed -= OnUpdateChanged;
        ShellBranding.Changed -= RefreshCustomerBrand;
        _playback.Dispose();
    }

    // ------------------------------------------------------------------
    // Restart recovery
    // ------------------------------------------------------------------

    public async Task StartUpAsync(StartupAction action)
    {
        // The scan has to finish before the decision below, because it reads _media.
        await RescanAsync();

        // Recovery says resume; the scan says whether there is anything to play. With nothing
        // to play, the screens go to the holding screen instead.
        var effectiveAction = action == StartupAction.ResumePlayback && _media.Count == 0
            ? StartupAction.ShowHoldingScreen
            : action;

        switch (effectiveAction)
        {
            case StartupAction.ResumePlayback:
                Start();
                break;

            case StartupAction.ShowHoldingScreen:
                _playback.ShowHolding();
                // The heartbeat runs while holding too, so recovery still sees a live session
                // after a restart.
                _heartbeat.Start();
                RefreshWallState();
                break;
        }

        _startedUp = true;
    }

    /// <summary>Remembers where the window was left, so it opens there next time.</summary>
    public void SaveWindowPlacement(double left, double top, double width, double height)
    {
        _config.Window = new WindowPlacement { Left = left, Top = top, Width = width, Height = height };
        _store.Save(_config);
    }

    /// <summary>Where the control window was last left, for the window to restore.</summary>
    public WindowPlacement WindowPlacement => _config.Window;

    private void ApplyConfig()
    {
        foreach (var folder in _config.Folders)
        {
            Folders.Add(folder);
        }

        var preset = PresetCatalog.Resolve(_config.PresetId);
        foreach (var option in Presets)
        {
            option.IsSelected = option.Preset.Id == preset.Id;
        }

        SelectNearestPace(_config.PhotoSeconds ?? preset.PhotoSeconds);

        UseEveryScreen = _config.UseEveryScreen;
        IncludeVideos = _config.IncludeVideos;
        StartWithWindows = _autoStart.IsEnabled();

        RefreshScreensLine();
        RefreshWallState();
    }

    private async Task FoldersChanged()
    {
        // Saved before the rescan, so the choice survives a restart even if the scan fails or is
        // overtaken.
        _config.Folders = Folders.ToList();
        _store.Save(_config);
        await RescanAsync();
    }

    public async Task RescanAsync()
    {
        // Cancelling the previous scan before replacing _scan makes its IsCurrentScan checks fail,
        // so only the newest rescan ever writes counts, thumbnails or the Start gate.
        _scan?.Cancel();
        var cts = new CancellationTokenSource();
        _scan = cts;

        HasFolders = Folders.Count > 0;
        Thumbnails.Clear();
        FolderNotice = string.Empty;

        if (!HasFolders)
        {
            _media = Array.Empty<ImageItem>();
            PhotosHeadline = string.Empty;
            PhotosCount = string.Empty;
            PhotosPath = string.Empty;
            PhotosMore = string.Empty;
            IsScanning = false;
            ScanStatus = string.Empty;
            RefreshWallState();
            return;
        }

        IsScanning = true;
        ScanStatus = Folders.Count == 1 ? ScanningOneFolder : ScanningSeveralFolders;
        PhotosHeadline = HeadlineFor(Folders);
        PhotosPath = Folders.Count == 1 ? Folders[0] : string.Join("   ·   ", Folders);

        // Start must be false while this is running, not only once it has finished.
        PhotosCount = CountingLine;
        // RefreshWallState runs after IsScanning is set, so CanStart is false for the whole scan
        // and the hint says why.
        RefreshWallState();

        try
        {
            var result = await LibraryScanner.ScanAsync(Folders.ToList(), IncludeVideos, cts.Token);

            // A newer rescan may have started while this one was counting — keep the
            // window showing the result that was asked for, not the one that finished.
            if (!IsCurrentScan(cts))
            {
                return;
            }

            // _media is replaced only after the currency check, so Start never plays items from a
            // scan that was overtaken.
            _media = result.Items;

            PhotosCount = DescribeCount(result);
            // With 1,250 items this gives "+1,242 more"; with 8 or fewer nothing is shown.
            PhotosMore = result.Items.Count > ThumbnailCount
                ? $"+{result.Items.Count - ThumbnailCount:N0} more"
                : string.Empty;

            FolderNotice = result.MissingFolders.Count == 0
                ? string.Empty
                : result.MissingFolders.Count == 1
                    ? $"{ShortName(result.MissingFolders[0])} is not available on this computer right now. Reconnect it, or choose another folder."
                    : $"{result.MissingFolders.Count} chosen folders are not available on this computer right now.";

            // Say that preview loading lies ahead rather than going straight to a gap; the
            // line is cleared once loading ends, whichever way it ends.
            ScanStatus = result.Items.Count > 0 ? LoadingPreviews : string.Empty;

            // Thumbnail loading shares the scan's token, so a newer rescan stops previews from the
            // older folders being added.
            await LoadThumbnailsAsync(result.Items, cts.Token);
            return;
        }
        catch (OperationCanceledException)
        {
            // A newer rescan took over — that one will finish instead.
            return;
        }
        catch (Exception ex)
        {
            Diagnostics.ErrorLog.Write("Scan", ex);

            // A failure from a superseded scan is logged but must not blank the counts that the
            // newer scan is filling in.
            if (IsCurrentScan(cts))
            {
                _media = Array.Empty<ImageItem>();
                PhotosCount = string.Empty;
                PhotosMore = string.Empty;
                FolderNotice = ScanFailedNotice;
            }

            return;
        }
        finally
        {
            // Only the current scan clears IsScanning; a superseded scan doing so would enable
            // Start while the newer scan is still counting.
            if (IsCurrentScan(cts))
            {
                IsScanning = false;
                ScanStatus = string.Empty;
                RefreshWallState();
            }
        }
    }

    /// <summary>
    /// Both tests are needed: a scan that was superseded no longer owns _scan, and a cancelled scan
    /// must stop writing even if it is still the newest.
    /// </summary>
    private bool IsCurrentScan(CancellationTokenSource cts) =>
        ReferenceEquals(_scan, cts) && !cts.IsCancellationRequested;

    private static string DescribeCount(LibraryScanResult result)
    {
        var photos = result.PhotoCount;
        var videos = result.VideoCount;

        // N0 groups thousands, e.g. "1,250 photos"; videos are mentioned only when there are some.
        var photoLine = photos == 1 ? "1 photo" : $"{photos:N0} photos";
        if (videos == 0)
        {
            return photoLine;
        }

        var videoLine = videos == 1 ? "1 video" : $"{videos:N0} videos";
        return $"{photoLine}, {videoLine}";
    }

    /// <summary>The name a service's operator would recognise — never a bare ".".</summary>
    private static string HeadlineFor(IReadOnlyList<string> folders) =>
        folders.Count == 1 ? ShortName(folders[0]) : $"{folders.Count} folders";

    private static string ShortName(string path)
    {
        // Trimming the separator first gives "Photos" for "D:\Photos\"; a drive root such as "D:\"
        // has no name, so the full path is used.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<ImageItem> items, CancellationToken ct)
    {
        // Only the first ThumbnailCount items are loaded; with 20 items, 8 previews show and
        // PhotosMore says "+12 more".
        foreach (var item in items.Take(ThumbnailCount))
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var thumb = await _thumbnails.GetThumbnailAsync(item, 220);
                // Checked again after the await: the rescan may have cleared Thumbnails while this
                // one was loading, and adding it then would mix previews from two folder sets.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (thumb is not null)
                {
                    Thumbnails.Add(thumb);
                }
            }
            catch (Exception ex)
            {
                // One unreadable file only loses its preview; the loop goes on to the rest.
                Diagnostics.ErrorLog.WriteLine($"{DateTime.UtcNow:u} [Thumbnail] {item.FilePath}: {ex.Message}");
            }
        }
    }

    private string? PickFolder(string description)
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            Multiselect = false
        };

        return dialog.ShowDialog() != true ? null : dialog.SelectedPath;
    }

    private void OnPresetOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The deselect event for the old option and any change during loading are ignored, so one
        // pick causes one save.
        if (e.PropertyName != nameof(PresetOption.IsSelected) ||
            sender is not PresetOption option ||
            !option.IsSelected ||
            _loading)
        {
            return;
        }

        _config.PresetId = option.Preset.Id;

        // Picking a preset restores that preset's own pacing, so return to the
        // preset's chosen look instead of silently keeping whatever pace was last
        // picked.
        _config.PhotoSeconds = null;
        SelectNearestPace(option.Preset.PhotoSeconds);

        _store.Save(_config);
    }

    private void OnPaceOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PaceOption.IsSelected) ||
            sender is not PaceOption option ||
            !option.IsSelected ||
            _loading)
        {
            return;
        }

        _config.PhotoSeconds = option.Seconds;
        _store.Save(_config);
    }

    private void SelectNearestPace(double seconds)
    {
        // Ties go to the first in list order; with 10 seconds, Calm (12) and Steady (8) are both 2
        // away and Calm wins.
        var nearest = Paces.OrderBy(p => Math.Abs(p.Seconds - seconds)).First();

        var wasLoading = _loading;
        // Raising _loading stops OnPaceOptionChanged from writing the nearest pace into
        // PhotoSeconds while a preset is still meant to set the pace.
        _loading = true;
        foreach (var pace in Paces)
        {
            pace.IsSelected = pace == nearest;
        }
        _loading = wasLoading;
    }

    // ------------------------------------------------------------------
    // License state
    // ------------------------------------------------------------------

    /// <summary>
    /// What the entitlement says this shell should do with its screens, said in
    /// one place and read by every surface. License entry stays available in
    /// every state — a user whose trial has just ended must be able to find the
    /// key that brought it back, and "buy more" is not the only thing they came
    /// with.
    /// </summary>
    private void RefreshLicenseNotice()
    {
        var decision = _gate.Current;

        // A slideshow already running is never interrupted by anything said here.
        var runningNote = IsPlaying
            ? " The slideshow that's running is unaffected and will keep going."
            : string.Empty;

        LicenseNotice = decision.State switch
        {
            EntitlementState.Trial => TrialLine(decision.DaysRemaining),
            EntitlementState.Licensed => "Licensed.",
            EntitlementState.InGrace => "Your license needs renewing. Everything keeps working for now.",
            EntitlementState.Expired => "Your license has ended. Renew it to start a new slideshow." + runningNote,
            EntitlementState.TrialExpired => "Your trial has ended. Add a license key to start a new slideshow." + runningNote,
            EntitlementState.Revoked => "This license is no longer valid. Please contact support." + runningNote,
            EntitlementState.Unlicensed => "Add a license key to start a slideshow.",
            _ => string.Empty
        };

        // Prominent when there's something to act on — and for a trial only in its
        // final days.
        IsLicenseNoticeProminent =
            decision.State is EntitlementState.Unlicensed or EntitlementState.TrialExpired or EntitlementState.InGrace
                or EntitlementState.Expired or EntitlementState.Revoked ||
            (decision.State == EntitlementState.Trial &&
             decision.DaysRemaining is <= TrialEmphasisThresholdDays);

        ShowLicenseNotice = LicenseNotice.Length > 0;
    }

    // Said as a countdown, not a fraction ("of 14"). The window never showed the
    // denominator, so "Trial 3 of 14" invited the question "3 of 14 what?" —
    // a number is a promise that it means something the user can see.
    private static string TrialLine(int? daysRemaining) =>
        daysRemaining is { } days && days > 0
            ? days == 1 ? "1 day left in your trial." : $"{days} days left in your trial."
            : "Your trial ends today.";

    private void OnLicenseChanged(object? sender, EventArgs e) => RefreshWallState();

    // ------------------------------------------------------------------
    // Updates
    // ------------------------------------------------------------------

    /// <summary>
    /// Shows or clears the optional update notice. Install and Download both
    /// require a known release, so their buttons have to be re-evaluated when
    /// the notice changes. No notice is shown during a slideshow — an update
    /// never interrupts one.
    /// </summary>
    private void RefreshUpdateNotice()
    {
        // A null release while playing hides the notice and also clears the status below.
        var release = IsPlaying ? null : _updates.Available;

        UpdateVersionLine = release is null ? string.Empty : $"Version {release.Version}";
        UpdateReleaseNotes = release?.ReleaseNotes ?? string.Empty;
        ShowUpdateNotice = release is not null;

        InstallUpdateCommand.NotifyCanExecuteChanged();
        DownloadUpdateCommand.NotifyCanExecuteChanged();
        DismissUpdateCommand.NotifyCanExecuteChanged();

        // OpenSettingsCommand's own rule reads IsPlaying only, so nothing else
        // re-evaluates it — told to it directly.
        OpenSettingsCommand.NotifyCanExecuteChanged();
        ExportBundleCommand.NotifyCanExecuteChanged();

        if (release is null)
        {
            // Clears a failed download's status once that release is gone — a
            // stale "try again" line must not outlive the situation it described.
            UpdateStatus = string.Empty;
            UpdateProgress = 0;
        }
    }

    private void OnUpdateChanged(object? sender, EventArgs e) => RefreshUpdateNotice();

    private void RefreshWallState()
    {
        // Holding counts as playing here: anything other than Stopped keeps Start, Settings and
        // updates disabled.
        IsPlaying = _playback.State != WallState.Stopped;

        // CanStartNewSession is read directly: "new slideshow" is the one thing
        // this gate decides that nothing else does.
        CanStart = !IsPlaying && !IsScanning && _media.Count > 0 && _gate.CanStartNewSession;

        RefreshScreensLine();
        RefreshLicenseNotice();
        RefreshStartHint();

        // Update state never blocks a slideshow and never changes CanStart. It is read
        // here alongside wall state only because IsPlaying is what hides the notice.
        RefreshUpdateNotice();

        WallStatus = _playback.State switch
        {
            WallState.Playing => _playback.ScreensInUse == 1
                ? "Showing on 1 screen"
                : $"Showing on {_playback.ScreensInUse} screens",
            WallState.Holding => "Nothing to show yet",
            _ => string.Empty
        };

        // Once start-up has acted, any change to Stopped, including one raised by the controller,
        // records the stop, not only the Stop command.
        if (_playback.State == WallState.Stopped && _startedUp)
        {
            RecordStopped();
        }
    }

    // Names the reason Start is disabled, when there is one the user can act on or wait for.
    private void RefreshStartHint()
    {
        // Scanning is tested before the media count, because _media still holds the old list until
        // the scan ends.
        StartHint = IsPlaying || !HasFolders || !_gate.CanStartNewSession ? string.Empty
            // While the scan is still running, its answer is the whole of what Start is waiting
            // on. This has to come first: the next branch reads _media, which is not settled
            // until the scan has finished.
            : IsScanning ? ScanningStartHint
            : _media.Count == 0 ? NoPhotosStartHint
            : string.Empty;
    }

    /// <summary>
    /// Callable any number of times: once StoppedUtc is set, later calls only stop the heartbeat
    /// and do not move the stop time or save again.
    /// </summary>
    private void RecordStopped()
    {
        _heartbeat.Stop();
        if (_config.Session is { StoppedUtc: not null })
        {
            return;
        }

        if (_config.Session is not null)
        {
            _config.Session.StoppedUtc = DateTime.UtcNow;
            _store.Save(_config);
        }
    }

    private void Beat()
    {
        // No heartbeat is written for a stopped or missing session, so a stale tick after Stop
        // cannot make the session look alive.
        if (_config.Session is null || _config.Session.StoppedUtc is not null)
        {
            return;
        }

        _config.Session.HeartbeatUtc = DateTime.UtcNow;
        _store.Save(_config);
    }

    /// <summary>
    /// Mirrors the shared autostart toggle into the local config and keeps the
    /// checkbox truthful: whatever state the task really ended up in wins,
    /// whether setting it succeeded, timed out or failed. See
    /// <see cref="AutoStartService.SetEnabled"/> — the value it returns is the
    /// real state, and the checkbox must fall back to it rather than keep the
    /// value the user just tried to set.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        // The saved value is what SetEnabled returns, not what was asked for.
        var applied = _autoStart.SetEnabled(value);
        _config.StartWithWindows = applied;
        _store.Save(_config);

        if (applied != value)
        {
            // The real state is the other one — show it, rather than leave a
            // checkbox saying something the scheduled task doesn't.
            _loading = true;
            StartWithWindows = applied;
            _loading = false;
        }
    }

    partial void OnUseEveryScreenChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        _config.UseEveryScreen = value;
        _store.Save(_config);
    }

    partial void OnIncludeVideosChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        _config.IncludeVideos = value;
        _store.Save(_config);
        // The count depends on IncludeVideos, so the rescan follows the save.
        _ = RescanAsync();
    }

    private void RefreshScreensLine()
    {
        var count = PlaybackController.ConnectedScreenCount;
        ScreensLine = count == 1
            ? "1 screen connected"
            : $"{count} screens connected";
    }
}
