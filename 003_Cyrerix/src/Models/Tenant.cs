namespace Cyrerix.Models;

public class Tenant
{
    public int Id { get; set; }

    /// <summary>
    /// Placeholder name set on every new organisation.
    /// </summary>
    public string Name { get; set; } = "My Organization";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// True from creation.
    /// </summary>
    public bool IsActive { get; set; } = true;

    // The organisation-local timezone the day wall clock — the one schedules
    // run on — reads in (see DayClock). Null falls back to the server's
    // zone. An IANA identifier ('Australia/Melbourne', 'America/New_York');
    // the OS resolves it, so the application carries no zone database.
    public string? TimeZoneId { get; set; }

    /// <summary>
    /// Membership runs through TenantUser, which holds the role of each user.
    /// </summary>
    public ICollection<TenantUser> Members { get; set; } = [];
}
