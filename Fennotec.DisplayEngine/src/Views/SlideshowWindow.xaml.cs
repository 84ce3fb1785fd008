/*
 * Hosts one slideshow's window: it shows the current item on two crossfade layers or a collage
 * wall, and turns keyboard, mouse and menu input into calls on the view model and the shared
 * SlideshowManager. The view model arrives through DataContext after construction, so wiring
 * happens from DataContextChanged, Loaded and OnInitialized, and many handlers return early while
 * ViewModel is null. Two one-shot dispatcher timers hide the control overlay and the cursor after
 * inactivity; pointer, button and wheel activity restarts them, and ShowControls changes on the
 * view model drive the fade animations. A static unattended flag, read live from the shell on each
 * check, makes most input paths swallow input and keeps the control chrome hidden. Closing the
 * window stops the timers, restores the cursor and runs the view model's stop command.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.ViewModels;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Controls;
using System.Windows.Controls.Primitives;

namespace Fennotec.DisplayEngine.Views;

/// <summary>
/// Window for displaying a single image with navigation controls
/// </summary>
public partial class SlideshowWindow : Window
{
    /// <summary>
    /// Counts down from the last pointer movement; when it fires it sets ShowControls false and
    /// stops itself, so it runs once per restart. Its five-second interval is only a starting value
    /// and is replaced from settings on every restart.
    /// </summary>
    private DispatcherTimer _hideControlsTimer;
    /// <summary>
    /// One-shot countdown that hides the cursor after 2.5 seconds without pointer activity.
    /// </summary>
    private DispatcherTimer _hideCursorTimer;
    /// <summary>
    /// Last grid-relative pointer position during a drag-pan; each move adds the difference from it
    /// to the image translation, then replaces it.
    /// </summary>
    private Point? _lastPanPoint;
    /// <summary>
    /// True only between a left press on an image zoomed above 1x and the matching release; only
    /// then do moves pan.
    /// </summary>
    private bool _isPanning;
    /// <summary>
    /// Last window-relative pointer position seen by Window_MouseMove, used to drop move events
    /// that report no actual travel.
    /// </summary>
    private Point? _lastMouseMovePosition;
    /// <summary>
    /// View model whose PropertyChanged currently feeds the motion handler; kept so the handler can
    /// be detached when DataContext changes and so subscribing to the same instance again is
    /// skipped.
    /// </summary>
    private SlideshowViewModel? _motionSubscription;
    // Set when a video hand-off to the external player paused the slideshow;
    // cleared (and playback resumed) when the window is activated again.
    private bool _pausedForExternalLaunch;

    /// <summary>
    /// Reads DataContext on every access, so handlers and lambdas see the current view model rather
    /// than the one present when they were created; the explicit cast throws if DataContext holds
    /// some other type.
    /// </summary>
    private SlideshowViewModel? ViewModel => (SlideshowViewModel?)DataContext;
    /// <summary>
    /// Not assigned in this class; HandleEscapeKey uses it to ask the manager whether this window
    /// is registered and to stop exactly this slideshow.
    /// </summary>
    public Guid SlideshowId { get; set; }

    // Unattended-mode input lockdown: in an unattended window nothing is
    // user-manipulable except a pointer actually moving — no keys, no clicks,
    // no wheel, no context menu.
    private static bool IsUnattended =>
        EngineServices.Shell.IsUnattended;

    /// <summary>
    /// The timers are created right after InitializeComponent so every later handler that touches
    /// them finds them non-null.
    /// </summary>
    public SlideshowWindow()
    {
        InitializeComponent();
        SetupControlHideTimer();
        SetupCursorHideTimer();

        // These three report button and wheel activity as cursor activity; as Preview handlers on
        // the window they run before any child element sees the event.
        PreviewMouseDown += (_, _) => NoteCursorActivity();
        PreviewMouseUp += (_, _) => NoteCursorActivity();
        PreviewMouseWheel += (_, _) => NoteCursorActivity();

        // Unattended lockdown (see IsUnattended above).
        PreviewMouseDown += (_, e) => { if (IsUnattended) e.Handled = true; };
        // Registered after the activity handlers, so in unattended mode the activity call runs
        // first and returns at once, then the event is marked handled, which stops the tunnel and
        // the bubbling event before any child reacts.
        PreviewMouseUp += (_, e) => { if (IsUnattended) e.Handled = true; };
        PreviewMouseWheel += (_, e) => { if (IsUnattended) e.Handled = true; };
        // Marking ContextMenuOpening handled keeps every element's context menu closed in
        // unattended mode.
        ContextMenuOpening += (_, e) => { if (IsUnattended) e.Handled = true; };
        // Loaded handlers run in subscription order: the main load work first, then the premium
        // clock reconcile, then the motion subscription.
        Loaded += SlideshowWindow_Loaded;
        Loaded += (_, _) => SlideshowManager.Instance.ReconcilePremiumClock(null);
        // Closing passes this window to the manager's reconcile call, while loading passes null.
        Closed += (_, _) => SlideshowManager.Instance.ReconcilePremiumClock(this);
        Activated += SlideshowWindow_Activated;
        // Either event may be the first moment the view model is present; EnsureMotionSubscription
        // ignores repeats for the same instance.
        DataContextChanged += (_, _) => EnsureMotionSubscription();
        Loaded += (_, _) => EnsureMotionSubscription();
        // Pan offsets are fractions of the canvas, so every resize recomputes the pixel offsets
        // from the new size.
        SizeChanged += (_, _) => ApplyTransitionMotion();
    }

    /// <summary>
    /// Subscribes to the view-model's motion property after the DataContext arrives
    /// (it is bound in XAML, so the constructor cannot reliably subscribe). Motion
    /// changes additionally re-run on size changes so the frame reading stays
    /// aspect-correct as the window resizes.
    /// </summary>
    private void EnsureMotionSubscription()
    {
        // Uses "as" rather than the ViewModel cast, so a DataContext of another type is treated as
        // no view model and simply unsubscribes.
        var viewModel = DataContext as SlideshowViewModel;
        // The same instance, including null twice, means already wired; returning here keeps a
        // second handler from applying motion twice per change.
        if (viewModel == _motionSubscription) return;

        // Detaches from the previous view model first so it no longer drives this window's layers.
        if (_motionSubscription != null)
            _motionSubscription.PropertyChanged -= OnViewModelPropertyChangedForMotion;

        _motionSubscription = viewModel;

        if (viewModel == null) return;

        viewModel.PropertyChanged += OnViewModelPropertyChangedForMotion;
        // Applies once right away so the layers reflect the motion already in place instead of
        // waiting for the next CurrentMotion change.
        ApplyTransitionMotion();
    }

    private void OnViewModelPropertyChangedForMotion(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only CurrentMotion changes re-apply; every other property change is ignored by this
        // handler.
        if (e.PropertyName == nameof(SlideshowViewModel.CurrentMotion))
            ApplyTransitionMotion();
    }

    /// <summary>
    /// Writes the committed transition state onto the two crossfade layers: group
    /// scale (zoom), coordinate-shift offset (pan) and horizontal-flip parameters
    /// for the rotateY effect.
    /// </summary>
    private void ApplyTransitionMotion()
    {
        // Returns until both the view model and the XAML-named layer transforms exist;
        // SizeChanged, Loaded and OnInitialized can reach this before either is ready.
        if (ViewModel == null || PrimaryLayerScale == null) return;

        var motion = ViewModel.CurrentMotion;
        var primaryIsFront = ViewModel.PrimaryLayerIsFront;

        // Uses the layer host's size when the host exists, otherwise the window's own size.
        double canvasWidth = ImageLayerHost?.ActualWidth ?? ActualWidth;
        double canvasHeight = ImageLayerHost?.ActualHeight ?? ActualHeight;

        // The second call gets the negated flag, so exactly one layer is treated as incoming and
        // the other as outgoing; when PrimaryLayerIsFront flips, the two layers swap roles.
        ApplyLayerMotion(motion, primaryIsFront, canvasWidth, canvasHeight, PrimaryLayerScale, PrimaryLayerFlip, PrimaryLayerFlipSkew, PrimaryLayerOffset);
        ApplyLayerMotion(motion, !primaryIsFront, canvasWidth, canvasHeight, SecondaryLayerScale, SecondaryLayerFlip, SecondaryLayerFlipSkew, SecondaryLayerOffset);
    }

    /// <summary>
    /// Maps one getter-per-parameter motion onto a layer's three transforms. Pan is
    /// authored as an aspect-correct fraction of the canvas, so the pixel offset is
    /// resolved against the live canvas here; zoom and flip are canvas-independent.
    /// </summary>
    private static void ApplyLayerMotion(
        TransitionMotion motion, bool incoming, double width, double height,
        ScaleTransform scale, ScaleTransform flip, SkewTransform flipSkew, TranslateTransform offset)
    {
        // Whole-layer zoom.
        double transformScale = motion.Scale(incoming);
        // Both axes get the same factor so the image keeps its aspect ratio while zooming.
        scale.ScaleX = transformScale;
        scale.ScaleY = transformScale;

        // Horizontal "turn": cos(θ) flattens the width toward (or away from) edge-on
        // and the skew leans the rectangle a little as it turns. All terms are 0
        // at resting presentation, so the standing transform stays neutral.
        var angleRadians = motion.RotationDegrees(incoming) * Math.PI / 180.0;
        // Example: 0° gives 1 (full width), 60° gives 0.5, 90° gives about 0; past 90° the cosine
        // is negative and is clamped to 0, so the layer is never mirrored.
        flip.ScaleX = Math.Max(0.0, Math.Cos(angleRadians));
        flip.ScaleY = 1.0;
        // Follows sin θ with its sign reversed: zero at 0°, largest at 90°, and leaning the other
        // way for negative angles.
        flipSkew.AngleY = -Math.Sin(angleRadians) * TransitionMotion.FlipPerspective * 20.0;
        // AngleX is reset on every call so no skew on that axis carries over between transitions.
        flipSkew.AngleX = 0.0;

        // Offset receives the live canvas size, which is how the authored fractions become pixel
        // distances.
        var (dx, dy) = motion.Offset(incoming, width, height);
        offset.X = dx;
        offset.Y = dy;
    }

    // Hands the current video off to the configured external player. Photos never
    // hand off. In-app playback is paused so audio doesn't double.
    private void LaunchCurrentVideoInExternalPlayer(string surface)
    {
        if (IsUnattended) return; // defense in depth: unattended has no external launch affordance
        var vm = ViewModel;
        // Returns when nothing is shown or the item is a photo, so the button and the O key do
        // nothing on images.
        if (vm?.CurrentImage == null || !vm.CurrentImage.IsVideo) return;

        // Pauses only a running slideshow and only then sets the flag, so a later activation
        // resumes only what this hand-off paused; an already paused slideshow stays paused
        // afterwards.
        if (!vm.IsPaused)
        {
            vm.IsPaused = true;
            _pausedForExternalLaunch = true;
        }

        // The surface label tells the launcher which control started the hand-off; the button and
        // the O key pass different labels.
        ExternalPlayerLauncher.Instance.LaunchInPreferred(vm.CurrentImage.FilePath, surface, vm.CurrentImage);
    }

    /// <summary>
    /// The first activation after a hand-off resumes playback; the flag is cleared first so later
    /// activations leave IsPaused alone.
    /// </summary>
    private void SlideshowWindow_Activated(object? sender, EventArgs e)
    {
        if (_pausedForExternalLaunch)
        {
            _pausedForExternalLaunch = false;
            if (ViewModel != null)
                ViewModel.IsPaused = false;
        }
    }

    // Control-bar "Open externally" button — same path as the hotkey.
    private void OpenExternallyButton_Click(object sender, RoutedEventArgs e)
    {
        LaunchCurrentVideoInExternalPlayer("slideshow_button");
    }

    /// <summary>
    /// Runs as async void because of the delay near the end; everything before the await completes
    /// synchronously inside the Loaded event.
    /// </summary>
    private async void SlideshowWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The brand overlay goes first because its active corner decides the image info overlay's
        // vertical alignment further down.
        ApplyBrandOverlay();

        // Collage co-host wiring: the collage view hosted in this window dives into
        // standard mode for a picked tile instead of pinning a photo full-screen.
        if (CollageHost is not null && ViewModel is { } vm)
        {
            // vm is the view model present at load time; the lambdas below that read ViewModel
            // look it up again each time they run, while the two event subscriptions stay on vm.
            var mgr = SlideshowManager.Instance;
            CollageHost.Coordinator = mgr.CollageCoordinator;
            // The resolver re-reads ViewModel.Id on each call, while the Role assignment below
            // sets the role once from the load-time id.
            CollageHost.RoleResolver = () => mgr.GetCollageRole(ViewModel.Id);
            // Orientation override lives on the view model — per-window
            // presentation state, null = use the global setting.
            CollageHost.OrientationOverrideResolver = () => mgr.FlowOrientationOverride(ViewModel);
            CollageHost.Role = mgr.GetCollageRole(vm.Id);
            // A drill-in request is dropped in unattended mode; otherwise the picked item goes to
            // the view model's switch into standard mode.
            CollageHost.DrillInRequested += item =>
            {
                if (IsUnattended) return; // defense in depth: no dive out of unattended
                ViewModel.DrillInToStandard(item);
            };
            CollageHost.OnImageReveal = () => ViewModel.CollageWillRevealImage();
            // Wall save/restore hooks: captured on tear down, restored on rebuild.
            CollageHost.CaptureWall = state => ViewModel.CollageWallSnapshot = state;
            // Capture stores the wall state on the view model and restore reads it back, so the
            // snapshot outlives a torn-down collage host.
            CollageHost.RestoreWall = () => ViewModel.CollageWallSnapshot;
            // Nav steps requested by the view model drive the live wall host.
            Action<CollageWallStep> stepWall = step => CollageHost.StepWall(step);
            // Subscribed on the load-time view model; the Closed handler below unsubscribes from
            // that same captured instance, even if DataContext has changed meanwhile.
            vm.CollageWallStepRequested += stepWall;
            var steppedViewModel = vm;
            Closed += (_, _) => steppedViewModel.CollageWallStepRequested -= stepWall;
            // Every column-count change writes back through the view model.
            CollageHost.FlowColumnsChanged += cols => ViewModel.CollageFlowColumns = cols;
            // Same context menu a standard-mode photo gets.
            CollageHost.BuildTileContextMenu = item =>
                IsUnattended ? null : EngineServices.Shell.CreateImageContextMenu(item, ViewModel);
            // Keep the tile pool synced with images removed from the pool, until this window closes.
            Action<ImageItem> removeFromWall = item => CollageHost.RemoveImageFromWall(item);
            // Same pairing as the wall-step handler: removals from the pool are mirrored on the
            // wall until this window closes.
            vm.ImageRemovedFromPool += removeFromWall;
            Closed += (_, _) => steppedViewModel.ImageRemovedFromPool -= removeFromWall;
        }

        // Brings the cycle glyph in line with the stored auto-cycle setting before the controls
        // are first seen.
        UpdateCycleToggleVisual();

        // Initialize overlay with ShowControls state
        // Since positions are now either 0 (hidden) or 1 (visible), we can use ShowControls directly
        if (ViewModel != null)
        {
            // ShowControls maps to fully visible or fully hidden: 1 when true, 0 when false.
            double initialOpacity = ViewModel.ShowControls ? 1.0 : 0.0;
            
            // ImageInfoOverlay - direct opacity binding
            if (ImageInfoOverlay != null)
            {
                // Respect AlwaysShowImageInfo setting on init
                ImageInfoOverlay.Opacity = ViewModel.Settings.AlwaysShowImageInfo ? 1.0 : initialOpacity;
            }

            // The countdown pill starts at the same opacity as the controls, with no always-show
            // exception.
            PremiumCountdownPill.Opacity = initialOpacity;
            
            // Find and set exit hint opacity
            if (ImageInfoOverlay?.Parent is Grid imageGrid)
            {
                // The exit hint is taken to be the first Grid child aligned right and top in the
                // info overlay's parent; if none matches, nothing changes.
                // AnimateControlVisibility repeats this exact match, so both must stay in step
                // with the layout.
                foreach (var child in imageGrid.Children)
                {
                    if (child is Grid grid && grid.HorizontalAlignment == HorizontalAlignment.Right && grid.VerticalAlignment == VerticalAlignment.Top)
                    {
                        // This is the exit hint
                        grid.Opacity = initialOpacity;
                        break;
                    }
                }
            }

            // Control overlay: direct opacity application
            if (Content is Grid mainGrid)
            {
                // The control bar is taken to be the first Grid child of the root grid aligned
                // bottom and center; AnimateControlVisibility uses the same match.
                foreach (var child in mainGrid.Children)
                {
                    if (child is Grid grid && grid.VerticalAlignment == VerticalAlignment.Bottom && grid.HorizontalAlignment == HorizontalAlignment.Center)
                    {
                        grid.Opacity = initialOpacity;
                        break;
                    }
                }
            }
        }

        // Keyboard shortcut onboarding tooltip, shown until dismissed; never in unattended mode.
        if (!IsUnattended && EngineServices.Settings.ShouldShowKeyboardShortcutsTip())
        {
            await Task.Delay(1000); // Give it a moment to appear amidst all the loading
            KeyboardShortcutsOverlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Any exception while applying or fading in the brand overlay is written to the console and
    /// the overlay step is skipped, so the rest of loading continues.
    /// </summary>
    private void ApplyBrandOverlay()
    {
        if (CustomerBrandOverlay is null) return;
        try
        {
            // The fade-in time reuses the slideshow's transition duration when settings are
            // available.
            if (ViewModel?.Settings is { } settings)
                CustomerBrandOverlay.FadeInSeconds = settings.TransitionDuration;

            CustomerBrandOverlay.Apply();
            CustomerBrandOverlay.FadeIn();

            // When the brand sits in the top-left corner the info overlay moves to the bottom; for
            // any other corner it goes to the top.
            if (ImageInfoOverlay is not null)
                ImageInfoOverlay.VerticalAlignment = CustomerBrandOverlay.ActiveCorner == OverlayCorner.TopLeft
                    ? VerticalAlignment.Bottom
                    : VerticalAlignment.Top;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SlideshowWindow] Brand overlay skipped: {ex.Message}");
        }
    }

    private void KeyboardShortcutsTooltip_GotItClicked(object sender, EventArgs e)
    {
        // Marks the tip as seen in settings, hides it, then sends one analytics event naming the
        // tip.
        EngineServices.Settings.HasSeenKeyboardShortcutsTip = true;
        KeyboardShortcutsOverlay.Visibility = Visibility.Collapsed;
        EngineServices.Analytics.Track("tour_tip_dismissed", new System.Collections.Generic.Dictionary<string, object>
        {
            ["tip_name"] = "slideshow_hotkey"
        });
    }

    private void SetupControlHideTimer()
    {
        // Not started here; Window_MouseMove starts it through RestartControlHideTimer, which also
        // replaces this interval.
        _hideControlsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        _hideControlsTimer.Tick += (s, e) =>
        {
            if (ViewModel != null)
            {
                ViewModel.ShowControls = false;
            }
            // Stopping inside Tick makes the timer one-shot; it only runs again after the next
            // restart.
            _hideControlsTimer.Stop();
        };
    }

    private void SetupCursorHideTimer()
    {
        // Not started here; NoteCursorActivity starts and restarts it.
        _hideCursorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _hideCursorTimer.Tick += (s, e) =>
        {
            Cursor = Cursors.None;
            // ForceCursor makes the window's hidden cursor override cursors set by child elements.
            ForceCursor = true;
            _hideCursorTimer?.Stop();
        };
    }

    /// <summary>
    /// Shows the cursor again if it was hidden and restarts the 2.5-second countdown; stop followed
    /// by start resets the elapsed time. In unattended mode it returns at once, so the cursor
    /// countdown is never started from here.
    /// </summary>
    private void NoteCursorActivity()
    {
        if (IsUnattended) return;
        if (ForceCursor || Cursor == Cursors.None)
        {
            ForceCursor = false;
            Cursor = null;
        }
        _hideCursorTimer?.Stop();
        _hideCursorTimer?.Start();
    }

    /// <summary>
    /// Unlike NoteCursorActivity, stops the countdown without restarting it and leaves the cursor
    /// visible; it is called when the window closes.
    /// </summary>
    private void RestoreCursor()
    {
        if (IsUnattended) return;
        _hideCursorTimer?.Stop();
        ForceCursor = false;
        Cursor = null;
    }

    /// <summary>
    /// Input is checked in a fixed order: Escape first, then configured bindings, then the built-in
    /// keys in the switch; a binding on the same key and modifiers as a built-in key wins.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // No keyboard shortcuts in unattended mode.
        if (IsUnattended) return;

        var vm = ViewModel;
        if (vm == null) return;

        // Escape always goes to the configured Esc behavior, ahead of custom bindings
        if (e.Key == Key.Escape)
        {
            HandleEscapeKey();
            e.Handled = true;
            return;
        }

        // Check configured shortcuts first
        var key = e.Key;
        var modifiers = Keyboard.Modifiers;

        // Iterate through configured bindings to see if any match
        foreach (var kvp in vm.Settings.KeyBindings)
        {
            // The first matching binding in dictionary enumeration order runs and ends handling,
            // so if two actions share a key and modifiers only one fires.
            var action = kvp.Key;
            var binding = kvp.Value;

            // Modifiers must match exactly: a binding for Ctrl+N does not fire on Ctrl+Shift+N,
            // and a binding with no modifiers does not fire while Shift is held.
            if (binding.Key == key && binding.Modifiers == modifiers)
            {
                ExecuteAction(action, vm);
                e.Handled = true;
                return;
            }
        }

        switch (e.Key)
        {
            case Key.O:
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // O-key — hand the current video off to the external player.
                    // Gated to video content the same as the button.
                    LaunchCurrentVideoInExternalPlayer("slideshow_keybinding");
                    e.Handled = true;
                }
                break;

            case Key.Home:
                // Home jumps to the first image.
                vm.CurrentIndex = 0;
                e.Handled = true;
                break;

            case Key.End:
                // The check keeps an empty list from setting the index to -1.
                if (vm.Images.Any())
                    vm.CurrentIndex = vm.Images.Count - 1;
                e.Handled = true;
                break;

            case Key.PageUp:
                // Steps back ten, clamped at zero: index 3 becomes 0 and index 25 becomes 15.
                vm.CurrentIndex = Math.Max(0, vm.CurrentIndex - 10);
                e.Handled = true;
                break;
            case Key.PageDown:
                // Steps forward ten, clamped at the last index: with 25 images, index 20 becomes
                // 24.
                if (vm.Images.Any())
                    vm.CurrentIndex = Math.Min(vm.Images.Count - 1, vm.CurrentIndex + 10);
                e.Handled = true;
                break;
            
            case Key.S:
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // Reshuffles when the command exists; the key is marked handled either way.
                    vm.ReshuffleImagesCommand?.Execute(null);
                    e.Handled = true;
                }
                break;

            case Key.H:
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    vm.ShowTimer = !vm.ShowTimer;
                    e.Handled = true;
                }
                break;
            case Key.I:
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    SlideshowManager.Instance.ScopedCycleImageScaling(vm);
                    e.Handled = true;
                }
                break;

            case Key.F:
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // Cycle the slideshow's image filter through the manager.
                    SlideshowManager.Instance.CycleImageFilter();
                    e.Handled = true;
                }
                break;

            case Key.C:
                // Leaving collage is never gated; entering it asks AllowCollageEntry, and when
                // that refuses the mode stays as it is while the key is still consumed.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // C — toggle standard ↔ collage display mode. Entering collage
                    // is gated the same as the mode menu.
                    if (vm.DisplayMode == SlideshowDisplayMode.Collage || AllowCollageEntry())
                        SlideshowManager.Instance.ToggleDisplayMode(vm);
                    e.Handled = true;
                }
                break;

            case Key.Up:
            case Key.Down:
                // Up/Down — scroll direction (flow collage, infinite scroll only).
                if (Keyboard.Modifiers == ModifierKeys.None && vm.IsFlowCollage && CollageSlideshowSettingsStore.Instance.FlowInfiniteScroll)
                {
                    // Up sets reversed to true and Down sets it to false; outside an infinitely
                    // scrolling flow collage these keys pass through unhandled.
                    CollageSlideshowSettingsStore.Instance.FlowScrollReversed = e.Key == Key.Up;
                    vm.ShowControlsTemporarily();
                    e.Handled = true;
                }
                break;

            case Key.OemMinus:
            case Key.Subtract:
                // - — fewer columns / larger tiles (flow collage).
                if (Keyboard.Modifiers == ModifierKeys.None && vm.IsFlowCollage)
                {
                    // One column per press, in the same store the flow-column buttons use.
                    CollageSlideshowSettingsStore.Instance.AdjustFlowColumns(-1);
                    vm.ShowControlsTemporarily();
                    e.Handled = true;
                }
                break;

            case Key.OemPlus:
            case Key.Add:
                // + — more columns / smaller tiles.
                if (Keyboard.Modifiers == ModifierKeys.None && vm.IsFlowCollage)
                {
                    CollageSlideshowSettingsStore.Instance.AdjustFlowColumns(1);
                    vm.ShowControlsTemporarily();
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Runs a configured binding's action; most go to a manager call scoped to this slideshow, Exit
    /// closes the window and MoveToTrash is handled in this class. An action not listed here does
    /// nothing.
    /// </summary>
    private void ExecuteAction(SlideshowAction action, SlideshowViewModel vm)
    {
        var manager = SlideshowManager.Instance;

        switch (action)
        {
            case SlideshowAction.Exit:
                // The stop is marked before Close, so the stop command run in OnClosed sees it as
                // user-initiated.
                vm.MarkUserInitiatedStop();
                Close();
                break;
            case SlideshowAction.StartStop:
                manager.ScopedTogglePlayPause(vm);
                break;
            case SlideshowAction.NextImage:
                manager.ScopedNextImage(vm);
                break;
            case SlideshowAction.PreviousImage:
                manager.ScopedPreviousImage(vm);
                break;
            case SlideshowAction.ToggleFullScreen:
                manager.ScopedToggleFullScreen(vm);
                break;
            case SlideshowAction.ZoomIn:
                manager.ScopedZoomIn(vm);
                break;
            case SlideshowAction.ZoomOut:
                manager.ScopedZoomOut(vm);
                break;
            case SlideshowAction.ResetZoom:
                manager.ScopedResetZoom(vm);
                break;
            case SlideshowAction.IncreaseInterval:
                manager.ScopedIncreaseDuration(vm);
                break;
            case SlideshowAction.DecreaseInterval:
                manager.ScopedDecreaseDuration(vm);
                break;
            case SlideshowAction.ToggleSortMode:
                manager.ScopedToggleSortMode(vm);
                break;
            case SlideshowAction.ToggleTransitions:
                manager.ScopedToggleTransitions(vm);
                break;
            case SlideshowAction.MoveToTrash:
                MoveCurrentImageToTrash();
                break;
        }
    }

    /// <summary>
    /// Runs the globally configured Escape behavior. A window the manager has registered under
    /// SlideshowId is stopped through the manager; an unregistered window just closes itself.
    /// </summary>
    private void HandleEscapeKey()
    {
        var mgr = SlideshowManager.Instance;
        var settings = mgr.GlobalSettings;
        var isRegistered = mgr.IsSlideshowRegistered(SlideshowId);

        switch (settings.EscBehavior)
        {
            case EscBehavior.StopFocused:
                ViewModel?.MarkUserInitiatedStop();
                if (isRegistered)
                    mgr.StopSlideshow(SlideshowId);
                else
                    this.Close();
                break;

            case EscBehavior.StopAll:
                ViewModel?.MarkUserInitiatedStop();
                // For a registered window this stops every registered slideshow, not only this
                // one; an unregistered window only closes itself.
                if (isRegistered)
                    mgr.StopAllSlideshows();
                else
                    this.Close();
                break;

            case EscBehavior.ExitFullscreenFirst:
                // The first Escape in a maximized window only leaves full screen; the next one
                // stops or closes the same way as StopFocused.
                if (this.WindowState == WindowState.Maximized)
                {
                    ToggleFullScreen();
                }
                else
                {
                    if (isRegistered)
                    {
                        ViewModel?.MarkUserInitiatedStop();
                        mgr.StopSlideshow(SlideshowId);
                    }
                    else
                    {
                        ViewModel?.MarkUserInitiatedStop();
                        this.Close();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Order: check the file exists, ask for confirmation, send it to the Recycle Bin, report
    /// analytics, then drop the image from the view model. The image is removed only after the
    /// delete call returns normally, so a refused or failed delete leaves the slideshow unchanged.
    /// </summary>
    private void MoveCurrentImageToTrash()
    {
        if (IsUnattended) return; // defense in depth: no destructive ops in unattended
        if (ViewModel?.CurrentImage == null) return;

        var image = ViewModel.CurrentImage;

        // A missing file shows an error and returns before any confirmation prompt.
        if (!System.IO.File.Exists(image.FilePath))
        {
            MessageBox.Show($"File not found: {image.FilePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var confirm = MessageBox.Show(
            $"Are you sure you want to move \"{System.IO.Path.GetFileName(image.FilePath)}\" to the Recycle Bin?",
            "Move to Recycle Bin?",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Only an explicit Yes continues.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // OnlyErrorDialogs shows the shell's dialog only when the operation fails, and
            // SendToRecycleBin keeps the file recoverable; an exception from this call jumps to
            // the catch and skips the removal.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                image.FilePath,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

            EngineServices.Analytics.Track("slideshow_hotkey", new System.Collections.Generic.Dictionary<string, object>
            {
                ["action"] = "move_to_trash"
            });
            
            ViewModel.RemoveCurrentImage();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to move to Recycle Bin: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (ViewModel == null || IsUnattended) return; // no control chrome in unattended
        var point = e.GetPosition(this);
        // An event at an unchanged position is ignored, so only real pointer travel shows the
        // controls or the cursor.
        if (_lastMouseMovePosition.HasValue && point == _lastMouseMovePosition.Value) return;
        _lastMouseMovePosition = point;

        SlideshowInputMonitor.NoteGenuineMouseMove();
        NoteCursorActivity();

        // Report pointer activity to the collage host. Throttled: MouseMove fires
        // at a high rate.
        if (ViewModel.DisplayMode == SlideshowDisplayMode.Collage && CollageHost != null)
        {
            var now = DateTime.Now;
            // Throttled to one call per 200 ms: moves at 0, 120 and 250 ms feed the host at 0 and
            // 250 only.
            if (now - _lastCollagePointerFedAt > TimeSpan.FromMilliseconds(200))
            {
                _lastCollagePointerFedAt = now;
                CollageHost.NotePointerActivity();
            }
        }

        // Every real move shows the controls and restarts their hide countdown.
        ViewModel.ShowControls = true;
        RestartControlHideTimer();
    }

    /// <summary>
    /// Starts at MinValue so the first collage pointer move is always forwarded.
    /// </summary>
    private DateTime _lastCollagePointerFedAt = DateTime.MinValue;

    private void RestartControlHideTimer()
    {
        if (_hideControlsTimer == null) return;
        var delaySeconds = ViewModel?.Settings?.ControlHideDelay ?? 5.0;
        // Delays under one second are raised to one: a setting of 0.5 gives 1 second, and with no
        // settings the default is 5.
        if (delaySeconds < 1.0) delaySeconds = 1.0;
        _hideControlsTimer.Interval = TimeSpan.FromSeconds(delaySeconds);
        // Stop before Start resets the elapsed time, so the countdown runs from this moment.
        _hideControlsTimer.Stop();
        _hideControlsTimer.Start();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsUnattended) return; // unattended has no interactive chrome to drag
        // Only a non-maximized window can be dragged by its body.
        if (WindowState != WindowState.Maximized && e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws when the left button is no longer down by the time it runs; that
            // exception is ignored and the click does nothing.
            try { this.DragMove(); } catch { }
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        // Marks the stop as user-initiated before closing; OnClosed then runs the stop command.
        ViewModel?.MarkUserInitiatedStop();
        Close();
    }

    private void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ModeMenu != null)
        {
            ModeMenu.PlacementTarget = ModeButton;
            ModeMenu.IsOpen = true;
        }
    }

    private void ModeMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        // Checkmarks are recomputed from the view model on every opening, so they follow mode
        // changes made elsewhere, such as with the C key; in collage with a layout other than Flow
        // or Scatter no item is checked.
        var isCollage = ViewModel.DisplayMode == SlideshowDisplayMode.Collage;
        ModeStandard.IsChecked = !isCollage;
        ModeFlow.IsChecked = isCollage && ViewModel.CollageLayout == CollageLayout.Flow;
        ModeScatter.IsChecked = isCollage && ViewModel.CollageLayout == CollageLayout.Scatter;
    }

    /// <summary>
    /// Passes the current collage layout along unchanged together with Standard mode.
    /// </summary>
    private void Mode_Standard(object sender, RoutedEventArgs e)
    {
        // Through the manager, which applies the mode for this slideshow.
        SlideshowManager.Instance.ApplyMode(SlideshowDisplayMode.Standard, ViewModel.CollageLayout, ViewModel);
        ViewModel.ShowControlsTemporarily();
    }

    private void BackToCollage_Click(object sender, RoutedEventArgs e)
    {
        // Returning to collage goes through the same premium gate as the C key.
        if (!AllowCollageEntry()) return;
        SlideshowManager.Instance.ToggleDisplayMode(ViewModel);
        ViewModel.ShowControlsTemporarily();
    }

    private void Mode_Flow(object sender, RoutedEventArgs e)
    {
        ApplyCollageLayout(CollageLayout.Flow);
    }

    private void Mode_Scatter(object sender, RoutedEventArgs e)
    {
        ApplyCollageLayout(CollageLayout.Scatter);
    }

    private void ApplyCollageLayout(CollageLayout layout)
    {
        // The gate applies only when entering collage; switching between Flow and Scatter while
        // already in collage never consults it.
        if (ViewModel.DisplayMode != SlideshowDisplayMode.Collage && !AllowCollageEntry()) return;
        SlideshowManager.Instance.ApplyMode(SlideshowDisplayMode.Collage, layout, ViewModel);
        ViewModel.ShowControlsTemporarily();
    }

    /// <summary>
    /// Soft-gates an entry into collage mode behind the premium preview.
    /// Unattended bypasses the gate.
    /// </summary>
    private bool AllowCollageEntry()
    {
        // Any preview result other than Blocked allows entry.
        if (IsUnattended) return true;
        return EngineServices.Entitlements.RequestPremiumPreview(PremiumFeature.Collage, this)
            != PremiumPreviewResult.Blocked;
    }

    private void FlowFewerColumns_Click(object sender, RoutedEventArgs e)
    {
        // Same one-column step as the minus key.
        CollageSlideshowSettingsStore.Instance.AdjustFlowColumns(-1);
        ViewModel.ShowControlsTemporarily();
    }

    private void FlowMoreColumns_Click(object sender, RoutedEventArgs e)
    {
        CollageSlideshowSettingsStore.Instance.AdjustFlowColumns(1);
        ViewModel.ShowControlsTemporarily();
    }

    private void CycleToggle_Click(object sender, RoutedEventArgs e)
    {
        var store = CollageSlideshowSettingsStore.Instance;
        // Flips the stored auto-cycle flag, then refreshes the glyph right away.
        store.FlowAutoCycleTiles = !store.FlowAutoCycleTiles;
        UpdateCycleToggleVisual();
        ViewModel.ShowControlsTemporarily();
    }

    /// <summary>Dims the cycle glyph when cycling is off — reads as a status indicator, not just a menu label.</summary>
    private void UpdateCycleToggleVisual()
    {
        // Returns until both named elements exist.
        if (CycleToggleGlyph is null || CycleToggleButton is null) return;
        bool on = CollageSlideshowSettingsStore.Instance.FlowAutoCycleTiles;
        // The off state uses white at alpha 128 of 255, about half opacity.
        CycleToggleGlyph.Foreground = on
            ? Brushes.White
            : new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
        CycleToggleButton.ToolTip = on ? "Stop automatic tile cycling" : "Start automatic tile cycling";
    }

    private void ImageFilterMenu_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click, one checkable item per ImageFilter value, with the
        // item for the filter stored in settings checked.
        var current = EngineServices.Settings.DisplayImageFilter;
        var menu = new ContextMenu();
        foreach (var filter in Enum.GetValues<ImageFilter>())
        {
            var item = new MenuItem
            {
                Header = ImageFilterDefinition.DisplayName(filter),
                IsCheckable = true,
                IsChecked = filter == current
            };
            item.Click += (_, _) =>
            {
                // Each item's handler captures its own filter value from this iteration.
                SlideshowManager.Instance.SetImageFilter(filter);
                ViewModel.ShowControlsTemporarily();
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = ImageFilterButton;
        menu.IsOpen = true;
    }

    private void FlowScrollMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click from the current store values, so its checkmarks show
        // the state at opening time.
        var store = CollageSlideshowSettingsStore.Instance;
        var menu = new ContextMenu();

        // Header text and checkmark both follow the paused flag; clicking flips it.
        menu.Items.Add(MakeScrollCheckItem(store.FlowScrollPaused ? "Resume scrolling" : "Pause scrolling", store.FlowScrollPaused, () => store.FlowScrollPaused = !store.FlowScrollPaused));
        menu.Items.Add(new Separator());
        var reverseItem = new MenuItem { Header = "Reverse direction" };
        reverseItem.Click += (_, _) =>
        {
            // Reverse flips the direction through the store; the two direction items below set it
            // to a fixed value instead.
            store.ToggleScrollDirection();
            ViewModel.ShowControlsTemporarily();
        };
        menu.Items.Add(reverseItem);
        menu.Items.Add(new Separator());
        var mgr = SlideshowManager.Instance;
        // Orientation only changes labels here: horizontal flow shows Right and Left, vertical
        // shows Up and Down.
        bool isHorizontal = mgr.EffectiveFlowOrientation(ViewModel) == FlowOrientation.Horizontal;
        // Reversed true is labeled Scroll Right or Scroll Up, matching the Up key setting reversed
        // to true; false is Scroll Left or Scroll Down.
        menu.Items.Add(MakeScrollCheckItem(isHorizontal ? "Scroll Right" : "Scroll Up", store.FlowScrollReversed, () => store.FlowScrollReversed = true));
        menu.Items.Add(MakeScrollCheckItem(isHorizontal ? "Scroll Left" : "Scroll Down", !store.FlowScrollReversed, () => store.FlowScrollReversed = false));
        menu.Items.Add(new Separator());
        menu.Items.Add(MakeScrollCheckItem("Bidirectional", store.FlowScrollBidirectional, () => store.FlowScrollBidirectional = !store.FlowScrollBidirectional));
        menu.Items.Add(new Separator());
        // Orientation: this slideshow's per-window override.
        menu.Items.Add(new MenuItem { Header = "Orientation", IsEnabled = false });
        menu.Items.Add(MakeScrollCheckItem("Vertical", !isHorizontal, () => mgr.SetFlowOrientation(FlowOrientation.Vertical, ViewModel)));
        menu.Items.Add(MakeScrollCheckItem("Horizontal", isHorizontal, () => mgr.SetFlowOrientation(FlowOrientation.Horizontal, ViewModel)));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Speed", IsEnabled = false });
        // The stored speed is mapped to its nearest preset, so a value between presets still puts
        // a check on one entry.
        string currentSpeed = CollageSlideshowSettings.NearestScrollSpeedPreset(store.FlowScrollSpeed);
        foreach (var (name, _) in CollageSlideshowSettings.FlowScrollSpeedPresets)
            menu.Items.Add(MakeScrollCheckItem(name, name == currentSpeed, () => store.SetScrollSpeedPreset(name)));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Pause on Mouse Move", IsEnabled = false });
        // Same nearest-preset matching for the pointer-pause delay.
        string currentPause = CollageSlideshowSettings.NearestPointerPausePreset(store.FlowScrollPointerPause);
        foreach (var (name, seconds) in CollageSlideshowSettings.FlowScrollPointerPausePresets)
            menu.Items.Add(MakeScrollCheckItem(PointerPauseLabel((name, seconds)), name == currentPause, () => store.SetScrollPointerPausePreset(name)));

        // Anchored to whichever control raised the click and opened above it.
        menu.PlacementTarget = sender as UIElement;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
        ViewModel.ShowControlsTemporarily();

        // Every item built with this helper also calls ShowControlsTemporarily after running its
        // action.
        MenuItem MakeScrollCheckItem(string header, bool isChecked, Action onClick)
        {
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
            item.Click += (_, _) =>
            {
                onClick();
                ViewModel.ShowControlsTemporarily();
            };
            return item;
        }
    }

    /// <summary>
    /// Zero or negative seconds show the bare name; otherwise seconds with at most one decimal are
    /// appended: ("Short", 1.5) gives "Short (1.5s)" and ("Long", 3) gives "Long (3s)".
    /// </summary>
    private static string PointerPauseLabel((string Name, double Seconds) preset) =>
        preset.Seconds <= 0 ? preset.Name : $"{preset.Name} ({preset.Seconds:0.#}s)";

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Records whether playback was running so only a running slideshow is paused and later
        // resumed.
        var wasPlaying = !ViewModel.IsPaused;
        if (wasPlaying) ViewModel.IsPaused = true;

        EngineServices.Shell.ShowSlideshowQuickSettings(ViewModel, this);

        // Resumes once ShowSlideshowQuickSettings returns; a slideshow that was already paused
        // stays paused.
        if (wasPlaying) ViewModel.IsPaused = false;
    }

    private void ReturnToSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the view model holds a non-empty original selection or original
        // folder.
        if (ViewModel.OriginalMainSelection.Any() || ViewModel.OriginalMainFolder.Any())
        {
            SlideshowManager.Instance.ReturnToOuterSelection(ViewModel);
        }
    }

    private void FullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleFullScreen();
    }

    /// <summary>
    /// One checkable item per style, with the style currently in the view model's settings checked.
    /// </summary>
    private void TransitionsMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        var current = ViewModel.Settings.TransitionStyle;
        var menu = new ContextMenu();

        foreach (var style in TransitionStyles.All)
        {
            // pick is the value each item's click handler captures and passes to SelectTransition.
            var pick = style;
            var item = new MenuItem
            {
                Header = TransitionMenuTitle(pick),
                IsCheckable = true,
                IsChecked = pick == current
            };
            item.Click += (_, _) => SelectTransition(pick);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = TransitionsButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
        ViewModel.ShowControlsTemporarily();
    }

    private static string TransitionMenuTitle(TransitionStyle style)
    {
        // PRO styles get " (Pro)" appended only for users without Pro; everyone else sees the
        // plain name.
        if (!TransitionStyles.IsPro(style) || EngineServices.Entitlements.IsPro)
            return TransitionStyles.DisplayName(style);
        return TransitionStyles.DisplayName(style) + " (Pro)";
    }

    private void SelectTransition(TransitionStyle style)
    {
        // A PRO style goes through the soft gate first; if refused, nothing is applied or tracked.
        if (TransitionStyles.IsPro(style) && !AllowTransitionEntry()) return;
        SlideshowManager.Instance.ScopedSetTransitionStyle(style, ViewModel);
        // Tracked only after the style is applied, recording its raw value and the overlay as the
        // surface.
        EngineServices.Analytics.Track("set_transition_style", new System.Collections.Generic.Dictionary<string, object>
        {
            ["style"] = TransitionStyles.RawValue(style),
            ["surface"] = "slideshow_overlay"
        });
        ViewModel.ShowControlsTemporarily();
    }

    /// <summary>
    /// Soft-gates a PRO transition choice. Unattended bypasses, and so does a
    /// premium slideshow session already in progress.
    /// </summary>
    private bool AllowTransitionEntry()
    {
        // Checked in order: unattended, then an active premium session, then the entitlements
        // preview, which is consulted only when both earlier checks fail.
        if (IsUnattended) return true;
        if (ViewModel.IsPremiumSlideshowSession) return true;
        return EngineServices.Entitlements.RequestPremiumPreview(PremiumFeature.Transitions, this)
            != PremiumPreviewResult.Blocked;
    }

    /// <summary>
    /// Switches between maximized borderless and normal bordered and mirrors the result into
    /// IsFullScreen; the property handler in OnInitialized then finds the window already in the
    /// matching state and changes nothing.
    /// </summary>
    private void ToggleFullScreen()
    {
        // No presentation-mode change in unattended mode.
        if (IsUnattended) return;
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            if (ViewModel != null) ViewModel.IsFullScreen = false;
        }
        else
        {
            // The border is removed before maximizing, and on the way back the window is restored
            // before its border returns.
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            if (ViewModel != null) ViewModel.IsFullScreen = true;
        }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Subscribes now in case the view model is already set at initialization.
        EnsureMotionSubscription();
        // Synchronize Fullscreen state if changed via shortcut
        DataContextChanged += (_, _) =>
        {
            // The view model arrives after InitializeComponent, so this handler is attached when it
            // is set, and it keeps the window state in step with IsFullScreen changes made elsewhere.
            if (ViewModel != null) ViewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(SlideshowViewModel.IsFullScreen))
                {
                    if (IsUnattended) return; // defense in depth: no presentation-mode change in unattended
                    // An IsFullScreen value set anywhere is applied to the window only when the
                    // window state differs, using the same style-then-state order as
                    // ToggleFullScreen.
                    if (ViewModel.IsFullScreen && WindowState != WindowState.Maximized)
                    {
                        WindowStyle = WindowStyle.None;
                        WindowState = WindowState.Maximized;
                    }
                    else if (!ViewModel.IsFullScreen && WindowState == WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                        WindowStyle = WindowStyle.SingleBorderWindow;
                    }
                }
                else if (args.PropertyName == nameof(SlideshowViewModel.ShowControls))
                {
                    // A ShowControls change from any source starts the fade; showing also brings
                    // the cursor back and restarts its countdown.
                    AnimateControlVisibility(ViewModel.ShowControls);
                    if (ViewModel.ShowControls)
                    {
                        NoteCursorActivity();
                    }
                }
            };
        };

        // Starts the cursor countdown at initialization so an untouched pointer is hidden after
        // 2.5 seconds.
        NoteCursorActivity();
    }

    /// <summary>
    /// Cleanup runs after base.OnClosed: the control timer and the cursor first, then sleep is
    /// allowed again through the power service, then the view model's stop command runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _hideControlsTimer?.Stop();
        RestoreCursor();
        PowerManagementService.Instance.AllowSleep();
        // Use the centralized StopSlideshow command, just like the Exit button does
        ViewModel?.StopSlideshowCommand?.Execute(null);
    }
    
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try 
        { 
            // Opens the link through the shell; any failure to start it is ignored, and the event
            // is marked handled either way so the window does not navigate itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) 
            { 
                UseShellExecute = true 
            }); 
        } 
        catch { }
        e.Handled = true;
    }

    private void MainImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsUnattended) return; // no context menu surface in unattended
        // The event is consumed whenever an image is current, even if no context menu comes back.
        if (ViewModel?.CurrentImage != null)
        {
            var contextMenu = EngineServices.Shell.CreateImageContextMenu(ViewModel.CurrentImage, ViewModel);
            if (contextMenu != null) contextMenu.IsOpen = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fades the info overlay, countdown pill, exit hint and control bar to 1 or 0 over 0.25
    /// seconds with cubic ease-in-out, each with its own animation object. A running or finished
    /// animation takes precedence over the opacity set locally during Loaded.
    /// </summary>
    private void AnimateControlVisibility(bool show)
    {
        // Lockdown: controls never paint in unattended.
        if (IsUnattended) show = false;
        var duration = TimeSpan.FromSeconds(0.25);
        // Animate to 1 (visible) or 0 (hidden)
        var targetOpacity = show ? 1.0 : 0.0;
        
        var fadeAnimation = new DoubleAnimation { To = targetOpacity, Duration = duration, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        var controlAnimation = new DoubleAnimation { To = targetOpacity, Duration = duration, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        var imageInfoAnimation = new DoubleAnimation { To = targetOpacity, Duration = duration, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };

        // Animate ImageInfoOverlay
        if (ImageInfoOverlay != null)
        {
            // Only animate if we are NOT showing always
            if (!ViewModel.Settings.AlwaysShowImageInfo)
            {
                // Skipped when AlwaysShowImageInfo is on, so the overlay keeps the full opacity it
                // was given at load.
                ImageInfoOverlay.BeginAnimation(OpacityProperty, fadeAnimation);
            }
        }

        PremiumCountdownPill.BeginAnimation(OpacityProperty, new DoubleAnimation { To = targetOpacity, Duration = duration, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });

        // Animate ExitHint
        if (ImageInfoOverlay?.Parent is Grid imageGrid)
        {
            foreach (var child in imageGrid.Children)
            {
                // Same right-and-top Grid match as in the Loaded handler.
                if (child is Grid grid && grid.HorizontalAlignment == HorizontalAlignment.Right && grid.VerticalAlignment == VerticalAlignment.Top)
                {
                    grid.BeginAnimation(OpacityProperty, imageInfoAnimation);
                    break;
                }
            }
        }

        // Animate ControlOverlay (bottom center)
        if (Content is Grid mainGrid)
        {
            foreach (var child in mainGrid.Children)
            {
                // Same bottom-and-center Grid match as in the Loaded handler.
                if (child is Grid grid && grid.VerticalAlignment == VerticalAlignment.Bottom && grid.HorizontalAlignment == HorizontalAlignment.Center)
                {
                    grid.BeginAnimation(OpacityProperty, controlAnimation);
                    break;
                }
            }
        }
    }

    #region Image Zoom and Pan

    /// <summary>
    /// Zooms only when scroll-to-zoom is enabled and either Ctrl alone is held or the image is
    /// already zoomed; in every other case the event stays unhandled so a parent can scroll.
    /// </summary>
    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Nothing about the image view is user-settable in unattended mode.
        if (ViewModel == null || IsUnattended) return;

        bool allowScroll = ViewModel.Settings.EnableScrollToZoom;

        if (!allowScroll)
        {
            e.Handled = false; // Let it propagate to parent Filmstrip ScrollViewer
            return;
        }

        // Exactly Ctrl; Ctrl together with Shift does not count as the zoom modifier.
        bool zoomModifierPressed = Keyboard.Modifiers == ModifierKeys.Control;
        bool isZoomed = ViewModel.ZoomLevel != 1.0;

        if (zoomModifierPressed || isZoomed)
        {
            // The zoom step is multiplicative: a sensitivity setting of 0.001 gives a factor of
            // 1.1, so one notch up takes 1.0 to 1.1 and one notch down takes 1.1 back to 1.0.
            double sensitivity = 1.0 + (ViewModel.Settings.ScrollZoomSensitivity * 100.0);
            
            if (e.Delta > 0)
            {
                // Zooming in is capped at 5x, and ZoomLevel and BaseZoomLevel always receive the
                // same value.
                var newZoom = Math.Min(ViewModel.ZoomLevel * sensitivity, 5.0);
                ViewModel.ZoomLevel = newZoom;
                ViewModel.BaseZoomLevel = newZoom;
            }
            else
            {
                // The floor is 1x when zooming out past 1x is disallowed, otherwise 0.25x: from
                // 1.0 with a factor of 1.1 the result is 1.0 or about 0.91.
                var floor = ViewModel.Settings.PreventZoomOutPast1x ? 1.0 : 0.25;
                var newZoom = Math.Max(ViewModel.ZoomLevel / sensitivity, floor);
                ViewModel.ZoomLevel = newZoom;
                ViewModel.BaseZoomLevel = newZoom;
            }
            ViewModel.ShowControlsTemporarily();
            e.Handled = true;
        }
        // If not zoomable/zoomed, do nothing here. 'e.Handled' remains false.
        // This allows the event to bubble up to the main Filmstrip ScrollViewer,
        // which will scroll the list normally.
    }

    private void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel == null || IsUnattended) return; // no view interaction in unattended
        // A click on a button, or on a TextBlock directly inside one, is left to the button.
        if (e.OriginalSource is Button || e.OriginalSource is TextBlock tb && tb.Parent is Button) return;
        // Positions are measured relative to the sending grid; any other sender is ignored.
        if (sender is not Grid viewGrid) return;

        // Configured: Alt-click to Zoom
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && ViewModel.Settings.EnableSmartZoom)
        {
            // HasFlag means Alt combined with other modifiers also triggers smart zoom when it is
            // enabled.
            HandleSmartZoom(e.GetPosition(viewGrid), viewGrid.ActualWidth, viewGrid.ActualHeight);
            e.Handled = true;
            return;
        }

        if (ViewModel.ZoomLevel > 1.0)
        {
            // Above 1x a press begins a pan: the start point is stored and the grid captures the
            // mouse, so moves and the release still arrive when the pointer leaves it.
            _lastPanPoint = e.GetPosition(viewGrid);
            _isPanning = true;
            viewGrid.CaptureMouse();
            e.Handled = true;
        }
        else if (ViewModel.ZoomLevel == 1.0)
        {
            // Zones are separated in 'Normal' mode.
            var point = e.GetPosition(viewGrid);
            double width = viewGrid.ActualWidth;
            double ratio = point.X / width;

            // Zones at exactly 1x: on a 1000-pixel-wide grid, x below 450 goes back, x above 550
            // goes forward, and the middle band stays unhandled; below 1x a click does nothing
            // here.
            if (ratio < 0.45)
            {
                SlideshowManager.Instance.ScopedPreviousImage(ViewModel);
                e.Handled = true;
            }
            else if (ratio > 0.55)
            {
                SlideshowManager.Instance.ScopedNextImage(ViewModel);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Toggles between 1x and the configured smart zoom level, shifting the image so the clicked
    /// point moves toward the center.
    /// </summary>
    private void HandleSmartZoom(Point click, double width, double height)
    {
        if (ViewModel.ZoomLevel == 1.0)
        {
            double zoom = ViewModel.Settings.SmartZoomLevel;
            double centerX = width / 2;
            double centerY = height / 2;
            
            // Calculate translation: (Center - Click) * (Zoom - 1)
            // This ensures the clicked point becomes the center after transformation if 'CenterX/Y' were 0.
            ImageTranslateTransform.X = (centerX - click.X) * (zoom - 1);
            // Example: 1000×600 grid, click at (300, 200), zoom 2: X = (500 − 300) × 1 = 200 and Y
            // = (300 − 200) × 1 = 100.
            ImageTranslateTransform.Y = (centerY - click.Y) * (zoom - 1);
            
            ViewModel.ZoomLevel = zoom;
            ViewModel.BaseZoomLevel = zoom;
        }
        else
        {
            // To Center / Reset
            ImageTranslateTransform.X = 0;
            // Any zoom other than exactly 1 resets to 1x and clears the pan offset.
            ImageTranslateTransform.Y = 0;
            
            ViewModel.ZoomLevel = 1.0;
            ViewModel.BaseZoomLevel = 1.0;
        }
        
        ViewModel.ShowControlsTemporarily();
    }

    private void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isPanning)
        {
            // Ends the pan and releases the capture taken on press; a release with no pan in
            // progress passes through untouched.
            _isPanning = false;
            _lastPanPoint = null;
            (sender as Grid)?.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_isPanning && _lastPanPoint.HasValue)
        {
            if (sender is not Grid viewGrid) return;
            var currentPoint = e.GetPosition(viewGrid);
            // Each move adds only the distance since the previous event and then stores the new
            // point, so the image follows the pointer one to one: moving from (100, 100) to (130,
            // 90) shifts it by (30, −10).
            var deltaX = currentPoint.X - _lastPanPoint.Value.X;
            var deltaY = currentPoint.Y - _lastPanPoint.Value.Y;

            ImageTranslateTransform.X += deltaX;
            ImageTranslateTransform.Y += deltaY;

            _lastPanPoint = currentPoint;
            e.Handled = true;
        }
    }

    #endregion
}
