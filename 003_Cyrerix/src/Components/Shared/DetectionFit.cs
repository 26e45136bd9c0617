/*
 * Two fit modes for detection display: Contain (0) and Cover (1).
 */
namespace Cyrerix.Components.Shared;

public enum DetectionFit
{
    Contain = 0,
    Cover = 1,
}
