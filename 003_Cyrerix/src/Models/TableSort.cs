using Microsoft.AspNetCore.Components;

namespace Cyrerix.Models;

// Client-side sort state shared by the panel pages' tables (Sensors, Alerts).
// The tables are small and already live on the client, so re-sorting in place
// needs no round trip. `missing` (Alerts only) pins rows without the sort
// column to the end regardless of direction — an alert with no recipient
// belongs at the bottom of "Sent to" whether that column sorts ascending or
// descending, so flipping the direction doesn't bury the gap in the middle.
public sealed class TableSort(string column, bool ascending = true)
{
    public string Column { get; private set; } = column;

    public bool Ascending { get; private set; } = ascending;

    /// <summary>
    /// A click on the sorted column flips its direction; a click on another column starts it
    /// ascending.
    /// </summary>
    public void Toggle(string column)
    {
        if (Column == column)
            Ascending = !Ascending;
        else
        {
            Column = column;
            Ascending = true;
        }
    }

    /// <summary>
    /// Yields the aria-sort value for the sorted column and null for the rest, so idle headers
    /// carry no attribute.
    /// </summary>
    public string? Aria(string column) =>
        Column != column ? null : Ascending ? "ascending" : "descending";

    // The sort indicator. The idle pair of disabled carets mirrors the live
    // column's pair, so headers stop shifting width when sorting switches column.
    public MarkupString Icon(string column)
    {
        if (Column != column)
            return new MarkupString("<i class=\"bi bi-chevron-expand sort-icon sort-icon-inactive\" aria-hidden=\"true\"></i>");

        var glyph = Ascending ? "bi-chevron-up" : "bi-chevron-down";
        return new MarkupString($"<i class=\"bi {glyph} sort-icon\" aria-hidden=\"true\"></i>");
    }

    public List<T> Apply<T, TKey>(IEnumerable<T> rows, Func<T, TKey> key,
        Func<T, bool>? missing = null)
    {
        // Materialised once, because the rows are enumerated twice when missing is given.
        var all = rows as IReadOnlyCollection<T> ?? rows.ToList();

        // Ignore-case for string cells: alert reasons and level names are
        // authored in mixed case, and ordinal comparison would sort
        // 'Holiday' ahead of 'active'. Ties keep the input order, so the
        // caller's default order breaks them deterministically.
        IComparer<TKey>? comparer = typeof(TKey) == typeof(string)
            ? (IComparer<TKey>)(object)StringComparer.OrdinalIgnoreCase
            : null;

        // Rows without a value are held back here and appended after sorting, whatever the
        // direction.
        var present = missing is null ? all : all.Where(r => !missing(r));
        var ordered = Ascending
            ? present.OrderBy(key, comparer)
            : present.OrderByDescending(key, comparer);

        // Example: with missing set, values B, none, A sort descending as B, A, none.
        return missing is null
            ? ordered.ToList()
            : ordered.Concat(all.Where(missing)).ToList();
    }
}
