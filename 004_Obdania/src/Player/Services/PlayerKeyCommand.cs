namespace Obdania.Player.Services;

public enum PlayerKeyCommand
{
    /// <summary>
    /// None is the default value.
    /// </summary>
    None,
    Exit,
    TogglePause,
    Next,
    Previous,
    StylePhotoWall,
    StyleMemoryTable,
    StyleClassic
}
