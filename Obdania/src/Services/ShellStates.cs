namespace Obdania.Services;

/// <summary>What the shell does first after a start, as <see cref="RecoveryDecision"/> decides.</summary>
public enum StartupAction
{
    ShowControls,
    ResumePlayback,
    ShowHoldingScreen,
}

/// <summary>
/// Where the wall stands. Stopped must stay the default: the controller starts
/// there and raises nothing for an unchanged state.
/// </summary>
public enum WallState
{
    Stopped = 0,
    Playing,
    Holding,
}

/// <summary>How importing a picked logo file ended.</summary>
public enum LogoImportOutcome
{
    Ok,
    UnsupportedFormat,
    VectorNotSupported,
    Undecodable,
    TooSmall,
    WriteFailed,
}
