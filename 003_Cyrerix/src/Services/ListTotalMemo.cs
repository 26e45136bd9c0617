namespace Cyrerix.Services;

/// <summary>
/// Remembers the last listing's <c>COUNT(*)</c> so the next one can add the rows that appeared on
/// page one instead of counting again.
/// </summary>
/// <remarks>
/// The stored total expires after the given age, so changes the first page cannot show are picked
/// up by the next count.
/// </remarks>
public sealed class ListTotalMemo
{
    private readonly TimeSpan _maxAge;
    private readonly TimeProvider _clock;
    private readonly Lock _lock = new();
    private string? _key;
    private int _total;
    private DateTimeOffset _countedAt;

    public ListTotalMemo(TimeSpan maxAge, TimeProvider? clock = null)
    {
        _maxAge = maxAge;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The basis the stored total belongs to.</summary>
    public string? Key { get { lock (_lock) return _key; } }

    /// <summary>Stores a freshly counted total. <paramref name="key"/> is whatever pins the result set down.</summary>
    public void Record(string key, int total)
    {
        lock (_lock)
        {
            _key = key;
            // Negative totals are stored as zero.
            _total = Math.Max(0, total);
            _countedAt = _clock.GetUtcNow();
        }
    }

    /// <summary>
    /// The total for <paramref name="key"/> plus the rows added since the last count, or <c>false</c>
    /// when this cannot be worked out and the caller has to count.
    /// </summary>
    public bool TryGet(string key, int? addedRows, out int total)
    {
        lock (_lock)
        {
            // A null addedRows means the first page could not tell how many rows are new.
            if (addedRows is not { } added
                || _key != key
                || _clock.GetUtcNow() - _countedAt >= _maxAge)
            {
                total = 0;
                return false;
            }

            // Adds to the stored total, so each page's new rows are counted once; the expiry time
            // is not moved, so a fresh count still happens after the maximum age.
            _total += Math.Max(0, added);
            total = _total;
            return true;
        }
    }

    public void Invalidate() { lock (_lock) _key = null; }

    /// <summary>
    /// How many rows a first page gained, or <c>null</c> when the ids cannot say: when a whole
    /// page's worth of ids is new, or when every id on the page is new although there was a
    /// previous page to compare with.
    /// </summary>
    public static int? NewRowsOnFirstPage(
        IReadOnlyCollection<int> previousIds, IReadOnlyCollection<int> currentIds, int pageSize)
    {
        var known = previousIds.ToHashSet();
        var added = currentIds.Count(id => !known.Contains(id));
        // With page size 20: 5 new ids of 20 gives 5; 20 new ids gives null; all 3 ids new after a
        // non-empty previous page gives null, because the page may have moved entirely.
        return added is 0
            ? 0
            : added < pageSize && (known.Count == 0 || added != currentIds.Count)
                ? added
                : null;
    }
}
