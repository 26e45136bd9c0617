using System.Collections.Concurrent;

namespace Cyrerix.Services;

/// <summary>
/// One virtualized, paged list on a page: its <c>PagedWindow</c> window and the
/// load/refresh lifecycle around it. A page holds one per list (playlist tracks,
/// artist tracks and albums, label tracks and releases) and shares the unit that
/// scopes them, <see cref="SectionLoader"/>.
///
/// Reset opens a fresh window: a new playlist, artist or label, a filter, the first
/// render. Prepend and Append fill the window around it page by page with no skeleton,
/// each dropped when the window has moved on. Refresh redoes the loaded window in place,
/// keeping it on screen until the new rows are ready, and is dropped when a Reset moved
/// the window on in the meantime.
/// </summary>
public sealed class ScrollingList<T> : IScrollingList
{
    /// <summary>One slice of rows: `skip` and `take` in display order.</summary>
    public delegate Task<List<T>> SliceReader(int skip, int take);

    private readonly SectionLoader _sections;
    private readonly string _name;
    private readonly Func<T, int> _idOf;
    private readonly Func<Action, Task> _update;
    private SliceReader? _read;
    private int _resetVersion;
    private bool _resetting;

    /// <summary>
    /// Ids freshly fetched since the last Reset, announced with the pulse. Background
    /// loads never mark among them.
    /// </summary>
    public HashSet<int> FreshIds { get; } = new();

    public ScrollingList(SectionLoader sections, string name, int pageSize, Func<T, int> idOf,
        Func<Action, Task> update, int maxPages = 5)
    {
        _sections = sections;
        _name = name;
        _idOf = idOf;
        _update = update;
        Window = new PagedWindow<T>(pageSize, idOf, maxPages);
    }

    /// <summary>The window of pages under display.</summary>
    public PagedWindow<T> Window { get; }

    /// <summary>
    /// Whether the first window load finished: the page can tell an empty library from
    /// one still loading. Set when a Reset lands in ResetAsync.
    /// </summary>
    public bool Loaded { get; private set; }

    /// <summary>True while a Prepend fetch is running (off in LoadAdjacentAsync).</summary>
    public bool LoadingPrevious { get; private set; }

    /// <summary>True while an Append fetch is running (off in LoadAdjacentAsync).</summary>
    public bool LoadingNext { get; private set; }

    /// <summary>True while a Reset or Jump fetch is running.</summary>
    public bool IsLoading { get; private set; } = true;

    /// <summary>The list length, when the page asked for it.</summary>
    public int? TotalCount { get; set; }

    public int PageSize => Window.PageSize;
    public int FirstPage => Window.FirstPage;

    /// <summary>Last loaded page.</summary>
    public int LastPage => Window.LastPage;

    /// <summary>
    /// Bumped by everything that resets the window: a background load captures it and
    /// drops its result when it has moved on, so a scroll still fetching is dropped once
    /// a filter reloads the list.
    /// </summary>
    public int Generation => Window.Generation;

    /// <summary>
    /// Whether the window has a page above it to prepend (true short of page 1). Judged
    /// by the loaded window only.
    /// </summary>
    public bool HasPrevious => Window.HasPrevious;

    /// <summary>Whether, at <c>TotalCount</c>, the window has a page below it to append.</summary>
    public bool HasNext => Window.HasNext(TotalCount);

    /// <summary>True while the user is at the top of the list, for pulse-refreshing a Reset list in place.</summary>
    public bool AtTop => Window.FirstPage == 1;

    public bool Contains(int page) => Window.Contains(page);
    public int RowsOn(int page) => Window.RowsOn(page);

    /// <summary>
    /// Loads a fresh window at <c>page</c> and is the only load that shows the skeleton
    /// (false on a save-driven reload: the grid just goes stale until the fresh load
    /// replaces it). Owns the reset lifecycle, the fresh-id set, and the first-load
    /// flags, so pages keep only their own post-load work in <c>apply</c>.
    /// </summary>
    public async Task ResetAsync(int page, SliceReader read, bool showSkeleton = true)
    {
        // Each Reset takes a new version; the apply and onDone of an older Reset see a mismatch
        // and do nothing, so only the latest Reset's rows land and only it ends the loading state.
        var version = ++_resetVersion;
        _read = read;
        // Set before the first await so a LoadNext, LoadPrevious or Refresh arriving during the
        // Reset sees it and backs off.
        Volatile.Write(ref _resetting, true);
        await _update(() =>
        {
            // A reload without the skeleton keeps the old grid visible, but before the first load
            // there is nothing to keep, so the skeleton shows anyway.
            if (showSkeleton || !Loaded) IsLoading = true;
        });
        await _sections.Section(_name,
            () => read((page - 1) * PageSize, PageSize),
            rows =>
            {
                // A newer Reset started while this fetch ran; dropping here keeps its page and
                // rows from being overwritten by stale ones.
                if (version != _resetVersion) return;
                Window.Reset(page, rows);
                FreshIds.Clear();
            },
            onDone: () =>
            {
                if (version != _resetVersion) return;
                // Cleared only in onDone, which runs after an error too, so a failed fetch still
                // lets adjacent loads and refreshes through again.
                System.Threading.Volatile.Write(ref _resetting, false);
                IsLoading = false;
                Loaded = true;
            });
    }

