using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.ViewModels;
using Fennotec.DisplayEngine.Views;
using Screen = System.Windows.Forms.Screen;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Owns the running slideshows: one window per screen, opened and closed synchronously, the
/// commands that reach them through the control scope, and the free tier's premium clock.
/// </summary>
public partial class SlideshowManager : ObservableObject
{
    private const double ZoomStep = 1.25;

    private readonly List<ManagedSlideshow> _slideshows = new();
    private readonly DispatcherTimer _premiumClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _premiumRunStart;
    private bool _premiumRunning;

    public static SlideshowManager Instance { get; } = new();

    private SlideshowManager()
    {
        _premiumClock.Tick += (_, _) => TickPremiumClock();
    }

    public int ActiveSlideshowCount => _slideshows.Count;

    public bool HasActiveSlideshows => _slideshows.Count > 0;

    /// <summary>Reloaded from its store each time a slideshow is created.</summary>
    public SlideshowGlobalSettings GlobalSettings { get; private set; } = SlideshowGlobalSettings.Load();

    public CollageCoordinator CollageCoordinator { get; } = new();

    /// <summary>
    /// Opens a slideshow window on <paramref name="screen"/> and shows it before returning. The
    /// settings stores are read afresh, since the hosts write them just before this call.
    /// Refused (<see cref="Guid.Empty"/>) when nothing in the pool can be shown, or when
    /// <see cref="SlideshowSettings.LimitSlideshowsToMonitorCount"/> is on and the screen already
    /// has one. A non-interactive slideshow opens without taking the focus.
    /// </summary>
    public Guid CreateSlideshow(SlideshowStartOptions options, Screen screen, bool interactive)
    {
        var settings = SlideshowSettings.Load();
        GlobalSettings = SlideshowGlobalSettings.Load();
        CollageSlideshowSettingsStore.Instance.Reload();

        if (settings.LimitSlideshowsToMonitorCount && _slideshows.Any(s => s.Screen?.DeviceName == screen.DeviceName))
            return Guid.Empty;
        var viewModel = new SlideshowViewModel(Guid.NewGuid(), options, settings);
        if (viewModel.Images.Count == 0) return Guid.Empty;

        var window = new SlideshowWindow { DataContext = viewModel, SlideshowId = viewModel.Id, ShowActivated = interactive };
        // Without the limit every slideshow goes on the primary screen (for testing).
        PlaceOn(window, settings.LimitSlideshowsToMonitorCount ? screen : Screen.PrimaryScreen ?? screen);
        if (settings.AlwaysStartFullScreen)
        {
            window.WindowStyle = WindowStyle.None;
            window.WindowState = WindowState.Maximized;
            viewModel.IsFullScreen = true;
        }

        // One entry per session, however many screens it spans.
        if (_slideshows.Count == 0) EngineServices.Settings.IncrementSlideshowEntryCount();
        var slideshow = new ManagedSlideshow(viewModel.Id, viewModel, window, screen);
        _slideshows.Add(slideshow);
        window.Closed += (_, _) => Unregister(slideshow);
        RaiseCountChanged();

        PowerManagementService.Instance.PreventSleep();
        window.Show();
        viewModel.Start();
        return viewModel.Id;
    }

    public void EnterCollage(Guid id, CollageLayout layout)
    {
        if (Find(id) is { } slideshow)
            ApplyMode(SlideshowDisplayMode.Collage, layout, slideshow.ViewModel);
    }

    /// <summary>Unregisters and closes the window before returning; its own close then finds nothing left to stop.</summary>
    public void StopSlideshow(Guid id)
    {
        if (Find(id) is not { } slideshow) return;
        Unregister(slideshow);
        slideshow.Window.Close();
    }

    public void StopAllSlideshows()
    {
        foreach (var slideshow in _slideshows.ToList())
            StopSlideshow(slideshow.Id);
    }

    public bool IsSlideshowRegistered(Guid id) => Find(id) is not null;

    /// <summary>
    /// Re-reads which sessions are in premium mode (collage, several windows, a Pro transition)
    /// and runs the free user's preview clock while any is. <paramref name="closing"/> is left
    /// out of the count.
    /// </summary>
    public void ReconcilePremiumClock(Window? closing)
    {
        var live = _slideshows.Where(s => s.Window != closing).ToList();
        var multiMonitor = FreeUserSlideshowGate.IsMultiMonitor(live.Count);
        foreach (var viewModel in live.Select(s => s.ViewModel))
        {
            viewModel.IsPremiumSlideshowSession = FreeUserSlideshowGate.IsPremiumModeSession(
                viewModel.IsCollageMode, multiMonitor, viewModel.Settings.TransitionStyle);
            viewModel.ShowUpsell &= viewModel.IsPremiumSlideshowSession;
        }

        var run = !EngineServices.Entitlements.IsPro && live.Any(s => s.ViewModel.IsPremiumSlideshowSession);
        if (run == _premiumRunning) return;
        if (run)
        {
            _premiumRunning = true;
            _premiumRunStart = DateTime.Now;
            _premiumClock.Start();
            TickPremiumClock();
        }
        else
        {
            StopPremiumClock();
        }
    }

