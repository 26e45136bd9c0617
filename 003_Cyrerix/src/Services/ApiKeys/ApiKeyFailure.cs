/*
 * Seven reasons an API key check fails, from Malformed through CreatorNotAuthorized.
 */
namespace Cyrerix.Services.ApiKeys;

public enum ApiKeyFailure
{
    Malformed = 0,
    Unknown = 1,
    BadSecret = 2,
    Revoked = 3,
    Expired = 4,
    TenantInactive = 5,
    CreatorNotAuthorized = 6,
}
