namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// How a slideshow is driven across the monitors it spans.
/// </summary>
public enum SyncMode
{
    /// <summary>
    /// Every display advances at the same instant.
    /// </summary>
    Synchronized,

    /// <summary>
    /// Each display advances in sequence, offset from the previous one by a delay.
    /// </summary>
    Phased,
}

/// <summary>
/// Labels and descriptions for the picker; unnamed values fall back to the enum name and an empty
/// description.
/// </summary>
public static class SyncModeExtensions
{
    public static string ShortLabel(this SyncMode mode) => mode switch
    {
        SyncMode.Synchronized => "Synchronized",
        SyncMode.Phased => "Phased",
        _ => mode.ToString(),
    };

    public static string Description(this SyncMode mode) => mode switch
    {
        SyncMode.Synchronized => "All displays change at the same instant.",
        SyncMode.Phased => "Displays change in sequence with a delay between each.",
        _ => string.Empty,
    };
}
