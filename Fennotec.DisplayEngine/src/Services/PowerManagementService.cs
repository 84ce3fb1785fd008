using System.Runtime.InteropServices;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Keeps the display and the system awake while slideshows run. Each slideshow window asks once
/// when it opens and lets go when it closes; sleep is allowed again when the last one lets go.
/// </summary>
public sealed class PowerManagementService
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    private int _holders;

    public static PowerManagementService Instance { get; } = new();

    private PowerManagementService()
    {
    }

    public void PreventSleep()
    {
        if (_holders++ == 0)
            SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
    }

    /// <summary>A release with no holder left is ignored, so an extra close cannot go below zero.</summary>
    public void AllowSleep()
    {
        if (_holders == 0) return;
        if (--_holders == 0)
            SetThreadExecutionState(EsContinuous);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
