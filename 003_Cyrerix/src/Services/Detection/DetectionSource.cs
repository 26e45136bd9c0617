namespace Cyrerix.Services.Detection;

/// <summary>
/// Where a detection frame came from: Live, Archived, Pushed or Edge.
/// </summary>
public enum DetectionSource
{
    Live = 0,
    Archived = 1,
    Pushed = 2,
    Edge = 3,
}
