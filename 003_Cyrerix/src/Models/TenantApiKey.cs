namespace Cyrerix.Models;

public class TenantApiKey
{
    public int Id { get; set; }

    public int TenantId { get; set; }

    public string Name { get; set; } = string.Empty;

    // Public identifier embedded in the full key token so the verifier can find
    // this row without scanning every key — mirrors Sensor.Token's role.
    public string KeyId { get; set; } = string.Empty;

    /// <summary>
    /// Only a hash of the secret is kept, so the full key cannot be read back from this row.
    /// </summary>
    public string SecretHash { get; set; } = string.Empty;

    // Comma-separated scope names. Omit-all-fails-closed: the verifier reads a null/empty/unparseable
    // value as "no scopes" and denies, never as "full access".
    public string Scopes { get; set; } = string.Empty;

    // Mandatory: the user who created the key.
    public string CreatedByUserId { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Null means no enforced expiry.
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Null until the key has been used once.
    /// </summary>
    public DateTime? LastUsedAt { get; set; }

    public string? LastUsedIp { get; set; }

    // Null while the key is usable. Revocations not attributable to a user carry RevokedByUserId = null.
    public DateTime? RevokedAt { get; set; }

    public string? RevokedByUserId { get; set; }
}
