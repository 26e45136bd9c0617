using System.Collections.Concurrent;

namespace Cyrerix.Services;

/// <summary>
/// Idempotency keys don't outlive a buffer retry cycle — agent retries happen within ~60s while
/// the spool is draining. Drop entries after 60 seconds to keep memory bounded without losing
/// dedup accuracy.
///
/// Deduplicates per (token, idempotency-key): the keys are 128-bit GUIDs, but nothing stops a
/// client sending a short or constant string, and a constant string would otherwise dedup
/// across tenants.
///
/// The entry count is capped as well, because the TTL only sweeps every 30 s and the key is
/// caller-chosen: without the cap, an endpoint sending a fresh key per request could grow the
/// map faster than the sweep removes anything.
/// </summary>
public sealed class IdempotencyCache
{
	private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);

	private readonly int _maxEntries;

	public IdempotencyCache() : this(DefaultMaxEntries) { }

	/// <summary>
	/// Clamped to at least 1, so zero or a negative cap still leaves the newest key stored.
	/// </summary>
	internal IdempotencyCache(int maxEntries) => _maxEntries = Math.Max(1, maxEntries);

	/// <summary>
	/// Longer is a client bug, and a bug that would otherwise store an arbitrary string per
	/// ingested event.
	/// </summary>
	public const int MaxKeyLength = 128;

	/// <summary>
	/// Comfortably above what a fleet retries within the TTL, which is what the cap exists to
	/// protect — and small enough that the worst case is a megabyte or two, not a leak.
	/// </summary>
	public const int DefaultMaxEntries = 100_000;

	internal int Count => _seen.Count;

	private static bool Usable(string idempotencyKey)
		=> !string.IsNullOrWhiteSpace(idempotencyKey) && idempotencyKey.Length <= MaxKeyLength;

	/// <summary>
	/// Read-only dedup check — does NOT record. Used by ingest endpoints that need to
	/// peek at duplicate status before doing side effects (e.g., an incident trigger that must
	/// fire at most once per unique event). Records happen separately via
	/// <see cref="Record"/>, so legit retries that return 429 / 507 from the side-effect
	/// path don't poison the cache.
	/// </summary>
	public bool IsDuplicate(Guid token, string idempotencyKey)
	{
		// Blank or over-long keys are never stored, so they never report a duplicate and each such
		// submission is processed.
		if (!Usable(idempotencyKey)) return false;
		// An entry past the TTL but not yet swept counts as unseen.
		return _seen.TryGetValue(CacheKey(token, idempotencyKey), out var ts)
		       && DateTime.UtcNow - ts < Ttl;
	}

	/// <summary>
	/// Record an idempotency key for the given token. Call AFTER a successful ingest write
	/// so the cache reflects events that actually committed, not ones rejected by
	/// disk-guard / rate-limit / parse-error paths.
	/// </summary>
	public void Record(Guid token, string idempotencyKey)
	{
		if (!Usable(idempotencyKey)) return;
		var now = DateTime.UtcNow;
		var key = CacheKey(token, idempotencyKey);

		// A repeat Record refreshes the timestamp, extending the key's 60 s window from the latest
		// success.
		_seen[key] = now;
		MaybeEvict(now);

		if (_seen.Count > _maxEntries)
			Shrink(now, key);
	}

	/// <summary>
	/// Sweeps expired entries, at most once every 30 seconds.
	/// </summary>
	private DateTime _lastEviction = DateTime.UtcNow;

	private void MaybeEvict(DateTime now)
	{
		// Runs at most every 30 s, so an entry can linger up to about 90 s; IsDuplicate's own TTL
		// test covers that window.
		if ((now - _lastEviction).TotalSeconds < 30) return;
		_lastEviction = now;

		var cutoff = now - Ttl;
		foreach (var k in _seen.Keys)
			if (_seen.TryGetValue(k, out var t) && t < cutoff)
				_seen.TryRemove(k, out _);
	}

	/// <summary>
	/// Keeps concurrent shrinks from racing; a caller that finds it taken skips the shrink.
	/// </summary>
	private readonly Lock _evictLock = new();

	private void Shrink(DateTime now, string justRecorded)
	{
		if (!_evictLock.TryEnter()) return;
		try
		{
			_lastEviction = now;

			var cutoff = now - Ttl;
			foreach (var pair in _seen)
				if (pair.Value < cutoff) _seen.TryRemove(pair);

			// Below the cap, not at it, or every ingest pays for a sort.
			var target = _maxEntries - _maxEntries / 10;
			// With the default cap of 100,000 the target is 90,000, so one shrink frees about
			// 10,000 slots before the next sort.
			var excess = _seen.Count - target;
			if (_seen.Count <= _maxEntries || excess <= 0) return;

			// The key just recorded is excluded so the ingest that triggered the shrink keeps its
			// own dedup entry.
			foreach (var pair in _seen
				 .Where(p => p.Key != justRecorded)
				 .OrderBy(p => p.Value)
				 .Take(excess))
				_seen.TryRemove(pair);
		}
		finally { _evictLock.Exit(); }
	}

	/// <summary>
	/// The token goes first, so a constant client key from two tenants makes two different entries.
	/// </summary>
	private static string CacheKey(Guid token, string idempotencyKey) => $"{token:N}:{idempotencyKey}";
	private readonly ConcurrentDictionary<string, DateTime> _seen =
		new(StringComparer.Ordinal);
}
