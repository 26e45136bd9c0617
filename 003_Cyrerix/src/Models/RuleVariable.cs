namespace Cyrerix.Models;

/// <summary>
/// A tenant-scoped persisted variable that rules can write and read in their conditions.
/// </summary>
public class RuleVariable
{
    /// <summary>
    /// Key is matched exactly as written; expired values have ExpiresAt in the past.
    /// </summary>
    public int Id { get; set; }
    public int TenantId { get; set; }

    /// <summary>The lookup key, stored exactly as written.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The value, stored as text.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Time of the last write.</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>When the variable expires; null means it does not expire.</summary>
    public DateTime? ExpiresAt { get; set; }
}
