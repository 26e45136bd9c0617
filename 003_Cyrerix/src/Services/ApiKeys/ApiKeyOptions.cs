namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// Limits of the <c>/api/v1</c> API keys, bound from the <c>ApiKeys</c> section.
/// </summary>
public sealed class ApiKeyOptions
{
	/// <summary>Configuration section name.</summary>
	public const string Section = "ApiKeys";

	/// <summary>Refuse a key presented over plain HTTP (401, the key not looked at).</summary>
	public bool RequireHttps { get; set; } = true;

	/// <summary>Requests per key per minute before <c>429</c>.</summary>
	public int RequestsPerMinute { get; set; } = 60;

	/// <summary>Active (not revoked, not expired) keys an organisation may hold.</summary>
	public int MaxActivePerTenant { get; set; } = 10;

	/// <summary>Failed authentications per client address within the window before it is answered <c>429</c>.</summary>
	public int FailedAttemptsPerWindow { get; set; } = 10;

	/// <summary>Length of the failed-authentication window, in minutes.</summary>
	public int FailedAttemptWindowMinutes { get; set; } = 15;
}
