/*
 * Edge authentication results: Ok (0) or one of four refusal reasons.
 */
namespace Cyrerix.Frontends;

public enum EdgeAuthStatus
{
    Ok = 0,
    UnknownToken = 1,
    NotLiveCamera = 2,
    NoSecret = 3,
    BadSecret = 4,
}
