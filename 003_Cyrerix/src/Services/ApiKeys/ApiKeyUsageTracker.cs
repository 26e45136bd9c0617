using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// Stamps <c>TenantApiKey.LastUsedAt</c> / <c>LastUsedIp</c> on proven API use, which is the only way an
/// operator can tell whether an integration is still alive before revoking it.
/// </summary>
/// <remarks>
/// A key used by a poller arrives at a steady cadence, and a tiny <c>UPDATE</c> per request is the pointless
/// part. One write per key per minute keeps "last used" accurate to within a minute at a fraction of the
/// volume. State is in-process: a restart merely resumes stamping at the next request, and an extra write or
/// two right after one is harmless.
/// </remarks>
public sealed class ApiKeyUsageTracker
{
	internal static readonly TimeSpan WriteInterval = TimeSpan.FromMinutes(1);

	private readonly IDbContextFactory<ApplicationDbContext> dbFactory;
	private readonly TimeProvider time;
	private readonly ILogger<ApiKeyUsageTracker> log;

	private readonly System.Collections.Concurrent.ConcurrentDictionary<int, long> _lastWriteTicks = new();

	/// <summary>Wires the database factory, the clock and the logger.</summary>
	public ApiKeyUsageTracker(
		IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time,
		ILogger<ApiKeyUsageTracker> log)
	{
		this.dbFactory = dbFactory;
		this.time = time;
		this.log = log;
	}

	/// <summary>
	/// Records that <paramref name="keyRowId"/> was just used from <paramref name="ip"/>, if a write is due.
	/// Best effort: a failed write must never fail the request that triggered it.
	/// </summary>
	public async Task TouchAsync(int keyRowId, string ip, CancellationToken ct = default)
	{
		DateTime now = time.GetUtcNow().UtcDateTime;
		// A key seen for the first time gets 0, so its first use is always more than an interval
		// past and is written.
		long last = _lastWriteTicks.GetOrAdd(keyRowId, 0);
		// Example: last write at 12:00:00 and a request at 12:00:40 gives a 40-second gap, under
		// the 60-second interval, so nothing is written.
		if (now.Ticks - last < WriteInterval.Ticks)
		{
			return;
		}

		// Compare-and-swap against the value just read: when concurrent requests for one key both
		// pass the check, only one claims the slot and writes.
		if (!_lastWriteTicks.TryUpdate(keyRowId, now.Ticks, last))
		{
			return;
		}

		try
		{
			await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync(ct);
			// A single UPDATE with no entity loaded. An unknown row id updates nothing and raises
			// no error.
			await db.TenantApiKeys
				.Where(k => k.Id == keyRowId)
				.ExecuteUpdateAsync(s => s
					.SetProperty(k => k.LastUsedAt, now)
					.SetProperty(k => k.LastUsedIp, ip), ct);
		}
		catch (DbException ex)
		{
			log.LogWarning(ex, "Could not record last use of API key row {KeyRowId}", keyRowId);
		}
	}
}
