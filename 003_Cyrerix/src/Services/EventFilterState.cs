namespace Cyrerix.Services;

/// The Events page's filter panel state, kept for the user's circuit (scoped), so leaving the
/// page for an event and coming back finds the advanced filters as they were left.
public sealed class EventFilterState
{
    /// Whether the advanced filters (date range, domains) are open.
    public bool FiltersExpanded { get; set; }
}
