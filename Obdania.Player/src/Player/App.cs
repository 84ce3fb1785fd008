/*
 * Starts the player and owns its lifetime. A named mutex derived from the bundle path lets only
 * one copy run per bundle. The bundle beside the executable is then opened and judged, and the
 * player either covers every screen with a HoldingWindow or hands the bundle to a PlayerEngine.
 * Keyboard commands and the operator strip's buttons go to the same handlers, and those handlers
 * do nothing once shutdown has run. Closing the strip, losing the wall or the Exit command all run
 * one PlayerShutdown, which is built with the teardown steps registered in the constructor.
 * Unhandled exceptions are logged to the console and to a file instead of ending the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Obdania.Branding;
using Obdania.Player.Services;
using Obdania.Views;
using Fennotec.DisplayEngine.Bundles;
using Microsoft.Win32;

namespace Obdania.Player;

/// <summary>
/// Plays a pre-authored display bundle.
///
/// The chain: single-instance guard, open the bundle, decide, then either
/// a HoldingWindow per screen or a PlayerEngine.
/// </summary>
public partial class App : Application
{
    private readonly PlayerControlsController _controls = new();
    private readonly WallWatch _holdingWatch = new();

    private Mutex? _singleInstanceMutex;
    private PlayerEngine? _engine;
    private OpenedBundle? _openedBundle;
    private List<HoldingWindow>? _holdingWindows;
    private readonly PlayerShutdown _shutdown;

    public App()
    {
        // PlayerShutdown is given Application.Shutdown as its closing action, and any step failure
        // it reports through StepFailed is logged under the "Exit" source.
        _shutdown = new PlayerShutdown(() => this.Shutdown());
        _shutdown.StepFailed += (ex) => App.Log("Exit", ex);

        // Teardown steps in registration order: unhook display changes, stop the strip, dispose
        // the engine, close holding windows, then clear the opened bundle and the global overlay
        // settings.
        _shutdown.Add(() => SystemEvents.DisplaySettingsChanged -= this.OnDisplaySettingsChanged);
        _shutdown.Add(_controls.Stop);
        _shutdown.Add(DisposeEngine);
        _shutdown.Add(CloseHoldingWindows);
        _shutdown.Add(() =>
        {
            _openedBundle = null;
            Fennotec.DisplayEngine.Models.BrandOverlaySettings.Current = null;
        });

        _controls.StripClosed += OnExitRequested;
        _holdingWatch.WallLost += OnExitRequested;

        this.DispatcherUnhandledException += this.OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += this.OnDomainUnhandledException;

        // _openedBundle is read each time a holding window asks for branding, not captured here;
        // before StartPlaying assigns it, HoldingFor receives null branding with the brand
        // profile's name.
        HoldingBrandingSource.Provider = () =>
            PlayerBranding.HoldingFor(_openedBundle?.Branding, BrandProfile.Current.Name);
        HoldingBrandingSource.LogFailure = message => App.Log("Holding", new InvalidOperationException(message));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var bundleRoot = BundleDiscovery.FindBundleRootBesideExecutable();
        // "Local\" scopes the mutex to the session, and hashing the bundle root means two player
        // copies with different bundles can run side by side, while a second launch beside the
        // same bundle exits. With no bundle found, the base directory is hashed instead.
        var mutexName = @"Local\ObdaniaPlayer_" + App.HashOf(bundleRoot ?? AppContext.BaseDirectory);
        // first is false when the name already exists. The mutex stays in a field, so it is held
        // for the life of the app.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, mutexName, out var first);
        if (!first)
        {
            this.Shutdown();
            return;
        }

        // Installed before any bundle is opened or window is shown, so keys work
        // on the holding screen too — not just once a real bundle has played.
        PlayerKeyRouter.Install(this.OnKeyCommand);

        // No bundle beside the executable: holding screens, with no engine.
        if (bundleRoot is null)
        {
            this.ShowHoldingOnAllScreens();
            return;
        }

        var result = BundleReader.Open(bundleRoot);
        // The player also holds if the decision says Play but the result carries no bundle, so
        // StartPlaying never receives null.
        if (PlayerStartupDecision.Decide(result) != PlayerStartupAction.Play || result.Bundle is null)
        {
            this.ShowHoldingOnAllScreens();
            return;
        }

        this.StartPlaying(result.Bundle);
    }

    private void StartPlaying(OpenedBundle bundle)
    {
        // Once, immediately after a real bundle is confirmed, before the
        // engine is constructed.
        PlayerEngineComposition.Install();

        _openedBundle = bundle;

        // Before the engine starts, so its first frame already reads it.
        Fennotec.DisplayEngine.Models.BrandOverlaySettings.Current = PlayerBranding.OverlayFor(bundle.Branding) ?? new Fennotec.DisplayEngine.Models.BrandOverlaySettings();

        // The resume record is keyed by bundle id. When there is none, the style falls back to the
        // bundle's playback mode and collage layout, and playback starts at item 0.
        var resume = ResumeState.TryLoadRecord(bundle.BundleId);
        var initialStyle = PlayerStyles.Initial(resume?.Style, bundle.Playback.Mode, bundle.Playback.CollageLayout);
        _engine = new PlayerEngine(bundle, initialStyle, PlayerStyles.FromId(resume?.Style));
        // Losing the wall ends the player, just as the strip closing does.
        _engine.WallLost += OnExitRequested;
        _engine.Start(System.Windows.Forms.Screen.AllScreens, resume?.ItemIndex ?? 0);

        // This runs after _engine is assigned, so the strip shows the show buttons and mirrors the
        // engine's style and pause state.
        this.WireControls();

        // Display changes are only subscribed on the play path; the holding path never adds this
        // handler.
        SystemEvents.DisplaySettingsChanged += this.OnDisplaySettingsChanged;
    }

    /// <summary>
    /// Called from both paths. In holding mode _engine is null, so the show controls are collapsed
    /// and the strip offers only Exit.
    /// </summary>
    private void WireControls()
    {
        var strip = _controls.Strip;
        strip.TogglePauseClicked += () => this.OnKeyCommand(PlayerKeyCommand.TogglePause);
        strip.PreviousClicked += () => this.OnKeyCommand(PlayerKeyCommand.Previous);
        strip.NextClicked += () => this.OnKeyCommand(PlayerKeyCommand.Next);
        strip.StyleClicked += this.SetStyle;
        strip.ExitClicked += OnExitRequested;
        strip.SetHasShow(_engine != null);
        if (_engine != null)
        {
            strip.SetStyle(_engine.Style);
            strip.SetPaused(_engine.IsPaused);
        }

        // The mouse cursor follows the strip: shown while the strip is visible, hidden otherwise.
        _controls.VisibleChanged += (visible) => _engine?.SetCursorShown(visible);
        _controls.Start();
    }

    private void OnKeyCommand(PlayerKeyCommand command)
    {
        // Late key presses or clicks after teardown are dropped, so nothing reaches a disposed
        // engine.
        if (_shutdown.HasRun)
        {
            return;
        }

        // Pause, Next and Previous do nothing without an engine. Any other command is mapped to a
        // style by PlayerKeyMap, and a command with no style is ignored.
        switch (command)
        {
            case PlayerKeyCommand.Exit:
                this.OnExitRequested();
                break;

            case PlayerKeyCommand.TogglePause:
                if (_engine != null)
                {
                    _engine.TogglePause();
                    // The strip reads IsPaused back from the engine after the toggle instead of
                    // flipping its own state.
                    _controls.Strip.SetPaused(_engine.IsPaused);
                }

                break;

            case PlayerKeyCommand.Next:
                _engine?.Next();
                break;

            case PlayerKeyCommand.Previous:
                _engine?.Previous();
                break;

            default:
                if (PlayerKeyMap.StyleFor(command) is { } style)
                {
                    this.SetStyle(style);
                }

                break;
        }
    }

    private void SetStyle(PlayerStyle style)
    {
        if (_engine == null || _shutdown.HasRun)
        {
            return;
        }

        _engine.SetStyle(style);
        // The strip shows the style the engine reports, not the requested one.
        _controls.Strip.SetStyle(_engine.Style);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // The work is posted at Background priority, and the shutdown check happens inside the
        // callback because shutdown can run between posting and executing.
        _ = this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_shutdown.HasRun)
            {
                return;
            }

            // The strip is dismissed and the engine re-lays itself over the current screens; in
            // holding mode only the strip is dismissed.
            _controls.Dismiss();
            _engine?.AdaptToScreens(System.Windows.Forms.Screen.AllScreens);
        }));
    }

    private void OnExitRequested() => _shutdown.Run();

    private void DisposeEngine()
    {
        // The field is cleared before Dispose, so a second teardown call finds null and does
        // nothing.
        var engine = _engine;
        _engine = null;
        engine?.Dispose();
    }

    private void CloseHoldingWindows()
    {
        if (_holdingWindows is null)
        {
            return;
        }

        // The list is swapped out first, so a repeat call returns early, and the cursor handler
        // below sees null.
        var windows = _holdingWindows;
        _holdingWindows = null;

        // WallWatch subscribes to each window's Closed event, so without
        // this, shutting down on purpose looks exactly like the operator
        // closing every holding window — and would immediately loop straight
        // back into another shutdown.
        _holdingWatch.Deliberately(() =>
        {
            foreach (var window in windows)
            {
                window.Close();
            }
        });
    }

    private void ShowHoldingOnAllScreens()
    {
        // One window per current screen, each registered with WallWatch before it is shown.
        _holdingWindows = [];
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var window = new HoldingWindow();
            window.PlaceOn(screen);
            _holdingWatch.Watch(window);
            window.Show();
            _holdingWindows.Add(window);
        }

        // The first window is activated; with no screens, FirstOrDefault passes null.
        ForegroundActivation.Bring(_holdingWindows.FirstOrDefault());
        this.WireControls();

        // Holding windows hide the cursor while the strip is hidden. The null check covers events
        // that arrive after CloseHoldingWindows.
        _controls.VisibleChanged += (visible) =>
        {
            var cursor = visible ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.None;
            if (_holdingWindows is null) return;
            foreach (var window in _holdingWindows)
            {
                window.Cursor = cursor;
            }
        };
    }

    private static string HashOf(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // SHA-256 gives 32 bytes, which is 64 hex characters; the first 16 are kept (64 bits of
        // the hash) and lowercased for the mutex name.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // An unhandled dispatcher exception otherwise tears the whole player
        // down. Keep the process alive and leave the last good frame on
        // screen; the error is logged.
        App.Log("UI", e.Exception);
        // Marking the exception handled keeps the dispatcher running, which is what leaves the
        // last frame on screen.
        e.Handled = true;
    }

    /// <summary>
    /// Domain-level exceptions cannot be marked handled here; they are only logged. A thrown object
    /// that is not an Exception is logged as null.
    /// </summary>
    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        App.Log("Background", e.ExceptionObject as Exception);

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Last-resort diagnostic logging.")]
    private static void Log(string source, Exception? exception)
    {
        // Written to the console first, so the message still appears if the file write below
        // fails.
        var message = $"[Obdania.Player] Unhandled {source} exception: {exception}";
        Console.WriteLine(message);
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObdaniaPlayer",
                "errors.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTC in universal sortable format, whose Z marks UTC, one entry per line appended.
            File.AppendAllText(path, $"{DateTime.UtcNow:u} [{source}] {exception}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never take the player down.
        }
    }
}
