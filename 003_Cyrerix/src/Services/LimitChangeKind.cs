namespace Cyrerix.Services;

/// <summary>
/// Limit change kinds: None (0), Exceeded (1) or Restored (2).
/// </summary>
public enum LimitChangeKind
{
    None = 0,
    Exceeded = 1,
    Restored = 2,
}
