using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Cyrerix.Services;

/// <summary>
/// Single-use, time-bounded store for WebAuthn challenges between the
/// <c>/options</c> and <c>/finish</c> legs of a ceremony, keyed by a random,
/// unguessable token (256 bits of CSPRNG output).
/// Consume removes the entry, so a token replays nowhere. A reserved
/// <c>UserId</c> binds the challenge to the authenticating account (so
/// a finish on Account A can no longer consume or replay a challenge
/// minted for Account B); registration and discoverable sign-in leave
/// it null. The store is soft-capped (see <see cref="MaxEntries"/>):
/// expired entries are swept and the oldest dropped so a flood of
/// <c>/options</c> calls cannot grow it without bound.
/// </summary>
public sealed class WebAuthnChallengeStore
{
    /// <summary>Cap on retained challenges.</summary>
    public const int MaxEntries = 10_000;

    /// <summary>Minimum spacing between expired-entry sweeps. Without it a
    /// flood of /options calls would sweep on every
    /// Store, turning the cap enforcement into O(n) per call.</summary>
    private static readonly TimeSpan EvictEvery = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, Entry> _store = new(StringComparer.Ordinal);
    private long _seq;
    /// <summary>
    /// Starting at construction time means the first time-based sweep runs no sooner than
    /// EvictEvery after startup.
    /// </summary>
    private DateTime _lastEviction = DateTime.UtcNow;

    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    private sealed record Entry(
        string OptionsJson, string? UserId, DateTime Expiry, long Seq);

    /// <summary>Retained challenge count (diagnostic / observable).</summary>
    public int Count => _store.Count;

    /// <summary>Stores a challenge's serialized options and returns its
    /// URL-safe token. <paramref name="userId"/> binds a reserved assertion
    /// ceremony to its authenticated account; registration (which always
    /// runs as the logged-in account) and discoverable sign-in (reserved
    /// ceremony without an account) leave it null.</summary>
    public string Store(string optionsJson, string? userId = null)
    {
        // 32 random bytes make 43 URL-safe Base64 characters once the padding is trimmed and '+'
        // and '/' are swapped.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _store[token] = new Entry(optionsJson, userId, DateTime.UtcNow.Add(Ttl),
            Interlocked.Increment(ref _seq));
        MaybeEvict();
        return token;
    }

    /// <summary>Returns and removes the options for a token, or null if
    /// unknown, expired, or bound to another account.</summary>
    public string? Consume(string token, string? userId = null)
    {
        // The entry is removed before it is checked, so an expired or mismatched attempt still
        // uses up the token.
        if (!_store.TryRemove(token, out var entry)) return null;
        if (entry.Expiry < DateTime.UtcNow) return null;
        // A challenge with no UserId matches any caller. A bound challenge needs an exact ordinal
        // match, and a null caller never matches it.
        if (entry.UserId is not null && !string.Equals(entry.UserId, userId, StringComparison.Ordinal))
            return null;
        return entry.OptionsJson;
    }

    private void MaybeEvict()
    {
        var now = DateTime.UtcNow;
        // A count past the cap is hard backpressure and always evicts. Otherwise
        // expiry sweeping is time-throttled: an unthrottled O(n) pass here would
        // run on every Store and let a request flood burn quadratic work.
        if (_store.Count <= MaxEntries && now - _lastEviction < EvictEvery) return;
        _lastEviction = now;

        foreach (var (k, v) in _store)
            if (v.Expiry < now) _store.TryRemove(k, out _);

        // Whatever is still over the cap after the expiry sweep is dropped oldest first by Seq,
        // which Interlocked keeps unique and increasing.
        var over = _store.Count - MaxEntries;
        if (over > 0)
            foreach (var (k, _) in _store.OrderBy(kv => kv.Value.Seq).Take(over))
                _store.TryRemove(k, out _);
    }
}
