using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;

namespace Cyrerix.Services;

/// <summary>
/// ASP.NET rate-limit policy for the ingest endpoints; partitions the limit per
/// tenant via <see cref="TenantTokenCache"/>. Limits are shared with the native
/// pipeline through <see cref="IngestRateLimiter"/>.
/// NOTE: counters are process-local — a multi-instance deployment would need a
/// distributed store.
/// </summary>
public sealed class TenantRateLimiterPolicy : IRateLimiterPolicy<string>
{
    private const int UnknownTokenLimit = 10;
    private readonly TenantTokenCache _tokenCache;
    private readonly IngestRateLimiter _shared;

    public TenantRateLimiterPolicy(TenantTokenCache tokenCache,
        ILogger<TenantRateLimiterPolicy> logger, IngestRateLimiter? shared = null)
    {
        _tokenCache = tokenCache;
        // Standalone construction (tests) gets an internal IngestRateLimiter.
        _shared = shared ?? new IngestRateLimiter(tokenCache, null);
        OnRejected = (ctx, _) =>
        {
            ctx.HttpContext.Response.StatusCode = 429;
            // The token comes from the route value named "token"; absent or non-GUID values fall
            // into the "unknown" partition for logging.
            var raw = ctx.HttpContext.GetRouteValue("token")?.ToString() ?? "none";
            var partition = Guid.TryParse(raw, out var g) ? tokenCache.GetPartitionKey(g) : "unknown";
            // Never log the raw token
            logger.LogWarning("Ingest API rate limit exceeded — partition={Partition} token={Token} ip={Ip}",
                partition, LogRedaction.Redact(raw), ctx.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "-");
            return ValueTask.CompletedTask;
        };
    }

    public RateLimitPartition<string> GetPartition(HttpContext ctx)
    {
        var raw = ctx.GetRouteValue("token")?.ToString();
        // For a non-GUID value g stays Guid.Empty, which the check below relies on to skip the
        // tenant limiter.
        var p = Guid.TryParse(raw, out var g) ? _tokenCache.GetPartitionKey(g) : "unknown";
        // Unknown/invalid token: protect against brute force regardless of who hits it
        if (!p.StartsWith("tenant:"))
            p = "ip:" + ProxyConfiguration.ClientPartitionKey(ctx.Connection.RemoteIpAddress);
        // A known token uses the tenant's shared limiter factory; the factory runs only when the
        // partition is first created.
        if (g != Guid.Empty && _shared.TenantOf(g) is { } tid)
            return RateLimitPartition.Get(p, _ => _shared.ForHttp(tid));
        // Unknown token: 10 req/sec is plenty for any real device
        return RateLimitPartition.GetSlidingWindowLimiter(p,
            _ => new SlidingWindowRateLimiterOptions
            {
                PermitLimit = UnknownTokenLimit,
                Window = TimeSpan.FromSeconds(1),
                SegmentsPerWindow = 5,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 0
            });
    }

    public Func<OnRejectedContext, CancellationToken, ValueTask> OnRejected { get; }
}
