/*
 * Runs the branding, engine, licensing and update setup steps in a fixed order when the
 * application is created, then routes unhandled UI-thread and background exceptions to ErrorLog.
 * At startup it applies the brand accent and picks a recovery action from the stored
 * configuration. It shows the main window before awaiting the view model's startup work. A key
 * hook attached to every window lets the view model claim keys and bring the main window forward.
 */
using System.Windows;
using Obdania.Configuration;
using Obdania.Diagnostics;
using Obdania.Services;
using Obdania.Views;

namespace Obdania;

public partial class App : Application
{
    public App()
    {
        // These calls run in the order written, and the two exception handlers below are attached
        // only after all five return, so an exception thrown by one of them is not logged by those
        // handlers.
        Configuration.ShellLoader.LoadActiveShellIntoCurrentProcess();
        Branding.ShellBranding.Install();
        EngineHost.ShellEngineComposition.Install();
        Licensing.ShellLicensing.Install();
        Updates.ShellUpdates.Install();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Branding.BrandProfile.ApplyAccentToApplicationResources(this);

        // Decide applied-vs-held before startup runs, and show the window
        // immediately so the customer never sees a blank screen while
        // StartUpAsync does its work.
        var store = new JsonConfigStore();
        // Gets the current time as UTC and Directory.Exists as a callback, so the decision can
        // test folder paths it finds in the loaded configuration.
        var action = RecoveryDecision.Decide(
            store.Load(), DateTime.UtcNow, System.IO.Directory.Exists);

        var model = new ViewModels.MainViewModel();
        var window = new MainWindow { DataContext = model };
        MainWindow = window;
        window.Show();
        // Attached after Show and before the await, so keys already work while StartUpAsync is
        // still running.
        ListenForWallKeys(model, window);
        await model.StartUpAsync(action);
    }

    private static void ListenForWallKeys(ViewModels.MainViewModel model, MainWindow window)
    {
        // A class handler on Window fires for every Window in the process, dialogs included, so a
        // key the view model claims in any window also raises and activates the main window.
        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.PreviewKeyDownEvent,
            new System.Windows.Input.KeyEventHandler((_, e) =>
            {
                // A key that is already handled, or that HandleWallKey returns false for, passes
                // through untouched.
                if (e.Handled || !model.HandleWallKey(e.Key)) return;
                e.Handled = true;
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }));
    }

    private void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log("UI", e.Exception);
        // Marking the exception handled keeps the application running after a UI-thread failure
        // instead of ending the process.
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; in that case null is logged.
        Log("Background", e.ExceptionObject as Exception);
    }

    private static void Log(string source, Exception? exception)
    {
        ErrorLog.Write(source, exception);
    }
}
