/*
 * Who arms or disarms: a user, a rule or the system.
 */
namespace Cyrerix.Services.Arming;

public enum ArmActorKind
{
    User = 0,
    Rule = 1,
    System = 2,
}
