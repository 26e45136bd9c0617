using Microsoft.AspNetCore.Identity;

namespace Cyrerix.Models;

/// <summary>
/// Custom user class that extends the default IdentityUser
/// This allows us to add additional user properties like the current tenant and a display name.
/// </summary>
public class ApplicationUser : IdentityUser
{
	/// <summary>
	/// Current tenant context - persisted session state
	/// Set when user first logs in to their default tenant
	/// Updated when user switches teams
	/// Used to determine current tenant for UI and data access
	/// </summary>
	public int CurrentTenantId { get; set; }

	/// <summary>
	/// User's display name (firstname in single field)
	/// </summary>
	public string? Name { get; set; }
}
