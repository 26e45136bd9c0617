using System.Globalization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// Per-key sliding-window throttle for <c>/api/v1</c>.
/// </summary>
/// <remarks>
/// Partitioned by the key's database row id: the key is the thing being abused, and an operator throttles it
/// by revoking it. An IP partition would let a tenant's NAT or proxy cut their own. The bucket <em>is</em>
/// the key's status, so a throttled tenant blames their key rather than the platform.
/// </remarks>
public sealed class ApiRateLimiterPolicy : IRateLimiterPolicy<string>
{
	private readonly IOptions<ApiKeyOptions> options;

	/// <summary>Binds the throttle ceiling.</summary>
	public ApiRateLimiterPolicy(IOptions<ApiKeyOptions> options) => this.options = options;

	/// <inheritdoc />
	public Func<OnRejectedContext, CancellationToken, ValueTask> OnRejected => async (ctx, ct) =>
	{
		HttpResponse response = ctx.HttpContext.Response;
		response.StatusCode = StatusCodes.Status429TooManyRequests;

		if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out TimeSpan retry))
		{
			// Rounded up so the client never retries early. For example, 2.1 seconds becomes "3".
			response.Headers.RetryAfter = ((int)Math.Ceiling(retry.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
		}

		await response.WriteAsJsonAsync(
			new { message = "Rate limit exceeded. Slow down and retry later." }, ct);
	};

	/// <inheritdoc />
	public RateLimitPartition<string> GetPartition(HttpContext httpContext)
	{
		// Requests without a key claim fall back to an IP partition, so unauthenticated traffic is
		// throttled as well.
		string? keyId = httpContext.User.FindFirst("api_key_id")?.Value;

		string partitionKey = keyId is not null
			? "key:" + keyId
			: "ip:" + ProxyConfiguration.ClientPartitionKey(httpContext.Connection.RemoteIpAddress);

		// The floor of 1 keeps a zero or negative setting from producing a limiter that rejects
		// everything.
		int perMinute = Math.Max(1, options.Value.RequestsPerMinute);
		// Six 10-second segments, so permits free up gradually. A queue limit of 0 rejects excess
		// requests at once rather than holding them.
		return RateLimitPartition.GetSlidingWindowLimiter(partitionKey, _ => new SlidingWindowRateLimiterOptions
		{
			PermitLimit = perMinute,
			Window = TimeSpan.FromMinutes(1),
			SegmentsPerWindow = 6,
			QueueLimit = 0
		});
	}
}
