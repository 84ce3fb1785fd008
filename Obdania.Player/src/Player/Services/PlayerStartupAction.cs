namespace Obdania.Player.Services;

/// <summary>What the Player should launch into, as decided by <see cref="PlayerStartupDecision"/>.</summary>
public enum PlayerStartupAction
{
    /// <summary>
    /// No bundle is resolved yet — registration, pairing, or waiting for a Bundle to be
    /// published — so only the Holding state can aim anywhere.
    /// </summary>
    ShowHolding,

    /// <summary>The resolved Bundle has no readable Files, so there is nothing to play.</summary>
    ShowHoldingNoPlayableMedia,

    /// <summary>The resolved Bundle has readable Files: open a playback window over them.</summary>
    Play
}