    /// <summary>
    /// Resets to <c>page</c> through the reader the last Reset registered, showing the
    /// skeleton, for a jump to a page the window hasn't loaded.
    /// </summary>
    public async Task JumpAsync(int page)
    {
        // Pages are 1-based; with no reader registered yet there is nothing to jump through.
        if (_read is not { } read || page < 1) return;
        await ResetAsync(page, read, showSkeleton: true);
    }

    /// <summary>
    /// Loads the page after the window when there is one at <c>TotalCount</c>, through
    /// the reader the last Reset registered. True when a page was added. False with no
    /// reader yet, mid-reset, a load already in flight, or nothing below the window, so
    /// the caller's change event can fall through and rerender.
    /// </summary>
    public Task<bool> LoadNextAsync()
        => _read is { } read && !_resetting && !LoadingNext && HasNext
            ? LoadAdjacentAsync(read, next: true)
            : Task.FromResult(false);

    /// <summary>
    /// Loads the page before the window when there is one, through the reader the last
    /// Reset registered. True when a page was added. False with no reader yet,
    /// mid-reset, a load already in flight, or nothing above the window, so the caller's
    /// change event can fall through and rerender.
    /// </summary>
    public Task<bool> LoadPreviousAsync()
        => _read is { } read && !_resetting && !LoadingPrevious && HasPrevious
            ? LoadAdjacentAsync(read, next: false)
            : Task.FromResult(false);

    /// <summary>
    /// Fetches one page above or below the window and splices it in, unless a Reset
    /// moved the window on in the meantime.
    /// </summary>
    /// <param name="read">The reader the last Reset registered.</param>
    /// <param name="next">True to fetch the page after, false the page before.</param>
    private async Task<bool> LoadAdjacentAsync(SliceReader read, bool next)
    {
        // Captured before the fetch so Append or Prepend can compare it and return null when a
        // Reset bumped the generation meanwhile.
        var generation = Window.Generation;
        // With a page size of 50 and pages 3 to 5 loaded, the next fetch reads page 6 at skip 250
        // and the previous one page 2 at skip 50.
        var page = next ? Window.LastPage + 1 : Window.FirstPage - 1;
        await _update(() =>
        {
            if (next) LoadingNext = true;
            else LoadingPrevious = true;
        });
        IReadOnlyList<T>? added = null;
        await _sections.Section(next ? $"{_name}.next" : $"{_name}.previous",
            () => read((page - 1) * PageSize, PageSize),
            rows =>
            {
                // Null means the window moved on, so nothing was spliced and the fresh-id set
                // stays as it is.
                added = next ? Window.Append(generation, page, rows) : Window.Prepend(generation, page, rows);
                // Keep only the fresh ids of rows still in the window.
                if (added != null)
                    FreshIds.IntersectWith(Window.Items.Select(_idOf));
            },
            onDone: () =>
            {
                // In onDone so the flag clears on a failed fetch too; otherwise that direction
                // would stay blocked for good.
                if (next) LoadingNext = false;
                else LoadingPrevious = false;
            });
        // False both when the window moved on and when the fetch failed, since neither ran the
        // apply with a non-null result.
        return added != null;
    }

    /// <summary>
    /// Reloads the loaded window in place and replaces the rows atomically, once the
    /// fetch lands, so the list never blanks between the old page and the new one. Null
    /// when skipped or when the load didn't complete (superseded by a Reset, or the
    /// fetch failed), so a pulse can act only on a window it reloaded.
    /// </summary>
    /// <returns>
    /// Null when the refresh is skipped (no reader, mid-reset, not loaded, nothing
    /// loaded, not at top, or superseded), otherwise what came back.
    /// </returns>
    public async Task<WindowRefresh<T>?> RefreshAsync(bool onlyAtTop = false)
    {
        // Read through Volatile since the flag is written from both the circuit and the section
        // continuations.
        if (_read is not { } read || Volatile.Read(ref _resetting) || !Loaded) return null;
        // The window's shape is captured before the fetch; Replace compares the generation so a
        // Reset in the meantime turns the result to null.
        var generation = Window.Generation;
        var firstPage = Window.FirstPage;
        var pages = Window.PageCount;
        var hadRows = Window.Count > 0;
        // An empty window has nothing to redo; onlyAtTop skips a pulse when the user has scrolled
        // off page 1.
        if (pages == 0 || onlyAtTop && firstPage != 1) return null;
        WindowRefresh<T>? result = null;
        // One read covers the whole window: pages 2 to 4 of 50 reads skip 50, take 150.
        await _sections.Section($"{_name}.refresh",
            () => read((firstPage - 1) * PageSize, pages * PageSize),
            rows =>
            {
                result = Window.Replace(generation, firstPage, pages, rows);
                if (result == null) return;
                // Drops fresh ids for rows the replace removed before adding the new ones.
                FreshIds.IntersectWith(Window.Items.Select(_idOf));
                // Nothing to announce the first time the window fills in.
                if (hadRows) FreshIds.UnionWith(result.NewRows.Select(_idOf));
            });
        return result;
    }
}
