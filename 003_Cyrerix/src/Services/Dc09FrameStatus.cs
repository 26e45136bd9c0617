namespace Cyrerix.Services;

/// <summary>
/// DC-09 frame check results: Ok, Empty, Malformed or BadCrc.
/// </summary>
public enum Dc09FrameStatus
{
    Ok = 0,
    Empty = 1,
    Malformed = 2,
    BadCrc = 3,
}
