using Microsoft.AspNetCore.Authorization;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// Authorization policy names for the <c>/api/v1</c> surface.
/// </summary>
/// <remarks>
/// Each policy names its scheme explicitly, which is what keeps the two credential worlds apart: a request
/// carrying a session cookie fails <c>api:sites:write</c> on the scheme alone, while a request carrying a
/// well-formed API key fails the same policy if the key is missing the scope. Both gates have to be passed.
/// </remarks>
public static class ApiPolicies
{
	/// <summary>Reading sites and their recent activity.</summary>
	public const string SitesRead = "api:sites:read";

	/// <summary>Arming and acknowledging. A write; requires the write scope.</summary>
	public const string SitesWrite = "api:sites:write";

	/// <summary>Claim type carrying the key's scopes, one claim per scope.</summary>
	public const string ScopeClaim = "scope";

	/// <summary>Registers the API policies on an existing authorization builder.</summary>
	public static AuthorizationBuilder AddApiPolicies(this AuthorizationBuilder builder)
	{
		builder.AddPolicy(SitesRead, p =>
		{
			// Pinning the scheme means a cookie-authenticated user never satisfies this policy,
			// whatever claims they hold.
			p.AddAuthenticationSchemes("ApiKey")
				.RequireAuthenticatedUser()
				.RequireClaim(ScopeClaim, ApiScopes.SitesRead, ApiScopes.SitesWrite);
		});

		builder.AddPolicy(SitesWrite, p =>
		{
			p.AddAuthenticationSchemes("ApiKey")
				.RequireAuthenticatedUser()
				.RequireClaim(ScopeClaim, ApiScopes.SitesWrite);
		});

		return builder;
	}
}
