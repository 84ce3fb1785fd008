using System.Windows;
using System.Windows.Media;
using Obdania.Player.Views;

namespace Obdania.Player.Services;

/// <summary>
/// Owns the appliance-mode control strip: a second top-most window shown over the
/// slideshow, auto-hidden after inactivity.
/// </summary>
public sealed class PlayerControlsController
{
    public const double BottomInset = 48;

    private readonly ControlsVisibility _visibility = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private PlayerControlsWindow? _window;
    private System.Drawing.Point _lastPointer;
    private bool _shown;
    private bool _stopped;

    public PlayerControlsController()
    {
        // A steady 100ms tick samples the cursor.
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Raised when the strip is hidden/shown.</summary>
    public event Action<bool>? VisibleChanged;

    /// <summary>Raised if the strip window is closed other than by <see cref="Stop"/>.</summary>
    public event Action? StripClosed;

    /// <summary>The strip window, created (hidden) on demand so callers may pre-decorate it.</summary>
    public PlayerControlsWindow Strip => _window ??= CreateWindow();

    /// <summary>Starts sampling; the strip stays hidden until the pointer moves.</summary>
    public void Start()
    {
        if (_stopped) return;
        // Creating the strip also shows it, hidden, so its bounds can be measured before the first
        // Place call.
        _ = Strip;
        // Sampling starts from the current position, so the first tick is not mistaken for
        // movement.
        _lastPointer = System.Windows.Forms.Cursor.Position;
        _timer.Start();
    }

    public void Stop()
    {
        // The flag is set before Close runs, so the Closed handler knows the close was intended
        // and does not raise StripClosed.
        _stopped = true;
        _timer.Stop();
        _visibility.Dismiss();
        var old = _window;
        _window = null;
        _shown = false;
        old?.Close();
    }

    /// <summary>Screen deactivated / mouse left: hide now.</summary>
    public void Dismiss()
    {
        _visibility.Dismiss();
        Apply(false, false);
    }

    internal bool IsSampling => _timer.IsEnabled;

    private PlayerControlsWindow CreateWindow()
    {
        var w = new PlayerControlsWindow();
        w.Closed += (_, _) =>
        {
            // A close that was not requested stops sampling and drops the window; a later Strip
            // access builds a new one.
            if (_stopped) return;
            _timer.Stop();
            _window = null;
            StripClosed?.Invoke();
        };
        // The window is shown at zero opacity so that it exists for positioning and later fades.
        w.FadeTo(false, false); // first show lands hidden; Apply pops it up on pointer movement
        if (!_stopped) w.Show();
        return w;
    }

    internal void Tick()
    {
        if (_stopped || _window is null) return;
        var now = DateTime.UtcNow;
        var pointer = System.Windows.Forms.Cursor.Position;
        if (pointer != _lastPointer)
        {
            _lastPointer = pointer;
            _visibility.PointerMoved(now);
            // The strip is placed only while hidden, so it moves to the pointer's screen without
            // jumping while visible.
            if (!_shown) Place(System.Windows.Forms.Screen.FromPoint(pointer));
        }
        // Hover counts only while the strip is shown, so an invisible strip under the pointer
        // cannot keep itself alive.
        _visibility.PointerOnStrip = _shown && Strip.PixelBounds.Contains(pointer);
        var visible = _visibility.IsVisible(now);
        if (visible != _shown) Apply(visible, animated: true);
        else if (_shown) Strip.BringToFront(); // stay above whatever just took the screen
    }

    private void Place(System.Windows.Forms.Screen screen)
    {
        var strip = Strip;
        var bounds = strip.PixelBounds;
        // Bounds are in physical pixels and so are the screen coordinates, so the result needs no
        // DIP conversion.
        var width = bounds.Right - bounds.Left; // physical px
        var height = bounds.Bottom - bounds.Top;
        var dpi = VisualTreeHelper.GetDpi(strip).DpiScaleY;
        var left = screen.Bounds.Left + (screen.Bounds.Width - width) / 2;
        // Leaves a 32-DIP gap above the bottom edge. Example: at scale 1.5, the strip sits 48
        // pixels above the bottom.
        var top = screen.Bounds.Bottom - height - (int)Math.Round(32 * dpi);
        strip.MoveTo(left, top);
    }

    private void Apply(bool visible, bool animated)
    {
        // Only animated calls are deduplicated; Dismiss always reapplies the state and raises the
        // event.
        if (_shown == visible && animated) return;
        _shown = visible;
        if (visible) _window?.BringToFront();
        _window?.FadeTo(visible, animated);
        VisibleChanged?.Invoke(visible);
    }
}
