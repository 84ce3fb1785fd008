/*
 * Dialog shell for an ExportBundleViewModel. It turns on a dark title bar once the native window
 * exists and calls InitializeAsync when loaded. On closing, it turns a close during an export into
 * a cancel request; otherwise the dialog result comes from the model's Completed flag.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Obdania.Diagnostics;
using Obdania.ViewModels;

namespace Obdania.Views;

public partial class ExportBundleWindow : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public ExportBundleWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => UseDarkTitleBar();
        Loaded += async (_, _) =>
        {
            // Does nothing unless the DataContext is already an ExportBundleViewModel by the time
            // Loaded fires.
            if (DataContext is ExportBundleViewModel model)
                await model.InitializeAsync();
        };
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Never tear down an export that is still writing; cancel it instead.
        if (DataContext is not ExportBundleViewModel model)
        {
            return;
        }

        if (model.IsExporting)
        {
            // The close is refused and the window stays open; the user has to close again once
            // cancellation has finished.
            e.Cancel = true;
            model.CancelExportCommand.Execute(null);
            return;
        }

        // The value of Completed becomes the result that the caller receives.
        DialogResult = model.Completed;
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Goes through Window_Closing, so pressing Done during an export cancels the export
        // instead of closing the window.
        Close();
    }

    private void UseDarkTitleBar()
    {
        try
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int enabled = 1;
            _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLine($"Dark title bar unavailable: {ex.Message}");
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);
}
