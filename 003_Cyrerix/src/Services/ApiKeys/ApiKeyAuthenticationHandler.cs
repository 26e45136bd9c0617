using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// The <c>ApiKey</c> scheme of <c>/api/v1</c>: reads <c>Authorization: Bearer rvr_…</c>, validates the key
/// and signs the request in as the key, with the claims <see cref="ApiCaller"/> and <see cref="ApiPolicies"/> read
/// (<c>tenant_id</c>, <c>api_key_id</c>, <c>api_key_kid</c>, <c>api_key_name</c> and one <c>scope</c> per scope).
/// </summary>
/// <remarks>
/// Failed authentications are counted per client address (<see cref="ProxyConfiguration.ClientPartitionKey"/>);
/// past <see cref="ApiKeyOptions.FailedAttemptsPerWindow"/> in the window the address is answered 429 until the
/// window ends, even with a valid key.
/// </remarks>
public sealed class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
	/// <summary>The scheme name the API policies pin.</summary>
	public const string SchemeName = "ApiKey";

	private const string LockedOutItem = "ApiKeyLockedOut";

	// Per client address: the start of its current window and the failures counted in it.
	private static readonly ConcurrentDictionary<string, (long Start, int Count)> Failures = new();

	private readonly ApiKeyService keys;
	private readonly ApiKeyUsageTracker usage;
	private readonly IOptions<ApiKeyOptions> keyOptions;

	/// <summary>Wires the key service, the usage tracker and the key options.</summary>
	public ApiKeyAuthenticationHandler(
		IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
		ApiKeyService keys, ApiKeyUsageTracker usage, IOptions<ApiKeyOptions> keyOptions)
		: base(options, logger, encoder)
	{
		this.keys = keys;
		this.usage = usage;
		this.keyOptions = keyOptions;
	}

	/// <inheritdoc />
	protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		string? header = Request.Headers.Authorization;
		if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
		{
			return AuthenticateResult.NoResult();
		}

		ApiKeyOptions opts = keyOptions.Value;
		// Over plain HTTP the key is refused before it is looked at.
		if (opts.RequireHttps && !Request.IsHttps)
		{
			return AuthenticateResult.Fail("API keys are accepted over HTTPS only.");
		}

		string partition = ProxyConfiguration.ClientPartitionKey(Context.Connection.RemoteIpAddress);
		TimeSpan window = TimeSpan.FromMinutes(Math.Max(1, opts.FailedAttemptWindowMinutes));
		long now = TimeProvider.GetUtcNow().UtcTicks;
		if (Failures.TryGetValue(partition, out var failed) && now - failed.Start < window.Ticks
			&& failed.Count >= Math.Max(1, opts.FailedAttemptsPerWindow))
		{
			Context.Items[LockedOutItem] = TimeSpan.FromTicks(failed.Start + window.Ticks - now);
			return AuthenticateResult.Fail("Too many failed authentications from this address.");
		}

		ApiKeyValidation result = await keys.ValidateAsync(header["Bearer ".Length..].Trim(), Context.RequestAborted);
		if (!result.Success)
		{
			Failures.AddOrUpdate(partition, (now, 1),
				(_, f) => now - f.Start < window.Ticks ? (f.Start, f.Count + 1) : (now, 1));
			// Addresses whose window has ended are dropped once the table grows, so it stays small.
			if (Failures.Count > 10_000)
			{
				foreach (var entry in Failures)
				{
					if (now - entry.Value.Start >= window.Ticks)
					{
						Failures.TryRemove(entry.Key, out _);
					}
				}
			}

			Logger.LogWarning("API key {KeyId} rejected ({Reason}) from {Address}",
				result.KeyId is null ? "(malformed)" : ApiKeyFormat.Display(result.KeyId), result.Failure, partition);
			return AuthenticateResult.Fail("Missing or invalid API key.");
		}

		var claims = new List<Claim>
		{
			new("tenant_id", result.TenantId.ToString(CultureInfo.InvariantCulture)),
			new("api_key_id", result.Id.ToString(CultureInfo.InvariantCulture)),
			new("api_key_kid", ApiKeyFormat.Display(result.KeyId)),
			new("api_key_name", result.Name),
		};
		claims.AddRange(result.Scopes.Select(s => new Claim(ApiPolicies.ScopeClaim, s)));

		await usage.TouchAsync(result.Id, IngestSource.IpOf(Context.Connection.RemoteIpAddress), Context.RequestAborted);

		var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
		return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
	}

	/// <inheritdoc />
	protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
	{
		if (Context.Items[LockedOutItem] is TimeSpan retry)
		{
			Response.StatusCode = StatusCodes.Status429TooManyRequests;
			// Rounded up so the client never retries early.
			Response.Headers.RetryAfter = ((int)Math.Ceiling(retry.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
			await Response.WriteAsJsonAsync(new { error = "Too many failed authentications. Retry later." });
			return;
		}

		Response.StatusCode = StatusCodes.Status401Unauthorized;
		Response.Headers.WWWAuthenticate = "Bearer";
		await Response.WriteAsJsonAsync(new { error = "Missing or invalid API key." });
	}

	/// <inheritdoc />
	protected override async Task HandleForbiddenAsync(AuthenticationProperties properties)
	{
		Response.StatusCode = StatusCodes.Status403Forbidden;
		await Response.WriteAsJsonAsync(new { error = "This API key lacks the required scope." });
	}
}
