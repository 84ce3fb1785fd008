/*
 * Adds or removes a per-user HKCU Run value so the app starts at sign-in, and reads that value
 * back to report the state. SetEnabled always re-reads the state through IsEnabled, so its result
 * shows what the registry actually holds. Registry errors are logged and never thrown; a failed
 * read counts as disabled.
 */
using Microsoft.Win32;
using Obdania.Branding;
using Obdania.Diagnostics;

namespace Obdania.Services;

/// <summary>Per-user launch at sign-in through HKCU\...\Run.</summary>
public sealed class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _valueName;
    private readonly string _command;

    /// <summary>
    /// The default command wraps the process path in double quotes so a path containing spaces
    /// stays one argument. The Run value is named after the brand.
    /// </summary>
    public AutoStartService()
        : this(BrandProfile.Current.Name, $"\"{Environment.ProcessPath ?? AppContext.BaseDirectory}\"")
    {
    }

    public AutoStartService(string valueName, string command)
    {
        _valueName = valueName;
        _command = command;
    }

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // A value that exists but is blank still counts as off.
            return key?.GetValue(_valueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Cannot read auto-start state: {exception.Message}");
            return false;
        }
    }

    /// <returns>The actual state after the attempt, so callers can reflect a silent failure
    /// instead of pretending the toggle stuck.</returns>
    public bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null)
                return IsEnabled();

            if (enabled)
                key.SetValue(_valueName, _command, RegistryValueKind.String);
            else
                key.DeleteValue(_valueName, throwOnMissingValue: false);
        }
        catch (Exception exception)
        {
            ErrorLog.WriteLine($"Cannot change auto-start: {exception.Message}");
        }

        return IsEnabled();
    }
}
