namespace Cyrerix.Services;

/// <summary>
/// Which side of a limit applies: High (0) or Low (1).
/// </summary>
public enum LimitSide
{
    High = 0,
    Low = 1,
}
