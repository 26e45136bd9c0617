namespace Cyrerix.Models;

// What the owner's member admin page lists: a TenantUser joined to whatever we know about that account, shaped as data, so every page
// that needs "the members of this tenant" shares one shape instead of each building its own.
public record TenantMemberView(string UserId, string? Email, string? Name, TenantRole Role, DateTime JoinedAt, bool IsVerified);