    /// <summary>Mirrored scope makes the first slideshow the collage leader and the others its followers.</summary>
    public CollageRole GetCollageRole(Guid id)
    {
        if (GlobalSettings.ControlScope != ControlScope.Mirrored || _slideshows.Count < 2) return CollageRole.Independent;
        return _slideshows[0].Id == id ? CollageRole.MirrorLeader : CollageRole.MirrorFollower;
    }

    /// <summary>The window's own flow orientation where the scope keeps one; null follows the shared setting.</summary>
    public FlowOrientation? FlowOrientationOverride(SlideshowViewModel vm) =>
        vm.FlowOrientationOverride is { } own ? FlowOrientationRouter.Override(GlobalSettings.ControlScope, own) : null;

    public FlowOrientation EffectiveFlowOrientation(SlideshowViewModel vm)
    {
        var shared = CollageSlideshowSettingsStore.Instance.FlowOrientation;
        return FlowOrientationRouter.Effective(GlobalSettings.ControlScope, vm.FlowOrientationOverride ?? shared, shared);
    }

    public void SetFlowOrientation(FlowOrientation orientation, SlideshowViewModel vm)
    {
        if (FlowOrientationRouter.Override(GlobalSettings.ControlScope, orientation) is { } own)
            vm.FlowOrientationOverride = own;
        else
            CollageSlideshowSettingsStore.Instance.FlowOrientation = orientation;
    }

    public void ApplyMode(SlideshowDisplayMode mode, CollageLayout layout, SlideshowViewModel vm)
    {
        vm.CollageLayout = layout;
        vm.DisplayMode = mode;
        ReconcilePremiumClock(null);
    }

    public void ToggleDisplayMode(SlideshowViewModel vm) =>
        ApplyMode(vm.IsCollageMode ? SlideshowDisplayMode.Standard : SlideshowDisplayMode.Collage, vm.CollageLayout, vm);

    public void ReturnToOuterSelection(SlideshowViewModel vm) => vm.ReturnToOriginalPool();

    /// <summary>The ambient filter; every window reloads its photos through it.</summary>
    public void SetImageFilter(ImageFilter filter) => EngineServices.Settings.DisplayImageFilter = filter;

    public void CycleImageFilter() => SetImageFilter(ImageFilterDefinition.Next(EngineServices.Settings.DisplayImageFilter));

    /// <summary>Whether, with duplicate avoidance on, another window shows this photo, on screen or on its wall.</summary>
    internal bool IsShownElsewhere(SlideshowViewModel vm, ImageItem item) =>
        GlobalSettings.DuplicateAvoidance && _slideshows.Any(s => s.ViewModel != vm && s.ViewModel.Shows(item));

    // Scoped commands: FocusedOnly acts on the given window (without one, on the active window);
    // All and Mirrored act on every slideshow, the mirror leader and its followers being all of them.

    /// <summary>Pauses or resumes the scope as one: from a window, the opposite of its state; without one, pause unless all are paused.</summary>
    public void ScopedTogglePlayPause(SlideshowViewModel? vm = null)
    {
        var scope = InScope(vm);
        var pause = vm != null ? !vm.IsPaused : scope.Any(v => !v.IsPaused);
        foreach (var viewModel in scope) viewModel.IsPaused = pause;
    }

    public void ScopedNextImage(SlideshowViewModel? vm = null) => ForScope(vm, v => v.Next());

    public void ScopedPreviousImage(SlideshowViewModel? vm = null) => ForScope(vm, v => v.Previous());

    public void ScopedToggleFullScreen(SlideshowViewModel? vm = null) => ForScope(vm, v => v.IsFullScreen = !v.IsFullScreen);

    public void ScopedZoomIn(SlideshowViewModel? vm = null) => ForScope(vm, v => SetZoom(v, Math.Min(v.ZoomLevel * ZoomStep, 5.0)));

    public void ScopedZoomOut(SlideshowViewModel? vm = null) =>
        ForScope(vm, v => SetZoom(v, Math.Max(v.ZoomLevel / ZoomStep, v.Settings.PreventZoomOutPast1x ? 1.0 : 0.25)));

    public void ScopedResetZoom(SlideshowViewModel? vm = null) => ForScope(vm, v => SetZoom(v, 1.0));

    public void ScopedIncreaseDuration(SlideshowViewModel? vm = null) => ForScope(vm, v => SetDuration(v, v.Settings.DefaultDuration + 1));

