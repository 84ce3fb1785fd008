using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Fennotec.DisplayEngine.Bundles;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Views;
using Obdania.Player.Views;
using WinForms = System.Windows.Forms;

namespace Obdania.Player.Services
{
    /// <summary>
    /// Plays one opened bundle.
    ///
    /// Each connected display gets its own borderless window. The SAME item is put on
    /// every screen at the same moment and held there together, so a photo appears and
    /// leaves as a matched pair, not taken one at a time.
    ///
    /// Classic playback runs on a timer of its own; the collage styles are handed to
    /// the display engine's collage wall.
    /// </summary>
    public sealed class PlayerEngine : IDisposable
    {
        private readonly OpenedBundle _bundle;
        /// <summary>
        /// Holds indices into the bundle's items, not the items themselves; entries are removed
        /// when an item proves unplayable, so its length can shrink during playback.
        /// </summary>
        private readonly List<int> _playOrder;
        private readonly DispatcherTimer _timer;

        private readonly List<PlayerWindow> _windows = new();

        // The Collage styles are carried by the slideshow engine's collage wall.
        private readonly PlayerCollageWall _collage = new();
        private IReadOnlyList<WinForms.Screen> _screens = Array.Empty<WinForms.Screen>();
        private readonly WallWatch _watch = new();

        /// <summary>
        /// Which layout is up. Classic is the engine's original single-photo wall; the two
        /// mounting styles run through the shared collage engine.
        /// </summary>
        public PlayerStyle Style { get; private set; } = PlayerStyle.Classic;
        /// <summary>
        /// Always kept below _playOrder.Count while the list is non-empty, because every removal
        /// reduces it modulo the new count.
        /// </summary>
        private int _position;                // index into _playOrder
        private bool _paused;

        // A video that will not play must not be asked to play a second time, across
        // the screens it appears on, in one frame.
        private bool _pendingVideoFailure;
        private bool _disposed;

        // What an operator chose, carried across every advance and every save so a move keeps
        // the style it was set to. Null until they have chosen one.
        private PlayerStyle? _chosenStyle;

        // Whether the cursor is shown over the player, set from the control panel.
        // Hidden suits a wall of photographs; shown is for demonstrating the controls.
        private bool _cursorShown;

        /// <summary>
        /// Style is what goes up first, while chosenStyle is only what gets saved; the two can
        /// differ until an operator picks one.
        /// </summary>
        public PlayerEngine(OpenedBundle bundle, PlayerStyle style = PlayerStyle.Classic, PlayerStyle? chosenStyle = null)
        {
            Style = style;
            _chosenStyle = chosenStyle;
            _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
            _playOrder = _bundle.PlayOrder().ToList();

            // Background priority lets input and rendering run ahead of an advance tick.
            _timer = new DispatcherTimer(DispatcherPriority.Background);
            _timer.Tick += (_, _) => Advance();

            // A lost wall must not be fought, and a Player that quietly carries on with
            // nothing up is a playback failure.
            _watch.WallLost += () => { if (!_disposed) WallLost?.Invoke(); };
        }

        /// <summary>Raised when a wall window is destroyed outside of our own doing.</summary>
        public event Action? WallLost;

        /// <summary>True when the bundle holds no media we can play.</summary>
        public bool ExhaustedAllMedia => _playOrder.Count == 0;

        /// <summary>
        /// Raises a window on every screen.
        ///
        /// <paramref name="resumeIndex"/> is the position to start from: zero for a plain
        /// play, the saved place when resuming. It is a position in the bundle's play order
        /// (see <see cref="ResumeState"/>).
        /// </summary>
        public void Start(IReadOnlyList<WinForms.Screen> screens, int resumeIndex)
        {
            if (_playOrder.Count == 0) return;
            // An index saved before items were dropped may now be past the end; Clamp sends it
            // back to zero rather than failing.
            _position = ResumeState.Clamp(resumeIndex, _playOrder.Count);
            _screens = screens;
            PutUpWall();
        }

        // Taking a wall down and putting one up runs with the wall watch disarmed: a wall
        // changing then is expected, not a fault.

        // Puts the current style's wall up once. The Classic windows each carry their
        // own screen; the collage walls are laid over every attached screen.
        private void PutUpWall() => _watch.Deliberately(PutUpWallNow);

        private void PutUpWallNow()
        {
            if (Style == PlayerStyle.Classic)
            {
                foreach (var screen in _screens)
                {
                    var w = new PlayerWindow();
                    w.PlaceOn(screen);
                    Wire(w);
                    w.Show();
                    _windows.Add(w);
                }
                // The wall an operator asked for must be the window they see.
                ForegroundActivation.Bring(_windows.FirstOrDefault());
                ShowCurrent();
                // ShowCurrent starts a video on every new window, so a held state pauses them again.
                if (_paused) foreach (var w in _windows) w.PauseVideo();
                return;
            }

            // The collage engine runs its own timer from the interval, so _timer stays stopped in
            // these styles.
            _collage.Show(Style, CollageItems(), _bundle.Playback.IntervalSeconds, _screens);
            foreach (var w in CollageWalls()) _watch.Watch(w);
            ForegroundActivation.Bring(CollageKeyWindow());
            ApplyCursor();
            // A freshly shown collage is running, so a held state has to be re-applied by toggling
            // it once.
            if (_paused) _collage.TogglePause();
        }

