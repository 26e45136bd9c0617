namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// A key just created. <see cref="PlaintextKey"/> is the full key, shown once and never stored.
/// </summary>
public sealed record CreatedApiKey(
    int Id,
    string KeyId,
    string PlaintextKey,
    IReadOnlyList<string> Scopes,
    DateTime? ExpiresAt);
