namespace Cyrerix.Services;

/// <summary>A row in view, with the page it is on and whether it opens that page.</summary>
public readonly record struct WindowRow<T>(T Row, int Page, bool StartsPage);

/// <summary>
/// What a refresh of the window brought: the rows that were not in view before, and how
/// many new rows arrived on page one.
/// </summary>
public sealed record WindowRefresh<T>(
    IReadOnlyList<T> NewRows,
    int? AddedOnTop
);
