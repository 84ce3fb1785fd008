namespace Obdania.Player.Services;

/// <summary>
/// Each style has a matching key command.
/// </summary>
public enum PlayerStyle
{
    PhotoWall,
    MemoryTable,
    Classic
}
