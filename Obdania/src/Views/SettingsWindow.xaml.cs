using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Obdania.Diagnostics;

namespace Obdania.Views;

public partial class SettingsWindow : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public SettingsWindow()
    {
        InitializeComponent();
        // The window handle only exists from SourceInitialized on, so the attribute cannot be set
        // in the constructor.
        SourceInitialized += (_, _) => UseDarkTitleBar();
    }

    // The window itself is dark; a native light title bar would clash with it.
    // Purely cosmetic: a system whose DWM refuses the attribute keeps the native caption.
    private void UseDarkTitleBar()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // No handle means there is no native window to style yet.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var enabled = 1;
            // The returned status is not checked; a refusal just leaves the normal caption. The
            // catch covers a missing library or entry point.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch (Exception error)
        {
            ErrorLog.WriteLine($"Dark title bar unavailable: {error.Message}");
        }
    }
}
