/*
 * Arming results, covering armed, disarmed, no-change, confirmation and refusal cases.
 */
namespace Cyrerix.Services.Arming;

public enum ArmOutcome
{
    Armed = 0,
    AlreadyArmed = 1,
    NeedsConfirmation = 2,
    Refused = 3,
    Disarmed = 4,
    AlreadyDisarmed = 5,
}
