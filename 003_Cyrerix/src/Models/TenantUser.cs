/*
 * Links one user account to one tenant with a role, and a join time that defaults to UTC creation
 * time.
 */
namespace Cyrerix.Models;

public class TenantUser
{
    public int Id { get; set; }

    public int TenantId { get; set; }

    public Tenant Tenant { get; set; } = null!;

    public string UserId { get; set; } = string.Empty;

    public ApplicationUser User { get; set; } = null!;

    public TenantRole Role { get; set; }

    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
}
