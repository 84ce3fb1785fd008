using Fennotec.DisplayEngine.Abstractions;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Resolves which slideshow variation axis (<see cref="FlowOrientation"/>) applies to the
/// content currently rendering, given its control scope, this display's own stored
/// axis, and the single shared axis
/// (<see cref="CollageSlideshowSettings.FlowOrientation"/>) that any
/// <see cref="ControlScope.All"/>/<see cref="ControlScope.Mirrored"/> display reads.
/// </summary>
public static class FlowOrientationRouter
{
    /// <summary>The orientation that actually applies: scoped to one display
    /// (<see cref="ControlScope.FocusedOnly"/>) reads its own value; synced
    /// (<see cref="ControlScope.All"/>/<see cref="ControlScope.Mirrored"/>)
    /// reads the shared one, ignoring any per-display value.</summary>
    public static FlowOrientation Effective(ControlScope scope, FlowOrientation perDisplay, FlowOrientation shared)
        => scope == ControlScope.FocusedOnly ? perDisplay : shared;

    /// <summary>What a per-DISPLAY override write stores, or <c>null</c> when it must not
    /// write a per-display override at all. Synced displays never store one.</summary>
    public static FlowOrientation? Override(ControlScope scope, FlowOrientation perDisplay)
        => scope == ControlScope.FocusedOnly ? perDisplay : null;

    /// <summary>Reconciles the shared axis after this display's scope changes. Flipping a display
    /// to <see cref="ControlScope.FocusedOnly"/> leaves the shared axis untouched.
    /// Flipping it to <see cref="ControlScope.All"/>/<see cref="ControlScope.Mirrored"/>
    /// takes on the display's own value.</summary>
    public static FlowOrientation SharedAfterScopeChange(ControlScope scope, FlowOrientation focusedPerDisplay, FlowOrientation currentShared)
        => scope == ControlScope.FocusedOnly ? currentShared : focusedPerDisplay;
}
