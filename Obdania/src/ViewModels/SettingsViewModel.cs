using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;
using Obdania.Branding;
using Obdania.Diagnostics;
using Obdania.Licensing;
using Obdania.Presets;
using Obdania.Services;
using Obdania.Updates;

namespace Obdania.ViewModels;

/// <summary>
/// The Settings page.
///
/// Starting with Windows goes through the registry. The change runs at once,
/// and if this machine won't allow it, the toggle reads back what actually
/// happened rather than what was asked for. Every other setting is saved to
/// disk as soon as it changes.
///
/// There is no edit button anywhere because there is no draft: a draft would be
/// a second copy of the truth, and the first copy lands on disk the moment the
/// value changes.
///
/// None of these settings affect a slideshow that's already showing. The next
/// one is the first to pick up anything changed here, and the page says so
/// itself.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IConfigStore _store;
    private readonly ShellConfig _config;
    private readonly IUpdateNotifier _updates;
    private readonly AutoStartService _autoStart;
    private readonly Func<bool> _isPlaying;
    private readonly LicenseService? _licensing;

    private bool _loading = true;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _includeVideos = true;

    [ObservableProperty]
    private bool _useEveryScreen = true;

    [ObservableProperty]
    private PhotoOrder _order;

    [ObservableProperty]
    private double _transitionSeconds = PresetMapper.DefaultTransitionSeconds;

    [ObservableProperty]
    private TransitionStyle _transition = TransitionStyle.KenBurns;

    [ObservableProperty]
    private bool _preventSamePhotoOnTwoScreens = true;

    public SettingsViewModel(IConfigStore store, ShellConfig config, IUpdateNotifier updates,
        AutoStartService autoStart, IAsyncRelayCommand? installUpdateCommand = null,
        Func<bool>? isPlaying = null, LicenseService? licensing = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _autoStart = autoStart ?? throw new ArgumentNullException(nameof(autoStart));
        InstallUpdateCommand = installUpdateCommand;
        // With no playback callback, CanChange is always true and the page never locks.
        _isPlaying = isPlaying ?? (() => false);
        _licensing = licensing;

        // Branding gets the same playback callback, so it locks under the same condition as this
        // page.
        Brand = new BrandingViewModel(_isPlaying);

        // The registry answer, not what we last asked for: a machine where the
        // key is locked has to read back as what actually happened.
        StartWithWindows = _autoStart.IsEnabled();
        IncludeVideos = _config.IncludeVideos;
        UseEveryScreen = _config.UseEveryScreen;
        Order = _config.Order;
        // Null in config falls back to the same 0.25 as the field default. Values outside 0–2 from
        // the file are not clamped here.
        TransitionSeconds = _config.TransitionSeconds ?? PresetMapper.DefaultTransitionSeconds;
        // A raw value FromRawValue doesn't recognise gives null, which falls back to Ken Burns
        // rather than failing to open the page.
        Transition = TransitionStyles.FromRawValue(_config.Transition) ?? TransitionStyle.KenBurns;
        PreventSamePhotoOnTwoScreens = _config.PreventSamePhotoOnTwoScreens;

        // Cleared last, so no assignment above reaches Persist or SetEnabled.
        _loading = false;
    }

    // ---- Page copy, taken from Wording ------------------------------------------

    public string AppliesNextStart => Wording.AppliesNextStart;

    public string OrderCaption => Wording.OrderCaption;

    public string TransitionCaption => Wording.TransitionCaption;

    public string MotionCaption => Wording.MotionCaption;

    public string DuplicateCaption => Wording.DuplicateCaption;

    // ---- Platform feature gating ---------------------------------------------
    // Hide options a shell can't use rather than showing one the engine ignores.

    public bool ShowSlideshowOptions =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.AdvancedPanel);

    public bool ShowIncludeVideosToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.IncludeVideosToggle);

    public bool ShowMultiDisplayToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.MultiDisplayToggle);

    public bool ShowAutoStartToggle =>
        ShellFeatures.Current.IsOn(ShellFeatureFlag.AutoStartToggle);

    /// <summary>True when any slideshow option is shown; with none, the whole
    /// tab goes.</summary>
    public bool ShowSlideshowTab =>
        ShowSlideshowOptions || ShowIncludeVideosToggle || ShowMultiDisplayToggle;

    public BrandingViewModel Brand { get; }

    public string BrandName => BrandProfile.Current.Name;

    /// <summary>
    /// InstalledVersion is read on each get, and this property is never raised, so a binding shows
    /// the value from when it first read it.
    /// </summary>
    public string InstalledVersionLine => $"{BrandName} {_updates.InstalledVersion}";

    // ---- Photos ----------------------------------------------------------------

    /// <summary>
    /// Three radio buttons onto the one <see cref="Order"/>, which is what's
    /// persisted — there's no sensible "neither is set" reading.
    /// </summary>
    public bool IsShuffled
    {
        get => Order == PhotoOrder.Shuffled;
        // Setting false is ignored: a radio group unchecking the old button must not change Order;
        // only the newly checked one writes.
        set { if (value) Order = PhotoOrder.Shuffled; }
    }

    public bool IsChronological
    {
        get => Order == PhotoOrder.Chronological;
        set { if (value) Order = PhotoOrder.Chronological; }
    }

    public bool IsByName
    {
        get => Order == PhotoOrder.ByName;
        set { if (value) Order = PhotoOrder.ByName; }
    }

    // ---- Motion ----------------------------------------------------------------

    /// <summary>Seven radio buttons onto the one <see cref="Transition"/>, which
    /// is what's actually persisted — same pattern as <see cref="IsShuffled"/>
    /// above, for the same reason: there's no sensible "none checked" state,
    /// it's always one of the seven.</summary>
    public bool IsKenBurns
    {
        get => Transition == TransitionStyle.KenBurns;
        set { if (value) Transition = TransitionStyle.KenBurns; }
    }

    public bool IsCrossFade
    {
        get => Transition == TransitionStyle.CrossFade;
        set { if (value) Transition = TransitionStyle.CrossFade; }
    }

    public bool IsSlide
    {
        get => Transition == TransitionStyle.Slide;
        set { if (value) Transition = TransitionStyle.Slide; }
    }

    public bool IsZoom
    {
        get => Transition == TransitionStyle.Zoom;
        set { if (value) Transition = TransitionStyle.Zoom; }
    }

    public bool IsFlip
    {
        get => Transition == TransitionStyle.Flip;
        set { if (value) Transition = TransitionStyle.Flip; }
    }

    public bool IsRandomMotion
    {
        get => Transition == TransitionStyle.Random;
        set { if (value) Transition = TransitionStyle.Random; }
    }

    public bool IsCut
    {
        get => Transition == TransitionStyle.None;
        set { if (value) Transition = TransitionStyle.None; }
    }

    /// <summary>Cut has no handover to time, and Ken Burns drifts for the whole
    /// photo regardless, so the slider is only meaningful for the other
    /// styles.</summary>
    public bool TransitionLengthApplies => Transition != TransitionStyle.None && Transition != TransitionStyle.KenBurns;

    /// <summary>The slider's own range: zero is an instant swap, two seconds
    /// the longest handover. <see cref="TransitionSeconds"/> itself stays the
    /// authoritative value.</summary>
    public double MinTransitionSeconds => PresetMapper.MinTransitionSeconds;

    /// <summary>
    /// The same upper bound as the clamp in OnTransitionSecondsChanged.
    /// </summary>
    public double MaxTransitionSeconds => PresetMapper.MaxTransitionSeconds;

    /// <summary>A live readout of where the slider is, so the value isn't only
    /// visible indirectly through how the picture moves.</summary>
    public string TransitionLine => TransitionSeconds <= 0
        ? "Instant"
        : $"{TransitionSeconds:0.00} seconds";

    public IAsyncRelayCommand? InstallUpdateCommand { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool _isChecking;

    /// <summary>
    /// What the last check from this page's own button found, for the one line
    /// under its buttons. Only <see cref="CheckForUpdatesCommand"/> below
    /// changes it.
    /// </summary>
    [ObservableProperty]
    private string _updateStatus = Wording.NotYetChecked;

    /// <summary>Whether the last check found something to install — what makes
    /// the install button on this same page mean something rather than sit
    /// disabled. Resets to <c>false</c> the moment another check starts, so a
    /// stale <c>true</c> from an earlier result can't leave the button live
    /// while a fresh check is still running.</summary>
    [ObservableProperty]
    private bool _canInstallUpdate;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckForUpdates()
    {
        // Checked again here as well as in CanCheck, because CanExecute is only re-evaluated when
        // IsChecking changes, not when a slideshow starts.
        if (!CanChange)
            return;

        IsChecking = true;
        UpdateStatus = Wording.CheckingNow;
        // Cleared before the await so an earlier true can't leave the install button live during
        // this check.
        CanInstallUpdate = false;

        try
        {
            // force: true — a person explicitly asked.
            var result = await _updates.CheckNowAsync(force: true);
            UpdateStatus = result.Message;
            // Needs an install command to exist, and no slideshow running at the moment the result
            // arrives, which may be after playback began during the await.
            CanInstallUpdate = result.Outcome == UpdateCheckOutcome.UpdateAvailable
                && InstallUpdateCommand is not null
                && CanChange;
        }
        catch (Exception ex)
        {
            // Worth knowing, not worth a stack trace on screen.
            ErrorLog.WriteLine($"On-demand update check failed unexpectedly: {ex.Message}");
            // Fixed copy rather than ex.Message; the message only goes to the log.
            UpdateStatus = "Couldn't reach the update service. Check this computer's internet connection and try again.";
        }
        finally
        {
            // In finally so a thrown check still re-enables the button through
            // NotifyCanExecuteChangedFor.
            IsChecking = false;
        }
    }

    /// <summary>
    /// Both conditions must hold: not mid-check, and no slideshow playing.
    /// </summary>
    private bool CanCheck() => !IsChecking && CanChange;

    // ---- License check -----------------------------------------------------

    /// <summary>
    /// Whether this page should offer the button at all. <see cref="LicenseService"/>
    /// is optional rather than required so a shell that doesn't carry a licence
    /// check can still construct this view model the same way — the copy on the
    /// page reads just as well with this row simply absent.
    /// </summary>
    public bool ShowLicenceCheck => _licensing is not null;

    [ObservableProperty]
    private string _licenceStatus = Wording.LicenceNotYetChecked;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckLicenceCommand))]
    private bool _isCheckingLicence;

    /// <summary>
    /// Runs <see cref="LicenseService.RefreshAsync"/> with <c>force: true</c>,
    /// so a click always asks afresh instead of just re-reading whatever the
    /// last check already cached.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckLicence))]
    private async Task CheckLicence()
    {
        // Returns silently when no licensing service was given; ShowLicenceCheck hides the row in
        // that case.
        if (_licensing is null || !CanChange)
            return;

        IsCheckingLicence = true;
        LicenceStatus = Wording.CheckingNow;

        try
        {
            // Unlike the update check, CanChange is not re-checked after this await; the status
            // text is simply replaced.
            var result = await _licensing.RefreshAsync(force: true);
            LicenceStatus = Wording.ForLicenceCheck(result);
        }
        catch (Exception ex)
        {
            // Worth knowing but never worth a stack trace on screen, same
            // handling as CheckForUpdatesCommand above.
            ErrorLog.Write("LicenceCheck", ex);
            // Same text as the CouldNotReach outcome, so an exception and an unreachable server
            // read alike.
            LicenceStatus = Wording.LicenceCouldNotReach;
        }
        finally
        {
            IsCheckingLicence = false;
        }
    }

    /// <summary>
    /// Same shape as CanCheck, but with its own busy flag, so the two checks can run at once.
    /// </summary>
    private bool CanCheckLicence() => !IsCheckingLicence && CanChange;

    /// <summary>
    /// Copy for this page, in one place rather than inline next to the code
    /// that uses it, and public so a test can pin the output without standing
    /// the whole page up.
    ///
    /// Each reading here is what is true about *this computer*, written without
    /// blaming anyone — only the withdrawn case asks a person to contact
    /// support, because that's the one that needs something from a person
    /// rather than a retry.
    /// </summary>
    public static class Wording
    {
        public const string AppliesNextStart =
            "Changes take effect the next time a slideshow starts. Nothing here can affect a slideshow that's already showing.";

        public const string CheckingNow = "Checking…";

        public const string NotYetChecked =
            "Obdania looks for updates by itself once a day, a few minutes after it opens.";

        public const string LicenceNotYetChecked =
            "Obdania confirms this license with the licensing server by itself, about once an hour and whenever it opens.";

        public const string LicenceConfirmed = "This license is confirmed. Nothing needs doing.";

        public const string LicenceWithdrawn =
            "This license is no longer valid for this computer. A slideshow that's already showing is unaffected and will keep going; a new one can't be started until this is sorted out. Please contact support.";

        public const string LicenceCouldNotReach =
            "Couldn't reach the licensing server, so nothing was changed. This computer keeps working exactly as it was — try again when it's back online.";

        public const string LicenceNotChecked = "This computer's license couldn't be checked from here. Nothing was changed.";

        /// <summary>
        /// What the licence row reads once a check has actually run — one
        /// sentence per <see cref="LicenseCheckOutcome"/>.
        /// </summary>
        public static string ForLicenceCheck(LicenseCheckResult result) => result.Outcome switch
        {
            LicenseCheckOutcome.Confirmed => LicenceConfirmed,
            LicenseCheckOutcome.Withdrawn => LicenceWithdrawn,
            LicenseCheckOutcome.Failed => LicenceCouldNotReach,
            _ => LicenceNotChecked,
        };

        /// <summary>Why Shuffled leads, for anyone who wants it said where it's
        /// tested rather than only inside the page.</summary>
        public const string OrderCaption =
            "Shuffled is right for a wall that runs for an hour or more. The other two keep a folder the family arranged in the order they arranged it.";

        public const string TransitionCaption =
            "How long one photo takes to become the next. Ken Burns drifts for the whole photo and ignores this.";

        public const string MotionCaption =
            "Ken Burns is right for a wall people glance at from across a room. Cut and Cross-fade are quieter; the rest are for a screen people sit in front of.";

        public const string DuplicateCaption =
            "On more than one screen, the same photo showing twice at once reads as a fault rather than a choice.";
    }

    /// <summary>
    /// Whether the page should accept a change at all — the same guard every
    /// <c>Persist</c> in this file carries, named so the card's own IsEnabled
    /// bindings in XAML can read the identical condition rather than growing a
    /// second test of it.
    /// </summary>
    public bool CanChange => !_isPlaying();

    /// <summary>
    /// Writes the whole config back on every change. Does nothing while this
    /// page is still reading values into itself, so opening it can't write the
    /// file.
    ///
    /// Does nothing either while a slideshow is playing — the same rule as
    /// <see cref="CanChange"/>, checked once here rather than at every setting.
    /// </summary>
    private void Persist(Action<ShellConfig> change)
    {
        // Skipped while the constructor is still copying config values in, because each assignment
        // there fires its Changed hook. Without the _loading test, opening the page would rewrite
        // the file once per setting.
        if (_loading || !CanChange)
            return;

        // Mutates the shared ShellConfig in place and then saves the whole object, so every save
        // also carries whatever other fields were last set on it.
        change(_config);
        _store.Save(_config);
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Same two guards as Persist, repeated here because this setting goes through the registry
        // first rather than through Persist.
        if (_loading || !CanChange)
            return;

        // SetEnabled returns what the machine actually ended up with, which can differ from what
        // was asked. The config stores that result, not the request.
        var willRunAtLogin = _autoStart.SetEnabled(value);
        _config.StartWithWindows = willRunAtLogin;
        _store.Save(_config);

        // A locked-down machine refused: put the toggle back to what's true.
        // The reentrant set is guarded by _loading so this can't loop.
        if (willRunAtLogin != value)
        {
            // The write-back fires this same hook again; with _loading set it returns at once
            // instead of calling SetEnabled a second time.
            _loading = true;
            StartWithWindows = willRunAtLogin;
            _loading = false;
        }
    }

    partial void OnIncludeVideosChanged(bool value) =>
        Persist(c => c.IncludeVideos = value);

    partial void OnUseEveryScreenChanged(bool value) =>
        Persist(c => c.UseEveryScreen = value);

    partial void OnOrderChanged(PhotoOrder value)
    {
        Persist(c => c.Order = value);
        // Three radio buttons over one value — raise all three so nothing reads
        // a stale checked state after this changes underneath it.
        OnPropertyChanged(nameof(IsShuffled));
        // Raised even when the persist was skipped during a slideshow, so the radio buttons still
        // follow Order.
        OnPropertyChanged(nameof(IsChronological));
        OnPropertyChanged(nameof(IsByName));
    }

    partial void OnTransitionSecondsChanged(double value)
    {
        // Clamped to 0–2 only on the way to disk, so the property itself can hold, say, 3.5 while
        // 2.0 is saved; the readout still shows 3.50 until the page is reopened.
        Persist(c => c.TransitionSeconds = Math.Clamp(value, PresetMapper.MinTransitionSeconds, PresetMapper.MaxTransitionSeconds));
        // TransitionLine is computed from TransitionSeconds, so it has to be raised by hand here.
        OnPropertyChanged(nameof(TransitionLine));
    }

    /// <summary>Ken Burns is a whole-photo drift rather than a handover
    /// between two photos, so the slider goes inert under it (see
    /// <see cref="TransitionLengthApplies"/>) and the page doesn't promise
    /// something that can't happen.</summary>
    partial void OnTransitionChanged(TransitionStyle value)
    {
        Persist(c => c.Transition = TransitionStyles.RawValue(value));
        // Seven radio buttons over one value — raise all seven, the same way
        // OnOrderChanged above does for its three.
        OnPropertyChanged(nameof(IsKenBurns));
        OnPropertyChanged(nameof(IsCrossFade));
        OnPropertyChanged(nameof(IsSlide));
        OnPropertyChanged(nameof(IsZoom));
        OnPropertyChanged(nameof(IsFlip));
        OnPropertyChanged(nameof(IsRandomMotion));
        OnPropertyChanged(nameof(IsCut));
        // TransitionLengthApplies depends on Transition too, so it is raised alongside the seven
        // radio buttons, or the slider would keep its old enabled state.
        OnPropertyChanged(nameof(TransitionLengthApplies));
    }

    partial void OnPreventSamePhotoOnTwoScreensChanged(bool value) =>
        Persist(c => c.PreventSamePhotoOnTwoScreens = value);
}
