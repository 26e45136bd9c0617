using Cyrerix.Models;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// A key as the API keys page lists it: never its secret, with the creator's current name and
/// its derived status.
/// </summary>
public sealed record ApiKeyView(
    int Id,
    string Name,
    string KeyId,
    IReadOnlyList<string> Scopes,
    string CreatedBy,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    DateTime? LastUsedAt,
    DateTime? RevokedAt,
    ApiKeyStatus Status);
