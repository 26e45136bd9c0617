namespace Cyrerix.Services.Devices;

/// <summary>
/// Lets at most <c>maxPerWindow</c> actions per key through in any span of
/// <c>window</c>; the ones beyond are refused until the oldest falls out of it.
/// </summary>
public sealed class RateGate(int maxPerWindow, TimeSpan window)
{
    private readonly Dictionary<string, Queue<DateTime>> _hits = new();

    /// <summary>
    /// Counts one action for <paramref name="key"/> at <paramref name="now"/>, or
    /// returns false, counting nothing, when the key has used up its window.
    /// </summary>
    public bool TryAcquire(string key, DateTime now)
    {
        lock (_hits)
        {
            if (!_hits.TryGetValue(key, out var hits))
                _hits[key] = hits = new Queue<DateTime>();
            while (hits.Count > 0 && now - hits.Peek() >= window)
                hits.Dequeue();
            if (hits.Count >= maxPerWindow)
                return false;
            hits.Enqueue(now);
            return true;
        }
    }
}
