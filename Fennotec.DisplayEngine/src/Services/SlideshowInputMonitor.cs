namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Tracks when a *real* mouse move happened, so the input-detected exit can ignore the
/// synthetic <c>WM_MOUSEMOVE</c> messages Windows sends while a cursor is hidden.
///
/// A single timestamp of the most recent genuine move is kept; a move counts as recent
/// when it happened within the given window (200 ms by default).
/// A static utility with no instance — the timestamp is shared across windows.
/// </summary>
internal static class SlideshowInputMonitor
{
    /// <summary>
    /// MinValue makes MovedRecently false until the first genuine move, because the gap from
    /// MinValue to now is far wider than any window.
    /// </summary>
    private static DateTime _lastGenuineMouseMove = DateTime.MinValue;

    // Read-only exposure of the last recorded genuine move.
    public static DateTime LastGenuineMouseMove => _lastGenuineMouseMove;

    // Record that a genuine human-motion mouse move was observed.
    public static void NoteGenuineMouseMove() => _lastGenuineMouseMove = DateTime.Now;

    // True iff a real mouse move was observed within the window (200 ms when none is given).
    public static bool MovedRecently(TimeSpan? window = null)
        => (DateTime.Now - _lastGenuineMouseMove) < (window
            ?? TimeSpan.FromMilliseconds(200));

    // Reset for unit tests. Sets _lastGenuineMouseMove back to DateTime.MinValue so
    // the nothing-moved-ever case can be exercised from a clean state.
    public static void ResetForTesting() => _lastGenuineMouseMove = DateTime.MinValue;
}