        private void TakeDownWall()
        {
            _watch.Deliberately(() =>
            {
                _timer.Stop();
                CloseWindows();
                _collage.Stop();
            });
        }

        // The bundle's stills, in play order, as the collage engine expects them.
        private List<ImageItem> CollageItems() =>
            _playOrder
                .Select(i => _bundle.Items[i].ResolveStillPath())
                .Where(path => path != null)
                .Select(path => new ImageItem(path!))
                .ToList();

        // The window input belongs to: the wall on the primary screen, or else the
        // first wall that is up.
        private static Window? CollageKeyWindow()
        {
            var walls = CollageWalls();
            var primary = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
            // Compares whole screen rectangles; a wall whose handle is not created yet has no
            // screen and cannot match.
            return walls.FirstOrDefault(w =>
                       primary is { } p && ScreenOf(w) is { } mine && mine == p)
                   ?? walls.FirstOrDefault();
        }

        // The collage walls that are actually up.
        private static List<SlideshowWindow> CollageWalls() =>
            System.Windows.Application.Current.Windows
                .OfType<SlideshowWindow>()
                .Where(w => w.IsVisible)
                .ToList();

        private static System.Drawing.Rectangle? ScreenOf(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // A window without a native handle yet has no screen to report.
            return handle == IntPtr.Zero ? null
                : System.Windows.Forms.Screen.FromHandle(handle).Bounds;
        }

        /// <summary>
        /// Lays the wall out again for a new set of screens.
        ///
        /// Disconnecting a screen mid-talk has to be ordinary: the wall re-arranges and
        /// keeps going, it does not close.
        /// </summary>
        public void AdaptToScreens(IReadOnlyList<WinForms.Screen> screens)
        {
            if (_playOrder.Count == 0) return;

            // A wall re-laid by a screen change must come back as the state it was in.
            bool wasPaused = _paused;
            TakeDownWall();
            _screens = screens;
            // Cleared so that Pause below is not skipped by its own early return and actually
            // holds the new wall.
            _paused = false;
            PutUpWall();
            if (wasPaused) Pause();
        }

        public void Pause()
        {
            if (_paused) return;
            _paused = true;
            // The collage only has a toggle, so this relies on _paused having been false just
            // before.
            if (_collage.IsUp) _collage.TogglePause();
            _timer.Stop();
            foreach (var w in _windows) w.PauseVideo();
        }

        public void Resume()
        {
            if (!_paused) return;
            _paused = false;
            if (_collage.IsUp)
            {
                // Collage styles never use _timer or _windows, so they are left alone here.
                _collage.TogglePause();
                return;
            }
            foreach (var w in _windows) w.ResumeVideo();
            _timer.Start();
        }

        public void TogglePause()
        {
            if (_paused) Resume();
            else Pause();
        }

        /// <summary>Whether playback is currently held.</summary>
        public bool IsPaused => _paused;

        /// <summary>
        /// Stepping moves the whole wall together, the same as advancing.
        /// </summary>
        public void Next() => Step(+1);
        public void Previous() => Step(-1);

        /// <summary>
        /// Where a step ends up in the play order, wrapping at both ends. Negative offsets
        /// wrap back to the end, since C#'s <c>%</c> keeps the sign of its left operand.
        /// </summary>
        public static int Stepped(int position, int offset, int count)
            => count > 0 ? ((position + offset) % count + count) % count : 0;

        private void Step(int offset)
        {
            if (_playOrder.Count == 0) return;
            if (_collage.IsUp)
            {
                // In collage styles the wall keeps its own place, so _position does not move.
                if (offset > 0) _collage.Next();
                else _collage.Previous();
                return;
            }

            _position = Stepped(_position, offset, _playOrder.Count);
            ShowCurrent();
            // Stepping while paused holds on the new item rather than letting it run on.
            if (_paused)
            {
                // ShowCurrent schedules a hold and starts videos, so both are undone to keep the
                // pause.
                _timer.Stop();
                foreach (var w in _windows) w.PauseVideo();
            }
        }

        /// <summary>
        /// Moves between the three looks while the bundle is playing, from the
        /// control panel or the keyboard. The walls are taken down and a new set put up.
        /// </summary>
        public void SetStyle(PlayerStyle style)
        {
            // The choice is remembered even when there is nothing to switch.
            _chosenStyle = style;
            // Saved before the early return, so a choice is kept even with nothing to play or no
            // change.
            SavePlace();
            // Returning before the wall comes down keeps the current wall when the style is
            // unchanged or nothing is playable.
            if (style == Style || _playOrder.Count == 0) return;
            Style = style;
            TakeDownWall();
            PutUpWall();
        }

        // Written again whenever the place or the chosen look moves, so the last one is
        // the one kept. The style is written only when one has actually been chosen.
        private void SavePlace()
        {
            ResumeState.Save(_bundle.BundleId, _position, DateTime.UtcNow, _chosenStyle);
        }

