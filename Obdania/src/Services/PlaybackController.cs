using System.Linq;
using System.Windows.Forms;
using Fennotec.DisplayEngine.Models;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.Presets;
using Obdania.Views;

namespace Obdania.Services;

/// <summary>
/// The playback controller, one wall at a time. Not a singleton: the shell
/// owns one, and the session is a parameter so it can be replaced.
/// </summary>
public sealed class PlaybackController : IDisposable
{
    private readonly ISlideshowSession _session;
    private readonly bool _ownsSession;
    private bool _disposed;

    public PlaybackController()
        : this(new EngineSlideshowSession(), ownsSession: true)
    {
    }

    public PlaybackController(ISlideshowSession session)
        : this(session, ownsSession: false)
    {
    }

    /// <summary>
    /// Holding windows are owned here and closed by CloseHolding; the engine windows belong to the
    /// session.
    /// </summary>
    private readonly List<HoldingWindow> _holdingWindows = new();

    private PlaybackController(ISlideshowSession session, bool ownsSession)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _ownsSession = ownsSession;

        // The session reports its own live-window count, which is what
        // catches the windows being closed out from under us.
        _session.LiveCountChanged += OnLiveCountChanged;
    }

    public event Action? StateChanged;

    /// <summary>The current state of the wall.</summary>
    public WallState State { get; private set; }

    /// <summary>How many screens the current wall actually included.</summary>
    public int ScreensInUse { get; private set; }

    /// <summary>
    /// How many screens exist right now. Public so the shell can label the
    /// holding screen from the same definition the wall uses.
    /// </summary>
    public static int ConnectedScreenCount => Screen.AllScreens.Length;

    /// <summary>
    /// Starts the wall and records how many screens it used. With nothing to
    /// show, or no screen started, the holding screen is shown instead.
    /// </summary>
    public void Start(IReadOnlyList<ImageItem> items, EnginePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Stop first so the previous wall, engine or holding, is always torn down before a new one
        // is started.
        Stop();
        if (items is null || items.Count == 0)
        {
            // Never a blank screen.
            ShowHolding();
            return;
        }

        int used = _session.Start(items, plan);
        // Zero screens started is treated like an empty list, so the wall falls back to the
        // holding screen rather than staying blank.
        if (used == 0)
        {
            ShowHolding();
            return;
        }

        ScreensInUse = used;
        SetState(WallState.Playing);
    }

    public void Stop()
    {
        _session.StopAll();
        CloseHolding();
        ScreensInUse = 0;
        SetState(WallState.Stopped);
    }

    /// <summary>
    /// Fills every connected screen with the holding image. The holding wall
    /// has no engine behind it, so there is nothing for
    /// <see cref="WallStateDecision.AfterLiveCountChanged"/> to watch; it holds
    /// until it is stopped.
    /// </summary>
    public void ShowHolding()
    {
        CloseHolding();

        foreach (Screen screen in Screen.AllScreens)
        {
            var window = new HoldingWindow();
            window.PlaceOn(screen);
            window.Show();
            _holdingWindows.Add(window);
        }

        // With no screens attached this is 0, yet the state is still Holding.
        ScreensInUse = _holdingWindows.Count;
        SetState(WallState.Holding);
    }

    private void CloseHolding()
    {
        foreach (HoldingWindow window in _holdingWindows)
        {
            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine($"Holding close: {ex.Message}");
            }
        }

        _holdingWindows.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _session.LiveCountChanged -= OnLiveCountChanged;

        // Only a session this controller created is disposed; an injected one stays the caller's
        // to dispose.
        if (_ownsSession && _session is IDisposable disposable)
        {
            disposable.Dispose();
        }

        StateChanged = null;
    }

    private void OnLiveCountChanged()
    {
        WallState next = WallStateDecision.AfterLiveCountChanged(State, _session.LiveCount);
        if (next == State)
        {
            return;
        }

        // Reached only when a playing wall lost its last window, so no screen is in use any more.
        ScreensInUse = 0;
        SetState(next);
    }

    private void SetState(WallState state)
    {
        // Repeated states raise no event, so listeners only see real transitions.
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke();
    }
}
