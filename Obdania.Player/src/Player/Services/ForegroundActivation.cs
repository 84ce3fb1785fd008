using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Obdania.Player.Services;

/// <summary>
/// Puts a window in front and keeps the keyboard on it.
///
/// When another thread's window holds the foreground, the request is made while
/// attached to that window's input thread, then the attachment is released.
/// </summary>
public static class ForegroundActivation
{
    /// <summary>
    /// Brings the window to the foreground and moves keyboard focus to it.
    /// </summary>
    public static void Bring(Window? window)
    {
        if (window is null) return;

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;

        var blocker = GetForegroundWindow();
        // When the window already holds the foreground, the attach step is skipped and only focus
        // is reapplied.
        if (blocker != handle)
        {
            var self = GetCurrentThreadId();
            // A zero thread id means there is no foreground owner, and nothing is attached.
            var blockerThread = blocker == IntPtr.Zero ? 0u : GetWindowThreadProcessId(blocker, out _);
            // Attaching to this thread itself is skipped, and `attached` records whether the
            // detach is owed.
            var attached = blockerThread != 0 && blockerThread != self
                && AttachThreadInput(self, blockerThread, true);
            try
            {
                SetForegroundWindow(handle);
            }
            finally
            {
                // The finally block detaches even if SetForegroundWindow throws, so input queues
                // are never left joined.
                if (attached) AttachThreadInput(self, blockerThread, false);
            }
        }

        // Runs in every case so that WPF's own activation and keyboard focus follow the Win32
        // foreground.
        window.Activate();
        window.Focus();
        Keyboard.Focus(window);
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
