namespace Obdania.Player.Services;

/// <summary>
/// Appliance-mode control auto-hide policy. Pure: time and pointer movement are injected,
/// so the timing is tested without any UI.
///
/// Hold 3s, fade in 200ms, fade out 600ms, always show on pointer movement.
/// </summary>
public sealed class ControlsVisibility
{
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FadeIn = TimeSpan.FromSeconds(0.2);
    public static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(0.6);

    private DateTime? _lastMovement;

    /// <summary>True while the pointer rests over the strip itself — it never times out there.</summary>
    public bool PointerOnStrip { get; set; }

    public void PointerMoved(DateTime now) => _lastMovement = now;

    /// <summary>Mouse left, screen deactivated: the strip goes at once.</summary>
    public void Dismiss()
    {
        // Clearing the movement time hides the strip until the next pointer movement.
        _lastMovement = null;
        PointerOnStrip = false;
    }

    /// <summary>Visible iff the pointer moved within the hold, or rests on the strip.</summary>
    public bool IsVisible(DateTime now)
    {
        // With no recorded movement the strip is hidden, even if PointerOnStrip is set.
        if (_lastMovement is not { } moved) return false;
        if (PointerOnStrip) return true;
        // The comparison is strict, so at exactly 3 s after the last movement the strip is already
        // hidden.
        return now - moved < Hold;
    }
}
