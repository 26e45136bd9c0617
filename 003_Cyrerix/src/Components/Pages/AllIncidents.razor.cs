/*
 * Shows one tenant's incidents as a paged, scrolling list with a total count, both driven by the
 * current sort and filter settings. Each filter or sort change calls Reload, which snapshots the
 * settings into an IncidentsQuery, restarts the list at page 1, and either reuses a remembered
 * total for that filter combination or starts a count. Incident-change events, reconnects, edits
 * and a 45-second timer all ask the LiveRefresh instance for a refresh, which runs RefreshLive to
 * refresh the shown rows and recount when needed. forceRecount, countingKey and countVersion are
 * shared by these paths so that a superseded count never replaces a newer total.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

[Authorize]
public partial class AllIncidents : ComponentBase, IDisposable
{
    [Inject] private ILogger<AllIncidents> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Totals are stored and looked up by IncidentsQuery.CountKey, so Reload and RefreshLive can
    /// show a total without querying the count again.
    /// </summary>
    private readonly ListTotalMemo totalMemo = new(TimeSpan.FromMinutes(3));
    private sealed record IncidentsQuery(
        int TenantId, string Sort, bool Ascending,
        bool IncludeSite, bool IncludePerson,
        HashSet<IncidentSeverity>? Severities, HashSet<IncidentStatus>? Statuses)
    {
        /// <summary>
        /// Tenant and sort are left out of the key, so re-sorting reuses the total. Sets are
        /// ordered, so the same selection in any order gives the same key. Null and empty give an
        /// empty segment: site on, person off and no selections gives "True|False||".
        /// </summary>
        public string CountKey =>
            $"{IncludeSite}|{IncludePerson}|{string.Join(',', (Severities ?? []).Order())}|{string.Join(',', (Statuses ?? []).Order())}";
        /// <summary>
        /// Only descending DateTime counts as newest-first. RefreshLive relies on this to treat
        /// rows added on top as new incidents.
        /// </summary>
        public bool NewestFirst => Sort == "DateTime" && !Ascending;
    }

    private int tenantId;
    private int countVersion;
    private bool filtersExpanded;

    private bool includeSite = true, includePerson = true;
    private HashSet<IncidentSeverity> selectedSeverities = [];
    private HashSet<IncidentStatus> selectedStatuses = [];

    private SectionLoader sections = null!;
    private ScrollingList<IncidentListEntry> incidents = null!;

    private string sortColumn = "DateTime";

    private LiveRefresh? _live;
    private System.Threading.Timer? _fallbackTimer;
    private static readonly TimeSpan FallbackInterval = TimeSpan.FromSeconds(45);
    private bool countLoaded;
    /// <summary>
    /// Set from event handlers and timer callbacks that may run off the renderer's thread.
    /// </summary>
    private volatile bool forceRecount;
    private volatile string? countingKey;               // CountKey the active (or pending) recount belongs to
    private IncidentsQuery? shownQuery;                 // the query whose window is on display
    private bool sortAscending;
    private const int pageSize = 50;
    private int totalCount;

    protected override void OnInitialized()
    {
        sections = new SectionLoader("AllIncidents", Log, Update, UiErrors.Report);
        incidents = new ScrollingList<IncidentListEntry>(sections, "rows", pageSize, i => i.Id, Update, 5);
    }

    /// <summary>
    /// Runs the change and re-renders on the renderer's context. Both the section loader and the
    /// list use it to touch component state.
    /// </summary>
    private Task Update(Action change) => InvokeAsync(() => { change(); StateHasChanged(); });

    /// <summary>
    /// Copies the selected sets so that a later toggle cannot change a query already in flight. An
    /// empty selection is passed as null.
    /// </summary>
    private IncidentsQuery CaptureQuery() => new(
        tenantId, sortColumn, sortAscending, includeSite, includePerson,
        selectedSeverities.Count > 0 ? [.. selectedSeverities] : null,
        selectedStatuses.Count > 0 ? [.. selectedStatuses] : null);

    private List<BreadcrumbItem> Crumbs => [
        new("Dashboard", "/"),
        new("All Incidents")];

    private bool HasActiveFilters =>
        !includeSite || !includePerson || selectedSeverities.Count > 0 || selectedStatuses.Count > 0;
    private bool HasAdvancedFilters => selectedSeverities.Count > 0;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once, after the first render.
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tidClaim = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric claim leaves tenantId at 0.
        tenantId = int.TryParse(tidClaim, out var tid) ? tid : 0;

        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));
        IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
        ReconnectNotifier.OnReconnected += HandleReconnect;
        // The timer only requests a refresh, every 45 seconds, as a fallback when no event
        // arrives.
        _fallbackTimer = new System.Threading.Timer(_ => _live?.Request(), null,
            FallbackInterval, FallbackInterval);

        await Reload();
        sections.LogSummary("loaded");
    }

    private async Task Reload()
    {
        var query = CaptureQuery();
        shownQuery = query;
        sections.Begin();

        var countTask = Task.CompletedTask;
        // If no recount is forced and a total is remembered for this filter combination, no count
        // query runs.
        if (!forceRecount && totalMemo.TryGet(query.CountKey, 0, out var remembered))
        {
            // A count still running for another filter must not publish over this total; one for
            // this same filter (a forced recount) may still land its newer number.
            if (countingKey != query.CountKey)
            {
                // Bumping the version makes a running CountSection see a mismatch, so it drops its
                // result.
                Interlocked.Increment(ref countVersion);
                countingKey = null;
            }
            ShowTotal(remembered);
        }
        else
        {
            forceRecount = false;
            // On a filter change the old total is cleared so it is not shown while counting. For
            // the same key the old number stays up until the new one lands.
            if (totalMemo.Key != query.CountKey)
            {
                totalCount = 0;
                countLoaded = false;
                incidents.TotalCount = null;
            }
            countTask = CountSection(query);
        }

        // The lambda reads the captured query, not the fields, so every page uses the settings
        // from this reload.
        var pageTask = incidents.ResetAsync(1, (skip, take) => DataService.GetAllIncidentsSliceAsync(
            query.TenantId, skip, take, query.Sort, query.Ascending,
            query.IncludeSite, query.IncludePerson, query.Severities, query.Statuses));
        // Waits for the first page and the count together.
        await sections.WhenAll(pageTask, countTask);
    }

    private async Task RefreshLive()
    {
        var query = shownQuery;
        if (query is null) return;
        sections.Begin();

        var refresh = await incidents.RefreshAsync();
        if (refresh is null && !forceRecount) return;     // no change to any section

        // A null refresh passes null. Newest-first order passes the rows added on top. Any other
        // order passes 0.
        var added = refresh is null ? null
            : query.NewestFirst ? refresh.AddedOnTop : 0;

        var recount = false;
        // The decision runs inside Update, so it is made on the renderer's context.
        await Update(() =>
        {
            if (!forceRecount && totalMemo.TryGet(query.CountKey, added, out var n))
                ShowTotal(n);
            else if (forceRecount || countingKey != query.CountKey)
            {
                forceRecount = false;
                recount = true;
            }
        });
        if (recount) await CountSection(query);
    }

    private void ShowTotal(int n)
    {
        totalCount = n;
        countLoaded = true;
        incidents.TotalCount = n;
    }

    // The count shows the skeleton until it lands. `countVersion` keeps a
    // superseded reload's count from overwriting the current one.
    private Task CountSection(IncidentsQuery query)
    {
        // Each count takes a fresh version. Any later Reload or CountSection increments it, so
        // this count's callbacks then do nothing.
        var mine = Interlocked.Increment(ref countVersion);
        countingKey = query.CountKey;
        return sections.Section("count",
            () => DataService.CountAllIncidentsAsync(query.TenantId, query.IncludeSite,
                query.IncludePerson, query.Severities, query.Statuses),
            n =>
            {
                if (mine != countVersion) return;
                totalMemo.Record(query.CountKey, n);
                ShowTotal(n);
            },
            () =>
            {
                // Clears countingKey only while this count is still current, so a newer count's
                // key is kept.
                if (mine == countVersion) { countLoaded = true; countingKey = null; }
            });
    }

    private async Task ToggleSeverity(IncidentSeverity sev)
    {
        // Add returns false when the value is already present, so a second call removes it.
        if (!selectedSeverities.Add(sev)) selectedSeverities.Remove(sev);
        await Reload(); StateHasChanged();
    }

    private async Task ToggleStatus(IncidentStatus st)
    {
        if (!selectedStatuses.Add(st)) selectedStatuses.Remove(st);
        await Reload(); StateHasChanged();
    }

    private async Task ClearFilters()
    {
        includeSite = true; includePerson = true;
        selectedSeverities.Clear(); selectedStatuses.Clear();
        await Reload(); StateHasChanged();
    }

    private async Task SetSort(string column)
    {
        // Clicking the same column flips the direction. A new column starts descending.
        if (sortColumn == column) sortAscending = !sortAscending;
        else { sortColumn = column; sortAscending = false; }
        await Reload(); StateHasChanged();
    }

    private void HandleReconnect() { forceRecount = true; _live?.Request(); }

    private Task HandleIncidentsChanged(int tid)
    {
        // Changes for other tenants are ignored.
        if (tid != tenantId) return Task.CompletedTask;
        forceRecount = true;
        _live?.Request();
        return Task.CompletedTask;
    }

    private Task OnIncidentEdited() { forceRecount = true; _live?.Request(); return Task.CompletedTask; }

    /// <summary>
    /// Unsubscribes from the injected services so they stop calling into a disposed page.
    /// </summary>
    public void Dispose()
    {
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _fallbackTimer?.Dispose();
        _live?.Dispose();
        sections.Dispose();
    }
}
