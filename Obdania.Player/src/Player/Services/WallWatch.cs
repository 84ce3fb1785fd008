using System.Windows;

namespace Obdania.Player.Services;

/// <summary>
/// Lets the player notice when a playback window closes without its knowledge. A close the player
/// caused itself, to change what is on screen, is deliberate, and is not a wall being lost.
/// </summary>
public sealed class WallWatch
{
    private int _deliberate;

    public event Action? WallLost;

    public void Watch(Window window) => window.Closed += (_, _) => OnWallClosed();

    /// <summary>
    /// Counts nesting rather than a flag, so a deliberate close inside another still suppresses
    /// WallLost until both finish.
    /// </summary>
    public void Deliberately(Action closeOnPurpose)
    {
        ++_deliberate;
        try
        {
            closeOnPurpose();
        }
        finally
        {
            // The count is restored even if the close throws.
            --_deliberate;
        }
    }

    internal void OnWallClosed()
    {
        if (_deliberate == 0)
        {
            WallLost?.Invoke();
        }
    }
}
