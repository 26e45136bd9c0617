/*
 * Keeps each user's recovery codes for five minutes for a single read: Store overwrites any
 * earlier entry and sweeps out expired ones, while Consume removes the entry on its first call.
 */
using System.Collections.Concurrent;

namespace Cyrerix.Services;

public sealed class RecoveryCodeTempStore
{
    private readonly ConcurrentDictionary<string, (List<string> Codes, DateTime Expires)> _store = new();

    public void Store(string userId, IEnumerable<string> codes)
    {
        _store[userId] = (codes.ToList(), DateTime.UtcNow.AddMinutes(5));
        Evict();
    }

    public List<string>? Consume(string userId)
    {
        if (!_store.TryRemove(userId, out var entry)) return null;
        // The entry is already removed by this point, so an expired one is discarded as well as
        // refused.
        if (entry.Expires < DateTime.UtcNow) return null;
        return entry.Codes;
    }

    private void Evict()
    {
        var now = DateTime.UtcNow;
        foreach (var key in _store.Keys)
        {
            if (_store.TryGetValue(key, out var v) && v.Expires < now)
                _store.TryRemove(key, out _);
        }
    }
}
