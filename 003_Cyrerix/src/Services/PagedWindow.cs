namespace Cyrerix.Services;

/// <summary>
/// The piece of a grid's state that is ABOUT pagination — which pages are loaded
/// and which rows they hold — as opposed to the data itself.
/// </summary>
/// <typeparam name="T">The row type.</typeparam>
/// <remarks>
/// A window of bounded width: only [<see cref="PageSize"/> × <see cref="MaxPages"/>]
/// rows are ever in it, and the pages farthest from the one just added are dropped.
///
/// It is pure: no rendering, no I/O. The grid fetches the page it needs and reports
/// back through <see cref="Reset"/>, <see cref="Append"/>, <see cref="Prepend"/> and
/// <see cref="Replace"/>; the last three refuse an answer whose generation is no
/// longer current, because that page belongs to a list that has since been replaced.
/// </remarks>
public sealed class PagedWindow<T>
{
    /// <summary>How many pages are kept by default.</summary>
    public const int DefaultMaxPages = 5;

    /// <param name="pageSize">Rows to ask for at a time.</param>
    /// <param name="idOf">How to tell one row from another.</param>
    /// <param name="maxPages">How many pages are kept at once. Two at least.</param>
    public PagedWindow(int pageSize, Func<T, int> idOf, int maxPages = DefaultMaxPages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPages, 2);