    public void ScopedDecreaseDuration(SlideshowViewModel? vm = null) => ForScope(vm, v => SetDuration(v, Math.Max(1, v.Settings.DefaultDuration - 1)));

    public void ScopedToggleSortMode(SlideshowViewModel? vm = null) => ForScope(vm, v => v.CycleSortMode());

    public void ScopedToggleTransitions(SlideshowViewModel? vm = null)
    {
        ForScope(vm, v => v.Settings.EnableTransitions = !v.Settings.EnableTransitions);
        ReconcilePremiumClock(null);
    }

    public void ScopedCycleImageScaling(SlideshowViewModel? vm = null)
    {
        var modes = Enum.GetValues<ImageScalingMode>();
        ForScope(vm, v => v.Settings.ImageScaling = modes[(Array.IndexOf(modes, v.Settings.ImageScaling) + 1) % modes.Length]);
    }

    public void ScopedSetTransitionStyle(TransitionStyle style, SlideshowViewModel? vm = null)
    {
        ForScope(vm, v => v.Settings.TransitionStyle = style);
        ReconcilePremiumClock(null);
    }

    public void ScopedCollageStep(CollageWallStep step, SlideshowViewModel? vm = null) => ForScope(vm, v => v.RequestCollageStep(step));

    private List<SlideshowViewModel> InScope(SlideshowViewModel? vm)
    {
        if (GlobalSettings.ControlScope == ControlScope.FocusedOnly
            && (vm ?? _slideshows.FirstOrDefault(s => s.Window.IsActive)?.ViewModel) is { } focused)
            return new List<SlideshowViewModel> { focused };
        return _slideshows.Select(s => s.ViewModel).ToList();
    }

    private void ForScope(SlideshowViewModel? vm, Action<SlideshowViewModel> action)
    {
        foreach (var viewModel in InScope(vm)) action(viewModel);
    }

    private static void SetZoom(SlideshowViewModel vm, double zoom) => vm.ZoomLevel = vm.BaseZoomLevel = zoom;

    private static void SetDuration(SlideshowViewModel vm, double seconds)
    {
        vm.Settings.DefaultDuration = seconds;
        vm.RestartAdvanceTimer();
    }

    private ManagedSlideshow? Find(Guid id) => _slideshows.FirstOrDefault(s => s.Id == id);

    private void Unregister(ManagedSlideshow slideshow)
    {
        if (!_slideshows.Remove(slideshow)) return;
        RaiseCountChanged();
    }

    private void RaiseCountChanged()
    {
        OnPropertyChanged(nameof(ActiveSlideshowCount));
        OnPropertyChanged(nameof(HasActiveSlideshows));
    }

    /// <summary>Screen bounds are device pixels; the window is placed in DIPs at the main window's scale.</summary>
    private static void PlaceOn(Window window, Screen screen)
    {
        var bounds = screen.Bounds;
        var toDevice = PresentationSource.FromVisual(Application.Current?.MainWindow ?? window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left / toDevice.M11;
        window.Top = bounds.Top / toDevice.M22;
        window.Width = bounds.Width / toDevice.M11;
        window.Height = bounds.Height / toDevice.M22;
    }

    /// <summary>
    /// Counts down the free user's daily premium preview on every premium window; once it has run
    /// out those windows pause behind the upgrade overlay.
    /// </summary>
    private void TickPremiumClock()
    {
        var entitlements = EngineServices.Entitlements;
        var runSeconds = (DateTime.Now - _premiumRunStart).TotalSeconds;
        var tripped = FreeUserSlideshowGate.ShouldTrip(entitlements.IsPro, entitlements.PremiumPreviewSecondsToday,
            runSeconds, entitlements.FreeUserPremiumSecondsPerDay);
        var left = TimeSpan.FromSeconds(Math.Max(0, entitlements.FreeUserPremiumSecondsPerDay - entitlements.PremiumPreviewSecondsToday - runSeconds));

        foreach (var viewModel in _slideshows.Select(s => s.ViewModel).Where(v => v.IsPremiumSlideshowSession))
        {
            viewModel.PremiumCountdown = $"Premium preview {left:m\\:ss}";
            if (!tripped) continue;
            viewModel.IsPaused = true;
            viewModel.ShowUpsell = true;
        }
        if (tripped) StopPremiumClock();
    }

    /// <summary>Adds this run to today's preview seconds and hides the countdowns.</summary>
    private void StopPremiumClock()
    {
        _premiumClock.Stop();
        if (_premiumRunning)
            EngineServices.Entitlements.PremiumPreviewSecondsToday += (DateTime.Now - _premiumRunStart).TotalSeconds;
        _premiumRunning = false;
        foreach (var slideshow in _slideshows) slideshow.ViewModel.PremiumCountdown = null;
    }
}
