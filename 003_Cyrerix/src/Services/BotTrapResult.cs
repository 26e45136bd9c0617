/*
 * Bot trap check results: Passed (0) or one of four failure reasons.
 */
namespace Cyrerix.Services;

public enum BotTrapResult
{
    Passed = 0,
    DecoyFilled = 1,
    NoProof = 2,
    BadToken = 3,
    Expired = 4,
}