        /// <summary>
        /// Shows or hides the cursor over the whole player. Hidden is right for a wall of
        /// photographs and wrong for anyone who wants to see what the controls do.
        /// </summary>
        public void SetCursorShown(bool shown)
        {
            _cursorShown = shown;
            ApplyCursor();
        }

        // Every window but the control panel follows the setting; the control panel keeps
        // its own cursor.
        private void ApplyCursor()
        {
            var cursor = _cursorShown ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.None;
            // Walks every open application window, so collage walls the engine does not own also
            // follow the setting.
            foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
            {
                if (window is PlayerControlsWindow) continue;
                window.Cursor = cursor;
            }
        }

        public void Stop()
        {
            TakeDownWall();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        // ---- windows -------------------------------------------------------

        private void Wire(PlayerWindow window)
        {
            // Set directly because ApplyCursor only touches windows that already exist.
            window.Cursor = _cursorShown ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.None;
            // A wall that vanishes while we still believe it is up is the failure this
            // client was built to refuse, so Closed is observed rather than assumed
            // not to happen.
            _watch.Watch(window);
            // A video ending moves on at once instead of waiting out its watchdog hold. Every
            // screen plays the same video, so only the first window's end or failure moves the
            // wall; another window's report, arriving later, would land on the next item.
            if (_windows.Count != 0) return;
            window.MediaEnded += Advance;
            window.MediaFailed += OnVideoFailed;
        }

        private void CloseWindows()
        {
            foreach (var w in _windows)
            {
                // A window that is already closing may throw; the rest still have to be closed and
                // the list cleared.
                try { w.Close(); } catch (Exception) { }
            }
            _windows.Clear();
        }

        // ---- advancing -----------------------------------------------------

        private void Advance()
        {
            // Both timer ticks and MediaEnded land here, so a pause has to stop both.
            if (_paused || _playOrder.Count == 0) return;
            // Wraps to the first item after the last.
            _position = (_position + 1) % _playOrder.Count;
            ShowCurrent();
        }

        private void OnVideoFailed()
        {
            // Only the first window reports a failure (see Wire); the guard keeps a report raised
            // while this one is handled from acting on it twice.
            if (_pendingVideoFailure) return;
            _pendingVideoFailure = true;
            try
            {
                var item = CurrentItem();
                if (item?.Video == null) return;

                // A non-null result is a still to show instead of the video; null means the item
                // has nothing else to offer.
                var photo = _bundle.ReportUndecodable(item.Id, item.Video.AbsolutePath);
                if (photo != null)
                {
                    // A still stands in for the video that failed.
                    foreach (var w in _windows) w.ShowStill(photo);
                    ScheduleHold(AdvanceTiming.PhotoHold(_bundle.Playback.IntervalSeconds));
                    return;
                }

                // Skipping rather than pausing: one undecodable file must not hold every
                // screen on a single frame for the rest of the pass.
                _playOrder.RemoveAt(PositionOfCurrent());
                if (_playOrder.Count == 0) return;
                // Wraps to the start when the removed item was last: position 4 of 5 becomes 4 % 4
                // = 0.
                _position %= _playOrder.Count;
                ShowCurrent();
            }
            finally
            {
                _pendingVideoFailure = false;
            }
        }

        private int PositionOfCurrent()
        {
            // Windows are all on the same item; any of them is the truth.
            return _position < _playOrder.Count ? _position : 0;
        }

        private BundleMediaItem? CurrentItem()
        {
            if (_playOrder.Count == 0) return null;
            var pos = PositionOfCurrent();
            return _bundle.Items[_playOrder[pos]];
        }

        private void ShowCurrent()
        {
            var item = CurrentItem();
            if (item == null) return;

            // The live place, not just the one the operator stopped on.
            SavePlace();

            var video = item.Video;
            if (video != null)
            {
                foreach (var w in _windows) w.ShowVideo(video.AbsolutePath);
                // The video's duration and the interval give a fallback hold, so a video that
                // never reports its end still moves on.
                ScheduleHold(AdvanceTiming.VideoWatchdogHold(video.Asset.DurationSeconds, _bundle.Playback.IntervalSeconds));
            }
            else
            {
                var still = item.ResolveStillPath();
                if (still == null)
                {
                    // An item with nothing to show is dropped from the play order.
                    _playOrder.RemoveAt(PositionOfCurrent());
                    if (_playOrder.Count == 0) return;
                    _position %= _playOrder.Count;
                    // Recursion drops consecutive empty items until one shows or the order is
                    // empty.
                    ShowCurrent();
                    return;
                }
                foreach (var w in _windows) w.ShowStill(still);
                ScheduleHold(AdvanceTiming.PhotoHold(_bundle.Playback.IntervalSeconds));
            }
        }

        private void ScheduleHold(TimeSpan hold)
        {
            _timer.Stop();
            _timer.Interval = hold;
            // The interval is still set while paused, so a later Resume runs with the current
            // item's hold.
            if (!_paused) _timer.Start();
        }
    }
}