        PageSize = pageSize;
        MaxPages = maxPages;
        _idOf = idOf;
    }

    /// <summary>How many rows a page asks for.</summary>
    public int PageSize { get; }

    /// <summary>How many pages are kept at once, at the most.</summary>
    public int MaxPages { get; }

    private readonly Func<T, int> _idOf;
    /// <summary>The pages in view, ascending, each a page and its rows.</summary>
    private readonly List<(int Page, List<T> Rows)> _pages = [];

    private readonly HashSet<int> _ids = [];
    private int _first = 1;

    /// <summary>
    /// Bumped by every <see cref="Reset"/>. Each request is asked with the number current
    /// when it was sent; a page from a list that has since been replaced brings an older
    /// number, and is refused.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>The first page in view.</summary>
    public int FirstPage => _first;

    /// <summary>The last page in view. Appending asks for <c>LastPage + 1</c>.</summary>
    public int LastPage => _pages.Count == 0 ? _first : _pages[^1].Page;

    /// <summary>How many pages are in view.</summary>
    public int PageCount => _pages.Count;

    /// <summary>Whether a page arrived with fewer rows than a full page: the end of the list.</summary>
    public bool EndReached { get; private set; }

    /// <summary>Whether the window can still move up: pages are in view and the first is not page one.</summary>
    public bool HasPrevious => _pages.Count > 0 && _first > 1;

    /// <summary>Whether the window can still move down: pages are in view, the end of the list
    /// has not been reached, and, where the total is known, rows lie past the last page.</summary>
    public bool HasNext(int? total) =>
        _pages.Count > 0 && !EndReached
        && (total is not { } n || LastPage * PageSize < n);

    /// <summary>Does the window hold this page.</summary>
    public bool Contains(int page) =>
        _pages.Count > 0 && page >= _first && page <= LastPage;

    /// <summary>How many rows a page in view holds; zero for one that is not in view.</summary>
    public int RowsOn(int page) => Contains(page) ? _pages[page - _first].Rows.Count : 0;

    /// <summary>Rows in view.</summary>
    public int Count => _ids.Count;

    private IReadOnlyList<WindowRow<T>>? _rows;

    /// <summary>
    /// The rows in view as the component renders them: every row with the page it is on and
    /// whether it opens its page. Built once and kept until the window changes.
    /// </summary>
    public IReadOnlyList<WindowRow<T>> Rows => _rows ??= BuildRows();

    private IReadOnlyList<T>? _items;

    /// <summary>The rows in view, bare. Kept until the window changes, like <see cref="Rows"/>.</summary>
    public IReadOnlyList<T> Items => _items ??= [.. _pages.SelectMany(p => p.Rows)];

    /// <summary>Whether a row with this id is in view.</summary>
    public bool ContainsId(int id) => _ids.Contains(id);

    /// <summary>
    /// Drops the window for a new page — a filter change, a sort, a node switch —
    /// and bumps <see cref="Generation"/>, so a request the old window sent cannot be
    /// welcomed by the new.
    /// </summary>
    public void Reset(int page, IReadOnlyList<T> rows)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 1);

        Generation++;
        _pages.Clear();
        _ids.Clear();
        _first = page;

        _pages.Add((page, Distinct(rows)));
        // The end is judged by the raw count, not the deduplicated one. A full page whose rows
        // were all duplicates still means more rows may follow.
        EndReached = rows.Count < PageSize;
        Changed();
    }

    /// <summary>
    /// Welcomes the page under the bottom edge, at <c>LastPage + 1</c>. Returns the rows
    /// NOT already held, or <see langword="null"/> when the page is refused.
    /// </summary>
    public IReadOnlyList<T>? Append(int generation, int page, IReadOnlyList<T> rows)
    {
        // A different generation means the list this page belongs to has been replaced.
        // So does anything but the page the window is waiting for: a page that arrives
        // twice, or one that is not contiguous, means a request crossed a move.
        if (generation != Generation || _pages.Count == 0 || page != LastPage + 1)
            return null;

        var added = Distinct(rows);
        _pages.Add((page, added));
        // Only an append can reach the end. A prepend can only move away from it.
        EndReached = rows.Count < PageSize;

        // Trimming always removes from the top, the edge farthest from the page just added.
        // MaxPages is at least two, so the new page and its neighbour both survive.
        while (_pages.Count > MaxPages)
            RemovePage(0);

        // The first page is recomputed after trimming. For example, with MaxPages 5 and pages 1 to
        // 5 held, appending page 6 drops page 1 and makes 2 the first.
        _first = _pages[0].Page;
        Changed();
        return added;
    }

    /// <summary>
    /// Welcomes the page above the top edge, for the same reason and under the same
    /// conditions as <see cref="Append"/>.
    /// </summary>
    public IReadOnlyList<T>? Prepend(int generation, int page, IReadOnlyList<T> rows)
    {
        // page < 1 stops the window from going above page one when _first is already 1.
        if (generation != Generation || _pages.Count == 0 || page != _first - 1 || page < 1)
            return null;

        var added = Distinct(rows);
        _pages.Insert(0, (page, added));
        // _first moves before trimming, because trimming only ever removes from the bottom.
        _first = page;

        // A page trimmed from the bottom means the end of the list is no longer in view.
        if (_pages.Count > MaxPages)
        {
            while (_pages.Count > MaxPages) RemovePage(_pages.Count - 1);
            EndReached = false;
        }

        Changed();
        return added;
    }

    /// <summary>
    /// A refresh of the first <paramref name="pageCount"/> pages in view, for when a write has
    /// changed rows rather than for navigating. The pages after them are kept, minus any row the
    /// refresh brought in, as long as the refreshed pages came back full; otherwise the end of the
    /// list has been reached and they are dropped.
    /// </summary>
    /// <returns>The rows that were not in view before and how many new rows arrived on page one,
    /// or <see langword="null"/> when the refresh does not match the window.</returns>
    public WindowRefresh<T>? Replace(int generation, int firstPage, int pageCount, IReadOnlyList<T> rows)
    {
        // A refresh has to start exactly at the first page in view and cannot cover more pages
        // than are held.
        if (generation != Generation || firstPage != _first || pageCount < 1 || pageCount > _pages.Count)
            return null;

        HashSet<int> beforeIds = [.. _ids];
        // The old order is kept only while page one is in view, because only then can rows be
        // counted as arriving on top. Otherwise AddedOnTop stays zero.
        List<int>? oldOrder = _first == 1
            ? _pages.SelectMany(p => p.Rows).Select(_idOf).ToList()
            : null;
        // Pages past the refreshed span are set aside before the ids are cleared, so that they can
        // be filtered against the fresh rows afterwards.
        var kept = _pages.Skip(pageCount).ToList();

        _pages.Clear();
        _ids.Clear();

        var fresh = Distinct(rows);
        for (int i = 0; i < pageCount; i++)
        {
            var slice = fresh.Skip(i * PageSize).Take(PageSize).ToList();
            // An empty slice after the first one means the refresh ran out of rows. Page firstPage
            // is always kept, even when it is empty, so the window still has a page to anchor on.
            if (slice.Count == 0 && i > 0)
                break;
            _pages.Add((firstPage + i, slice));
        }

        // The unfiltered count is compared, not the deduplicated one. Three pages of 20 need at
        // least 60 rows back before the pages after them can still follow on.
        bool full = rows.Count >= pageCount * PageSize;
        if (full)
        {
            foreach (var (page, pageRows) in kept)
                _pages.Add((page, pageRows.Where(r => _ids.Add(_idOf(r))).ToList()));
            // With nothing kept, a full refresh leaves the next page unknown, so the window is not
            // yet at the end.
            if (kept.Count == 0)
                EndReached = false;
        }
        else
        {
            // A short refresh means the list ends within the refreshed span, and any kept pages
            // have already been discarded.
            EndReached = true;
        }

        Changed();

        // The comparison uses the deduplicated rows, checked against the ids held before the
        // refresh, so rows that reappeared do not count as new.
        var newRows = fresh.Where(r => !beforeIds.Contains(_idOf(r))).ToList();
        int? addedOnTop = oldOrder is null
            ? 0
            : ListTotalMemo.NewRowsOnFirstPage(oldOrder, fresh.Select(_idOf).ToList(), pageCount * PageSize);
        return new WindowRefresh<T>(newRows, addedOnTop);
    }

    /// <summary>The rows whose ids are not yet in view, registering each.</summary>
    private List<T> Distinct(IReadOnlyList<T> rows)
    {
        var result = new List<T>(rows.Count);
        foreach (var row in rows)
        {
            // HashSet.Add returns false for an id that is already held. Later copies of a row are
            // dropped, whether they are inside this batch or already in view.
            if (_ids.Add(_idOf(row)))
                result.Add(row);
        }
        return result;
    }

    private void RemovePage(int index)
    {
        foreach (var row in _pages[index].Rows)
            _ids.Remove(_idOf(row));
        _pages.RemoveAt(index);
    }

    /// <summary>Clears what was built from the pages, so it is built again on the next read.</summary>
    private void Changed()
    {
        // The cached views are cleared after every change so that Rows and Items never show a
        // stale window.
        _rows = null;
        _items = null;
    }

    private List<WindowRow<T>> BuildRows()
    {
        // The capacity is _ids.Count because every held row has exactly one registered id.
        var result = new List<WindowRow<T>>(_ids.Count);
        foreach (var (page, pageRows) in _pages)
        {
            for (int i = 0; i < pageRows.Count; i++)
                result.Add(new WindowRow<T>(pageRows[i], page, i == 0));
        }
        return result;
    }
}
