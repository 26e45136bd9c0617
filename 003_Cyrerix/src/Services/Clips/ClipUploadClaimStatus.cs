/*
 * Clip upload claim results: Accepted, Unknown or AlreadyClaimed.
 */
namespace Cyrerix.Services.Clips;

public enum ClipUploadClaimStatus
{
    Accepted = 0,
    Unknown = 1,
    AlreadyClaimed = 2,
}
