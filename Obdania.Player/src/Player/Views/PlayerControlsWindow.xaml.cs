using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Animation;
using Obdania.Player.Services;

namespace Obdania.Player.Views;

/// <summary>
/// The player's operator strip: Pause/Play, Previous/Next, one button per
/// presentation style, Exit.
///
/// WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW are set when the window's handle
/// is created: a click should not move Windows focus away from the
/// slideshow, and the strip should not appear in the taskbar.
/// </summary>
public partial class PlayerControlsWindow : Window
{
    public PlayerControlsWindow()
    {
        this.InitializeComponent();

        // Button clicks only raise events; App decides what each does.
        this.PauseButton.Click += (_, _) => this.TogglePauseClicked?.Invoke();
        this.PreviousButton.Click += (_, _) => this.PreviousClicked?.Invoke();
        this.NextButton.Click += (_, _) => this.NextClicked?.Invoke();
        this.PhotoWallButton.Click += (_, _) => this.StyleClicked?.Invoke(PlayerStyle.PhotoWall);
        this.MemoryTableButton.Click += (_, _) => this.StyleClicked?.Invoke(PlayerStyle.MemoryTable);
        this.ClassicButton.Click += (_, _) => this.StyleClicked?.Invoke(PlayerStyle.Classic);
        this.ExitButton.Click += (_, _) => this.ExitClicked?.Invoke();

        // SourceInitialized is the first point at which the HWND exists, so extended styles can be
        // added here before the window is shown.
        this.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // ORs onto the existing extended style so WPF's own bits are kept.
            _ = SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    public event Action? TogglePauseClicked;

    public event Action? PreviousClicked;

    public event Action? NextClicked;

    public event Action<PlayerStyle>? StyleClicked;

    public event Action? ExitClicked;

    public void SetPaused(bool paused)
    {
        // Paused shows the Play glyph and caption; running shows Pause.
        this.PauseGlyph.Text = paused ? "\uE768" : "\uE769";
        this.PauseCaption.Text = paused ? "Play" : "Pause";
    }

    public void SetStyle(PlayerStyle style)
    {
        // Exactly one style button is tagged Selected; an unknown style leaves all three untagged.
        this.PhotoWallButton.Tag = style == PlayerStyle.PhotoWall ? "Selected" : null;
        this.MemoryTableButton.Tag = style == PlayerStyle.MemoryTable ? "Selected" : null;
        this.ClassicButton.Tag = style == PlayerStyle.Classic ? "Selected" : null;
    }

    public void SetHasShow(bool hasShow)
    {
        this.ShowControls.Visibility = hasShow ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Animates the strip's opacity to <paramref name="visible"/> (at once
    /// when <paramref name="animated"/> is false) and sets whether it takes
    /// mouse input.
    /// </summary>
    public void FadeTo(bool visible, bool animated)
    {
        var target = animated
            ? (visible ? ControlsVisibility.FadeIn : ControlsVisibility.FadeOut)
            : TimeSpan.Zero;
        // A fresh animation replaces any running fade, so a fade-out starting mid fade-in begins
        // from the current opacity.
        this.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(visible ? 1 : 0, target));
        // Hit-testing switches at once even though opacity fades, so a fading-out strip no longer
        // takes clicks.
        this.IsHitTestVisible = visible;
    }

    /// <summary>
    /// The window's current position and size, in actual screen pixels.
    /// GetWindowRect, not Left/Width — those are per-monitor-DPI-adjusted
    /// when WPF converts between its device-independent coordinate space
    /// and Windows' pixel space, so reading Left back after a SetWindowPos
    /// doesn't reliably return the same number that was just set.
    /// </summary>
    public RECT PixelBounds
    {
        get
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // On failure r remains zeroed; the return value is ignored.
            _ = GetWindowRect(hwnd, out var r);
            return r;
        }
    }

    /// <summary>
    /// Moves this window to the given position (screen pixels), keeping it
    /// topmost, without resizing or activating it.
    /// </summary>
    public void MoveTo(int left, int top) => _ = SetWindowPos(
        new System.Windows.Interop.WindowInteropHelper(this).Handle,
        TopmostInsertAfter, left, top, 0, 0, SwpNoSize | SwpNoActivate);

    /// <summary>
    /// Raises this window above every other TOPMOST window without
    /// activating it. WPF's own <c>Window.Topmost = true</c> can be applied
    /// while this window's HWND does not exist yet, and something else that
    /// is also TOPMOST can still raise itself above this strip afterwards;
    /// re-asserting moves it back to the top of that band.
    /// </summary>
    public void BringToFront() => _ = SetWindowPos(
        new System.Windows.Interop.WindowInteropHelper(this).Handle,
        TopmostInsertAfter, 0, 0, 0, 0,
        SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);

    // -- Win32 -------------------------------------------------------------
    // GWL_EXSTYLE, WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW are not re-exported by
    // System.Windows/System.Drawing — declared here.
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x0800_0000;
    private const int WS_EX_TOOLWINDOW = 0x0000_0080;

    // HWND_TOPMOST / the SWP_* flags are not re-exported by
    // System.Windows/System.Drawing either — declared here with the same
    // inline-constants pattern as the WS_EX_* block above. HWND_TOPMOST is
    // a handle VALUE (-1), not one of the SWP_* flag bits.
    private static readonly nint TopmostInsertAfter = new(-1);
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpShowWindow = 0x0040;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
        int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// A Win32 rectangle in screen pixels.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Right and Bottom are exclusive, as in Win32 rectangles, so a point on the right edge is
        /// outside.
        /// </summary>
        public bool Contains(System.Drawing.Point p) =>
            p.X >= this.Left && p.X < this.Right && p.Y >= this.Top && p.Y < this.Bottom;
    }
}
