using Microsoft.AspNetCore.Components;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A floating pagination pill for scrolling lists: first / previous / numbered / next / last
/// controls, "page X of Y", and the rows-on-page range.
/// </summary>
public partial class FloatingPager : ComponentBase
{
    [Parameter, EditorRequired] public IScrollingList List { get; set; } = default!;
    [Parameter] public string Label { get; set; } = "Pages";

    /// <summary>Raised with the requested (1-based) page — the caller reloads it.</summary>
    [Parameter] public EventCallback<int> OnGoTo { get; set; }

    /// <summary>The page the pager is looking at right now — not necessarily the list's anchor
    /// (<see cref="IScrollingList.FirstPage"/>). Everything below reads this, not the anchor.</summary>
    private int _visible = 1;

    private int _generation = -1;

    protected override void OnParametersSet()
    {
        // A changed Generation means the list was reset or re-anchored, so the visible page snaps
        // back to its first page; otherwise a page the grid reported is kept across re-renders.
        if (List.Generation == _generation)
            return;
        _generation = List.Generation;
        _visible = List.FirstPage;
    }

    /// <summary>Called by the parent as the grid reports which page is on screen.</summary>
    public void SetVisible(int page)
    {
        // Pages are 1-based, so zero or negative reports are ignored; an unchanged page skips the
        // re-render.
        if (page == _visible || page < 1)
            return;
        _visible = page;
        StateHasChanged();
    }

    /// <summary>
    /// Max keeps the upper bound from falling below FirstPage when LastPage lags behind it, which
    /// would make Math.Clamp throw.
    /// </summary>
    private int Current => Math.Clamp(_visible, List.FirstPage, Math.Max(List.FirstPage, List.LastPage));
    /// <summary>
    /// Always at least one page, even with zero rows: 45 rows at 20 per page gives ceil(2.25) = 3,
    /// and 0 rows gives 1.
    /// </summary>
    private int? TotalPages => List.TotalCount is { } t ? Math.Max(1, (int)Math.Ceiling((double)t / List.PageSize)) : null;

    /// <summary>Hide while loading, while there's nothing to page, and on single-page lists.</summary>
    private bool Shown => !List.IsLoading
        && (TotalPages is { } t ? t > 1 : List.HasPrevious || List.HasNext || List.LastPage > List.FirstPage);

    /// <summary>
    /// Without a known total, Next is enabled when the following page is already loaded or the list
    /// reports more to fetch.
    /// </summary>
    private bool CanGoNext(int current, int? total) => total is { } t
        ? current < t
        : List.Contains(current + 1) || List.HasNext;

    private string RangeText(int page)
    {
        // For page 3 at 20 per page, start is 41; with 7 rows loaded the end is 47, and with none
        // loaded it is assumed full at 60.
        var start = (page - 1) * List.PageSize + 1;
        var rows = List.RowsOn(page);
        var end = rows > 0 ? start + rows - 1 : page * List.PageSize;
        if (List.TotalCount is { } total)
            end = Math.Min(end, Math.Max(total, start));
        return List.TotalCount is { } all ? $"{start:N0}–{end:N0} of {all:N0}" : $"{start:N0}–{end:N0}";
    }

    /// <summary>
    /// The window of 1-based page numbers explorer-pager style: the first and last page always,
    /// a ±1 window around the current one, ellipsis gaps between — null entries render as “…”.
    /// Totals of seven pages or fewer get every number.
    /// </summary>
    internal static IReadOnlyList<int?> PageNumbers(int current, int total)
    {
        // Seven or fewer pages fit without gaps, so every number is listed.
        if (total <= 7)
            return Enumerable.Range(1, total).Select(p => (int?)p).ToList();

        var window = new List<int?> { 1 };
        // A gap is added only when pages are hidden between 1 and the window: current 4 with total
        // 10 gives 1 … 3 4 5 … 10.
        if (current > 3)
            window.Add(null);
        // The window is clipped to 2..total-1 so it never repeats the first or last page.
        for (var p = Math.Max(2, current - 1); p <= Math.Min(total - 1, current + 1); p++)
            window.Add(p);
        if (current < total - 2)
            window.Add(null);
        window.Add(total);
        return window;
    }
}
