/*
 * Code-behind for the main window. At SourceInitialized it turns on the dark title bar and
 * restores the saved size and position from the view model. Closing saves the current or restore
 * bounds, then asks the model to stop unless the close was cancelled, and Closed disposes the
 * model. App sets DataContext before Show, so the model is present when SourceInitialized fires.
 * Every model call is skipped when DataContext is not a MainViewModel.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.ViewModels;
using WinForms = System.Windows.Forms;

namespace Obdania.Views;

public partial class MainWindow : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    private MainViewModel? Model => DataContext as MainViewModel;

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        UseDarkTitleBar();
        RestorePlacement();
    }

    private void UseDarkTitleBar()
    {
        // The OS chrome follows the app's dark appearance like every surface;
        // unsupported systems keep the original caption style.
        try
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int enabled = 1;
            _ = DwmSetWindowAttribute(
                handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLine($"Dark title bar unavailable: {ex.Message}");
        }
    }

    private void RestorePlacement()
    {
        WindowPlacement? saved = Model?.WindowPlacement;
        // A saved layout smaller than the XAML minimums is ignored, and the window keeps its
        // default size and position.
        if (saved is null || saved.Width < MinWidth || saved.Height < MinHeight)
        {
            return;
        }

        // A layout restored at a bigger resolution or without the monitor
        // it lived on must never open off-screen.
        var rect = new Rectangle((int)saved.Left, (int)saved.Top,
            (int)saved.Width, (int)saved.Height);
        // Any overlap with any screen's working area counts as visible. For example, Left -1900
        // with width 1000 ends at -900, so it misses a single monitor whose working area starts at
        // 0, and the saved placement is skipped.
        bool visible = false;
        foreach (WinForms.Screen screen in WinForms.Screen.AllScreens)
        {
            if (screen.WorkingArea.IntersectsWith(rect))
            {
                visible = true;
                break;
            }
        }

        if (!visible)
        {
            return;
        }

        // Manual is needed so the startup location does not override the Left and Top set below.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = saved.Left;
        Top = saved.Top;
        Width = saved.Width;
        Height = saved.Height;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // When the window is maximized or minimized, RestoreBounds holds its normal-state bounds,
        // so the next start opens at that size instead of full screen.
        if (WindowState == WindowState.Normal)
        {
            Model?.SaveWindowPlacement(Left, Top, Width, Height);
        }
        else
        {
            Model?.SaveWindowPlacement(
                RestoreBounds.Left, RestoreBounds.Top,
                RestoreBounds.Width, RestoreBounds.Height);
        }

        // Placement is saved even for a cancelled close, but shutdown only starts when no earlier
        // handler has cancelled.
        if (!e.Cancel)
        {
            Model?.StopForCleanShutdown();
        }
    }

    private void OnAdvancedVisibleChanged(
        object sender, DependencyPropertyChangedEventArgs e)
    {
        // Manual force actions must be reachable the moment they are revealed,
        // never below the fold of the page.
        if (e.NewValue is bool visible && visible)
        {
            // Deferred to Loaded priority so the newly shown section has been laid out before
            // BringIntoView scrolls to it.
            Dispatcher.BeginInvoke(new Action(() => AdvancedSection.BringIntoView()),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Runs after Closing has already called StopForCleanShutdown, so disposal follows the
        // stop.
        Model?.Dispose();
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);
}
