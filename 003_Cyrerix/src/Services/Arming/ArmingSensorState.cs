/*
 * Arming-relevant sensor states: Closed (0), Open (1) and NotReporting (2).
 */
namespace Cyrerix.Services.Arming;

public enum ArmingSensorState
{
    Closed = 0,
    Open = 1,
    NotReporting = 2,
}
