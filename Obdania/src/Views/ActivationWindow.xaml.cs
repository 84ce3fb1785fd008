/*
 * Code-behind for the activation dialog; once the native window exists it asks DWM for a dark
 * title bar, and any failure is only logged.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Obdania.Diagnostics;

namespace Obdania.Views;

public partial class ActivationWindow : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public ActivationWindow()
    {
        InitializeComponent();
        // The native handle exists only from SourceInitialized on; in the constructor it is still
        // zero.
        SourceInitialized += (_, _) => UseDarkTitleBar();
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
            // The returned HRESULT is discarded, so systems without this attribute silently keep
            // the default caption.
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
