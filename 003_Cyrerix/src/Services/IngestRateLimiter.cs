using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.RateLimiting;
using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services;

/// <summary>
/// Per-tenant rate limit on the ingest path.
///
/// The limiter is shared between the ASP.NET rate-limiter policy and the syslog reader, so a
/// flooding syslog device and a shipper pushing over HTTP draw from the same bucket. Giving the
/// syslog reader its own limiter would have left it unlimited and made "limit ingest" mean
/// "limit half of ingest".
///
/// One instance per tenant rather than <see cref="PartitionedRateLimiter"/>'s eviction: a
/// long-lived limiter is what lets the window slide, and a handful of tenants is not a
/// cardinality problem to partition away.
/// </summary>
public sealed class IngestRateLimiter : IDisposable
{
	/// <summary>
	/// 300/s carries a small fleet and is trivially exceeded by a misbehaving one,
	/// which is the point: it exists so that one chatty tenant is throttled and attributed
	/// before it decides what everyone else sees.
	/// </summary>
	public const int DefaultPerSecond = 300;

	private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);

	private readonly TenantTokenCache _tokens;
	private readonly ConcurrentDictionary<int, Lazy<RateLimiter>> _limiters = new();
	private readonly ConcurrentDictionary<int, long> _lastLogged = new();

	public IngestRateLimiter(TenantTokenCache tokens, IConfiguration? config = null)
	{
		_tokens = tokens;
		// Clamped to 1, since a zero or negative permit limit would reject every request or fail
		// limiter construction.
		PerSecond = Math.Max(1, config?.GetValue("Ingest:TenantRequestsPerSecond", DefaultPerSecond) ?? DefaultPerSecond);
	}

	public int PerSecond { get; }

	/// <summary>
	/// The tenant behind a token, or <c>null</c> when the token's partition key does not name a
	/// tenant.
	/// </summary>
	public int? TenantOf(Guid token)
	{
		var key = _tokens.GetPartitionKey(token);
		// NumberStyles.None rejects signs, spaces and separators, so only plain digits after
		// "tenant:" name a tenant.
		return key.StartsWith("tenant:", StringComparison.Ordinal)
		       && int.TryParse(key.AsSpan("tenant:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
			? id : null;
	}

	/// <summary>One event. False is a limit to act on.</summary>
	public bool TryAcquire(int tenantId)
	{
		using var lease = For(tenantId).AttemptAcquire();
		return lease.IsAcquired;
	}

	/// <summary>
	/// Token entry point for the syslog path, which holds a token rather than a tenant.
	/// A token that maps to no tenant is not limited.
	/// </summary>
	public bool TryAcquire(Guid token, out int? tenantId)
	{
		tenantId = TenantOf(token);
		// A token mapping to no tenant always passes; otherwise one permit is taken from that
		// tenant's bucket.
		return tenantId is not { } id || TryAcquire(id);
	}

	/// <summary>
	/// Whether the tenant behind a token has no permit left right now. Takes no permit; a token
	/// that maps to no tenant is never throttled.
	/// </summary>
	public bool IsThrottled(Guid token)
		=> TenantOf(token) is { } id && For(id).GetStatistics()?.CurrentAvailablePermits <= 0;

	/// <summary>
	/// True at most once per interval per tenant. A flood is exactly when every 429 would
	/// otherwise be logged.
	/// </summary>
	public bool ShouldLog(int tenantId)
	{
		var now = Environment.TickCount64;
		// The first call seeds the value one interval and a millisecond in the past, so a tenant's
		// first 429 is logged.
		var seen = _lastLogged.GetOrAdd(tenantId, now - (long)LogInterval.TotalMilliseconds - 1);
		// TryUpdate against the value read means only one of several concurrent callers wins the
		// slot and logs.
		return now - seen >= LogInterval.TotalMilliseconds && _lastLogged.TryUpdate(tenantId, now, seen);
	}

	/// <summary>The limiter as a <see cref="PartitionedRateLimiter"/> partition body.</summary>
	public RateLimiter ForHttp(int tenantId) => new Shared(For(tenantId));

	/// <summary>
	/// Lazy makes sure that, if GetOrAdd runs its factory twice in a race, only one limiter is ever
	/// built and later disposed.
	/// </summary>
	private RateLimiter For(int tenantId) => _limiters.GetOrAdd(tenantId,
		_ => new Lazy<RateLimiter>(() => new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
		{
			PermitLimit = PerSecond,
			Window = TimeSpan.FromSeconds(1),
			SegmentsPerWindow = 5,
			QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
			QueueLimit = 0,
			AutoReplenishment = true,
		}))).Value;

	private int _disposed;

	public void Dispose()
	{
		// The exchange makes a second Dispose a no-op; limiters never built are skipped rather
		// than built just to be disposed.
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		foreach (var limiter in _limiters.Values)
			if (limiter.IsValueCreated) limiter.Value.Dispose();
	}

	/// <summary>
	/// A per-call wrapper over a shared inner limiter.
	///
	/// Disposing the wrapper leaves the inner limiter alone; the inner one is disposed centrally
	/// from <see cref="Dispose"/>, so a caller disposing what <see cref="ForHttp"/> returned cannot
	/// poison the tenant's limiter.
	/// </summary>
	private sealed class Shared(RateLimiter inner) : RateLimiter
	{
		public override TimeSpan? IdleDuration => inner.IdleDuration;

		public override RateLimiterStatistics? GetStatistics() => inner.GetStatistics();

		protected override RateLimitLease AttemptAcquireCore(int permitCount)
			=> inner.AttemptAcquire(permitCount);

		protected override ValueTask<RateLimitLease> AcquireAsyncCore(int permitCount, CancellationToken cancellationToken)
			=> inner.AcquireAsync(permitCount, cancellationToken);
	}
}
