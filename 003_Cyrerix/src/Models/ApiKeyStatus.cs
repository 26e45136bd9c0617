/*
 * API key states: Active (0), Expired (1), Revoked (2) and Suspended (3).
 */
namespace Cyrerix.Models;

public enum ApiKeyStatus
{
    Active = 0,
    Expired = 1,
    Revoked = 2,
    Suspended = 3,
}
