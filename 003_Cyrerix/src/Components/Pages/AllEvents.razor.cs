/*
 * Renders the authenticated, server-interactive events page: a header with the total event count
 * and live status, quick date presets, a search box, an expandable date-and-domain filter panel,
 * and a scrolling events table. Every filter, sort or mode change captures the current inputs into
 * an immutable EventsQuery, stores it as the shown query and calls LoadPage. LoadPage restarts the
 * list window at page one and, unless a cached total matches, starts a background count. In live
 * mode, sensor updates for this tenant and reconnects go through LiveRefresh to RefreshLive, which
 * refreshes the window from the shown query and recounts only when needed. The countVersion
 * generation counter and countingKey keep a late count for an old filter from overwriting the
 * total of the current one. Loading starts only after the first render, once the tenant id has
 * been read from the user's claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user, maps the page to /events and applies the nested attribute
/// declared below, which selects interactive server rendering.
/// </summary>
[Authorize]
[Microsoft.AspNetCore.Components.Route("/events")]
[AllEvents.InteractiveServerMode]
public class AllEvents : ComponentBase, IDisposable
{
    [Inject] private ILogger<AllEvents> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private EventFilterState FilterState { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    // State (local to this page, not in shared services)
    private string sortColumn = "Timestamp";
    /// <summary>
    /// False together with the Timestamp column means newest first, the only order in which live
    /// ticks pass a number of rows added on top to the total cache.
    /// </summary>
    private bool sortAscending;
    /// <summary>
    /// Passed to the ScrollingList as its page size, so rows are fetched in slices of this many.
    /// </summary>
    private const int pageSize = 50;

    /// <summary>
    /// Starts true; search, date, domain and sort changes switch it off, and only EnableLiveMode
    /// turns it back on. While it is off, sensor updates no longer request refreshes.
    /// </summary>
    private bool liveMode = true;

    // The total is cached per filter so background polls don't recount it.
    private readonly ListTotalMemo totalMemo = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Shown in the header only once countLoaded is true, and only when it is above zero.
    /// </summary>
    private int totalCount;
    /// <summary>
    /// While false, the header shows a skeleton placeholder. It turns true when a count is
    /// published, or when the latest count request finishes without one.
    /// </summary>
    private bool countLoaded;
    /// <summary>
    /// Stays zero until it is read from the tenant_id claim after the first render. It also acts as
    /// the load-once guard in OnAfterRenderAsync.
    /// </summary>
    private int tenantId;

    /// <summary>
    /// Created in OnInitialized, so both this and the list are non-null by the first render.
    /// </summary>
    private SectionLoader sections = null!;
    private ScrollingList<NormalizedEvent> events = null!;
    /// <summary>
    /// Null until after the first render; handlers and Dispose use ?. so they do nothing before the
    /// page has loaded.
    /// </summary>
    private LiveRefresh? _live;

    // What's on screen + a generation counter for the belated count: an OLD count that finishes after a
    // filter change must never overwrite the total for the new filter.
    private EventsQuery? shownQuery;
    /// <summary>
    /// Set by the reconnect handler and read and cleared by RefreshLive. It is volatile so the
    /// write is seen by the later read.
    /// </summary>
    private volatile bool forceRecount;
    /// <summary>
    /// Incremented for every count request, and whenever a cached total is shown for a different
    /// filter. A count publishes only if the value it captured still matches.
    /// </summary>
    private int countVersion;
    /// <summary>
    /// CountKey of the count in flight, or null when none is pending. RefreshLive uses it to avoid
    /// starting a second count for the same filter.
    /// </summary>
    private volatile string? countingKey;

    // Filters
    private string search = "";
    /// <summary>
    /// Tenant-local values from the pickers; CaptureQuery converts both to UTC through the tenant
    /// clock.
    /// </summary>
    private DateTime? fromDate;
    private DateTime? toDate;
    /// <summary>
    /// Selection order does not matter, because CountKey sorts the names and the set ignores
    /// repeats.
    /// </summary>
    private HashSet<string> selectedDomains = new();
    /// <summary>
    /// Only controls whether the dropdown panel is drawn. Its button toggles it and the backdrop
    /// closes it.
    /// </summary>
    private bool domainDropOpen;
    /// <summary>
    /// Name of the quick preset whose dates are in effect, used for highlighting. ApplyFilters,
    /// ClearFilters and EnableLiveMode clear it.
    /// </summary>
    private string? activePreset;

    // The filter inputs this page reads, captured once per load — the background
    // count/refresh works from this snapshot instead of reading the fields directly.
    private EventsQuery CaptureQuery() => new(
        tenantId,
        sortColumn,
        sortAscending,
        string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
        fromDate.HasValue ? Clock.ToUtc(fromDate.Value) : null,
        toDate.HasValue ? Clock.ToUtc(toDate.Value) : null,
        selectedDomains.Count > 0 ? selectedDomains.ToArray() : null);

    /// <summary>
    /// Rebuilt on every access, so each render passes a new list to the Breadcrumb.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => new()
    {
        new BreadcrumbItem("Dashboard", "/"),
        new BreadcrumbItem("All Events")
    };

    /// <summary>
    /// Source of the dropdown's checkbox list. Checked names go unchanged into the query's domain
    /// filter.
    /// </summary>
    private static readonly string[] AllDomains =
    {
        "Intrusion", "Fire", "Medical", "Panic", "AccessControl", "Environmental",
        "System", "Automation", "Video", "Person", "OpenClose", "Unknown"
    };

    /// <summary>
    /// Drives the Clear button. A preset counts as active on its own, besides the dates it set.
    /// </summary>
    private bool HasActiveFilters =>
        !string.IsNullOrWhiteSpace(search) || fromDate.HasValue || toDate.HasValue || selectedDomains.Any() || activePreset is not null;
    /// <summary>
    /// Only search text and domains light the dot on the Advanced button; dates do not.
    /// </summary>
    private bool HasAdvancedFilters =>
        !string.IsNullOrWhiteSpace(search) || selectedDomains.Any();
    /// <summary>
    /// For example, no selection gives "All domains", Fire alone gives "Fire", and Fire plus
    /// Medical gives "2 domains".
    /// </summary>
    private string DomainLabel => selectedDomains.Count switch
    {
        0 => "All domains",
        1 => selectedDomains.First(),
        _ => $"{selectedDomains.Count} domains"
    };

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Each number marks one call site for
    /// the diff, so the numbers must stay unique and unchanged between renders, and new elements
    /// need numbers of their own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "All Events — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<Breadcrumb>(4);
        builder.AddComponentParameter(5, "Items", Crumbs);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n");

        // ----- Header: back, title with total, live indicator -----
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-items-center justify-content-between mb-4");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "d-flex align-items-center gap-3");
        builder.OpenComponent<IconButton>(11);
        builder.AddComponentParameter(12, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(13, "Label", "Back");
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\r\n        ");
        builder.OpenElement(16, "div");
        builder.AddMarkupContent(17, "<h4 class=\"page-title mb-1\">All Events</h4>\r\n            ");
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "text-muted mb-0");
        builder.AddMarkupContent(20, "\r\n                Reported events across all your places\r\n");
        // Three header states: a skeleton while counting, the total with group separators when it
        // is above zero, and nothing at all for a zero total.
        if (!countLoaded)
        {
            builder.AddMarkupContent(21, "<span aria-hidden=\"true\"> — <span class=\"skeleton skeleton-text\" style=\"display:inline-block; width:4.5rem; vertical-align:middle;\"></span></span>\r\n                    ");
            builder.AddMarkupContent(22, "<span class=\"visually-hidden\" role=\"status\">Counting events…</span>");
        }
        else if (totalCount > 0)
        {
            builder.OpenElement(23, "span");
            builder.AddMarkupContent(24, " — ");
            builder.OpenElement(25, "strong");
            builder.AddContent(26, totalCount.ToString("N0"));
            builder.CloseElement();
            builder.AddContent(27, " total");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Live mode shows a status badge; otherwise a button appears that resets filters and sort
        // and turns live mode back on.
        if (liveMode)
        {
            builder.AddMarkupContent(28, "<span class=\"live-indicator\" role=\"status\" title=\"Live mode: new events appear automatically\"><span class=\"live-dot\" aria-hidden=\"true\"></span>\r\n            <span class=\"visually-hidden\">Live mode:</span>\r\n            <span class=\"live-label\"></span></span>");
        }
        else
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "btn-accent");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableLiveMode));
            builder.AddMarkupContent(33, "<i class=\"bi bi-broadcast me-1\" aria-hidden=\"true\"></i> Enable Live Mode\r\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n");

        // ----- Quick filters, search, advanced toggle -----
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mb-3");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "d-flex align-items-center gap-2 flex-wrap");
        builder.AddMarkupContent(39, "<span class=\"text-muted small me-1\" style=\"flex-shrink:0;\">Quick Filters:</span>\r\n        ");
        // Each preset call uses seven sequence numbers, seq through seq+6, so the start values are
        // spaced by seven and the SearchBox continues at 68.
        RenderPresetButton(builder, 40, "Today", "Today");
        RenderPresetButton(builder, 47, "Yesterday", "Yesterday");
        RenderPresetButton(builder, 54, "ThisWeek", "This Week");
        RenderPresetButton(builder, 61, "ThisMonth", "This Month");
        builder.OpenComponent<SearchBox>(68);
        builder.AddComponentParameter(69, "Id", "events-search");
        builder.AddComponentParameter(70, "Label", "Search source or event type");
        builder.AddComponentParameter(71, "Placeholder", "e.g. Front door, Motion");
        builder.AddComponentParameter(72, "Style", "flex:1; min-width:160px; max-width:260px;");
        builder.AddComponentParameter(73, "Value", search);
        // The field is set before ApplyFilters so that CaptureQuery sees the new text. The call
        // also clears any active preset and leaves live mode.
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            search = value;
            await ApplyFilters();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\r\n        ");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "ms-auto d-flex align-items-center gap-2");
        if (HasActiveFilters)
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "btn-filter");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            builder.AddMarkupContent(82, "<i class=\"bi bi-x-circle me-1\" aria-hidden=\"true\"></i>Clear\r\n                ");
            builder.CloseElement();
        }
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "type", "button");
        builder.AddAttribute(85, "class", "btn-filter");
        // The expanded flag lives in the injected FilterState, not on the page, and toggling it
        // only redraws without reloading data.
        builder.AddAttribute(86, "aria-expanded", FilterState.FiltersExpanded ? "true" : "false");
        builder.AddAttribute(87, "aria-controls", "events-advanced-filters");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            FilterState.FiltersExpanded = !FilterState.FiltersExpanded;
        }));
        builder.AddMarkupContent(89, "<i class=\"bi bi-sliders me-1\" aria-hidden=\"true\"></i>Advanced\r\n");
        if (HasAdvancedFilters)
        {
            builder.AddMarkupContent(90, "<span aria-hidden=\"true\" style=\"width:6px;height:6px;border-radius:50%;background:var(--accent);display:inline-block;margin-left:0.35rem;vertical-align:middle;\"></span>\r\n                    ");
            builder.AddMarkupContent(91, "<span class=\"visually-hidden\">(filters active)</span>");
        }
        builder.OpenElement(92, "i");
        builder.AddAttribute(93, "class", "bi bi-" + (FilterState.FiltersExpanded ? "chevron-up" : "chevron-down") + " ms-1");
        builder.AddAttribute(94, "aria-hidden", "true");
        builder.AddAttribute(95, "style", "font-size:var(--fs-xs);");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ----- Advanced filters: date range + domains -----
        if (FilterState.FiltersExpanded)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "id", "events-advanced-filters");
            builder.AddAttribute(98, "style", "margin-top:0.75rem;");
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "d-flex gap-3 flex-wrap align-items-end");

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "style", "flex:0 0 200px;");
            builder.AddMarkupContent(103, "<label class=\"field-label\" for=\"events-from\">From</label>\r\n                    ");
            builder.OpenComponent<DateTimePicker>(104);
            builder.AddComponentParameter(105, "Id", "events-from");
            builder.AddComponentParameter(106, "Label", "From");
            builder.AddComponentParameter(107, "Placeholder", "Any time");
            // Both pickers get the tenant's today. From fills in midnight and To fills in 23:59 as
            // the default time.
            builder.AddComponentParameter(108, "Today", Clock.Today);
            builder.AddComponentParameter(109, "DefaultTime", TimeOnly.MinValue);
            builder.AddComponentParameter(110, "Value", fromDate);
            builder.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, SetFrom));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(112, "\r\n                ");

            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "style", "flex:0 0 200px;");
            builder.AddMarkupContent(115, "<label class=\"field-label\" for=\"events-to\">To</label>\r\n                    ");
            builder.OpenComponent<DateTimePicker>(116);
            builder.AddComponentParameter(117, "Id", "events-to");
            builder.AddComponentParameter(118, "Label", "To");
            builder.AddComponentParameter(119, "Placeholder", "Any time");
            builder.AddComponentParameter(120, "Today", Clock.Today);
            builder.AddComponentParameter(121, "DefaultTime", new TimeOnly(23, 59));
            builder.AddComponentParameter(122, "Value", toDate);
            builder.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, SetTo));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(124, "\r\n                ");

            builder.OpenElement(125, "div");
            builder.AddMarkupContent(126, "<label class=\"field-label\" for=\"events-domain\">Domain</label>\r\n                    ");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "d-flex gap-2 flex-wrap align-items-center");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "filter-dropdown");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "id", "events-domain");
            builder.AddAttribute(134, "class", "filter-drop-btn " + (selectedDomains.Any() ? "active" : ""));
            builder.AddAttribute(135, "aria-haspopup", "true");
            builder.AddAttribute(136, "aria-expanded", domainDropOpen ? "true" : "false");
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                domainDropOpen = !domainDropOpen;
            }));
            builder.AddMarkupContent(138, "<i class=\"bi bi-tag\" aria-hidden=\"true\"></i>\r\n                        ");
            builder.AddContent(139, DomainLabel);
            builder.AddMarkupContent(140, "\r\n                        <i class=\"bi bi-chevron-down\" aria-hidden=\"true\" style=\"font-size:var(--fs-xs); opacity:0.6;\"></i>");
            builder.CloseElement();
            if (domainDropOpen)
            {
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "filter-drop-backdrop");
                builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    domainDropOpen = false;
                }));
                builder.CloseElement();
                builder.AddMarkupContent(144, "\r\n                        ");
                builder.OpenElement(145, "div");
                builder.AddAttribute(146, "class", "filter-drop-panel");
                foreach (var domain in AllDomains)
                {
                    var isChecked = selectedDomains.Contains(domain);
                    builder.OpenElement(147, "label");
                    builder.AddAttribute(148, "class", "filter-drop-item");
                    builder.OpenElement(149, "input");
                    builder.AddAttribute(150, "type", "checkbox");
                    builder.AddAttribute(151, "checked", isChecked);
                    // The change value is cast to bool and handed to ToggleDomain, which adds or
                    // removes the name and reloads.
                    builder.AddAttribute(152, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        async e => await ToggleDomain(domain, (bool)e.Value!)));
                    builder.CloseElement();
                    builder.AddMarkupContent(153, "\r\n                                    ");
                    builder.OpenElement(154, "i");
                    builder.AddAttribute(155, "class", "bi " + DisplayHelpers.DomainIcon(domain));
                    builder.AddAttribute(156, "aria-hidden", "true");
                    builder.AddAttribute(157, "style", "width:14px; text-align:center;");
                    builder.CloseElement();
                    builder.AddMarkupContent(158, "\r\n                                    ");
                    builder.AddContent(159, domain);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            // Each selected domain is drawn as a pill beside the dropdown. Its remove button calls
            // ToggleDomain with false.
            foreach (var domain in selectedDomains.ToList())
            {
                builder.OpenElement(160, "span");
                builder.AddAttribute(161, "class", "filter-active-pill");
                builder.AddContent(162, domain);
                builder.AddContent(163, " ");
                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "type", "button");
                builder.AddAttribute(166, "aria-label", "Remove filter " + domain);
                builder.AddAttribute(167, "title", "Remove filter " + domain);
                builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    async () => await ToggleDomain(domain, false)));
                builder.AddMarkupContent(169, "<i class=\"bi bi-x\" aria-hidden=\"true\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(170, "\r\n\r\n");

        // ----- Events table -----
        builder.OpenComponent<EventsTable>(171);
        builder.AddComponentParameter(172, "List", events);
        builder.AddComponentParameter(173, "TenantId", tenantId);
        builder.AddComponentParameter(174, "SortColumn", sortColumn);
        builder.AddComponentParameter(175, "SortAscending", sortAscending);
        builder.AddComponentParameter(176, "OnSort", EventCallback.Factory.Create<string>(this, SetSort));
        builder.CloseComponent();
    }

    // One quick-filter button; uses six sequence numbers from `seq` plus the trailing whitespace.
    private void RenderPresetButton(RenderTreeBuilder builder, int seq, string preset, string label)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        // The active class and aria-pressed both follow activePreset, so only the preset currently
        // in effect appears pressed.
        builder.AddAttribute(seq + 2, "class", "btn-filter btn-filter-radio " + (activePreset == preset ? "active" : ""));
        builder.AddAttribute(seq + 3, "aria-pressed", activePreset == preset ? "true" : "false");
        // Clicking runs SetDatePreset, which sets both dates and reloads.
        builder.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDatePreset(preset)));
        builder.AddContent(seq + 5, label);
        builder.CloseElement();
        builder.AddMarkupContent(seq + 6, "\r\n        ");
    }

    /// <summary>
    /// The section loader is built first because the list reports through it. The loader applies
    /// changes through Update and sends errors to UiErrors together with the section name.
    /// </summary>
    protected override void OnInitialized()
    {
        // Every database read runs in the background after first paint and reports through its own section.
        sections = new SectionLoader(nameof(AllEvents), Log, Update, (ex, section) => UiErrors.Report(ex, section));
        // Rows are keyed by Id and fetched pageSize at a time, and the list calls Update to apply
        // its changes on the renderer.
        events = new ScrollingList<NormalizedEvent>(sections, "rows", pageSize, e => e.Id, Update, 5);
    }

    /// <summary>
    /// Runs a state change on the renderer's synchronization context and then re-renders, so
    /// background loads can change fields without touching the UI from another context.
    /// </summary>
    private Task Update(Action change) => InvokeAsync(() => { change(); StateHasChanged(); });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return; // Load once, ever — never reacts to SignalR reconnects

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenantClaim = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric tenant_id claim leaves tenantId at zero, and the page still
        // loads with that value.
        tenantId = int.TryParse(tenantClaim, out var tid) ? tid : 0;

        // Handlers are wired before the first load. A tick that runs before LoadPage sets
        // shownQuery returns at once in RefreshLive.
        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));
        UpdateService.SensorUpdated += HandleSensorUpdated;
        ReconnectNotifier.OnReconnected += HandleReconnect;
        await LoadPage();
        // Logs the per-section results once the first load has finished.
        sections.LogSummary("loaded");
    }

    // First paint of the page's data: a normalized-event slice (the window) + the total (the cost).
    private async Task LoadPage()
    {
        // Captured once and stored as shownQuery, so live ticks keep using these inputs even if
        // the fields change while this load is running.
        var q = CaptureQuery();
        shownQuery = q;
        sections.Begin();
        var countSection = Task.CompletedTask;

        // When a cached total exists for this filter, the count query is skipped entirely.
        if (totalMemo.TryGet(q.CountKey, 0, out var cached))
        {
            // A count still running for another filter must not publish over this cached total;
            // one for this same filter (a forced recount) may still land its newer number.
            if (countingKey != q.CountKey)
            {
                // Incrementing the version makes the success callback of any in-flight count see a
                // mismatch and drop its result.
                Interlocked.Increment(ref countVersion);
                countingKey = null;
            }
            ShowTotal(cached);
        }
        else
        {
            // Only a filter change invalidates the shown count — a background refresh keeps it.
            if (totalMemo.Key != q.CountKey)
            {
                totalCount = 0;
                countLoaded = false;
                events.TotalCount = null;
            }
            countSection = CountSection(q);
        }

        // The window and the count run in parallel. The window restarts at page one with a slice
        // fetcher that reads only from q, never from the live fields.
        var windowSection = events.ResetAsync(1,
            (skip, take) => DataService.GetNormalizedEventsSliceAsync(
                q.TenantId, skip, take, q.Sort, q.Ascending, q.Search, q.From, q.To, q.Domains));

        // Waits for both so that callers re-render only after the window and any count have
        // finished.
        await sections.WhenAll(windowSection, countSection);
    }

    // Live mode polling tick: refreshes the shown window and recounts the total only when needed
    // (after a reconnect, or when the cached total can't account for the rows added on top).
    private async Task RefreshLive()
    {
        var q = shownQuery;
        if (q is null) return;
        // Snapshot taken before any await. The flag itself is cleared only when a recount is
        // actually started.
        var reconnected = forceRecount; // reconnect: whatever the window shows, the total may be off
        sections.Begin();

        // A null change means the window found nothing new, and without a pending reconnect that
        // ends the tick.
        var change = await events.RefreshAsync();
        if (change is null && !reconnected) return; // nothing upstream moved
        // Added rows shift the total in a known way only when new events land on top. For example,
        // newest first with 3 new rows passes 3, ascending order passes 0, and no change passes
        // null.
        int? added = change is null
            ? null
            : q.NewestFirst ? change.AddedOnTop : 0;

        // Re-check against what the user has NOW: a filter change since the query ran
        // means this section's numbers are stale.
        var recount = false;
        // Runs on the renderer, so the cache check and the flag updates happen in step with other
        // UI changes.
        await Update(() =>
        {
            if (!forceRecount && totalMemo.TryGet(q.CountKey, added, out var cached)) { ShowTotal(cached); return; }
            // A count already running for this same filter is left alone unless a reconnect forced
            // a new one.
            if (forceRecount || countingKey != q.CountKey) { forceRecount = false; recount = true; }
        });
        // Awaited outside Update, so the renderer is not held while the query runs.
        if (recount) await CountSection(q);
    }

    private void ShowTotal(int count)
    {
        // Keeps the header total and the list's own total in step.
        totalCount = count;
        countLoaded = true;
        events.TotalCount = count;
    }

    /// <summary>Recount the total for a query and publish it UNLESS superseded by a newer count request.</summary>
    private Task CountSection(EventsQuery q)
    {
        // Every request takes a new version, and only the request holding the latest version may
        // publish a total or end the spinner.
        var mine = Interlocked.Increment(ref countVersion);
        countingKey = q.CountKey;
        return sections.Section("count",
            () => DataService.CountNormalizedEventsAsync(q.TenantId, q.Search, q.From, q.To, q.Domains),
            count =>
            {
                if (mine != countVersion) return; // superseded
                // Recorded before showing, so later loads and live ticks for the same filter can
                // reuse it.
                totalMemo.Record(q.CountKey, count);
                ShowTotal(count);
            },
            () =>
            {
                // An older count that finishes late changes nothing here, so it cannot clear
                // countingKey for the current request.
                if (mine == countVersion) { countLoaded = true; countingKey = null; } // no forever-spinner on error
            });
    }

    private async Task ApplyFilters()
    {
        // Clears the preset highlight even when only the search text changed; the preset's dates
        // stay in place.
        activePreset = null;
        // Any manual filter change leaves live mode, and EnableLiveMode is the only way back.
        liveMode = false;
        await LoadPage();
        // Explicit re-render once the awaited load has completed.
        StateHasChanged();
    }

    // ----- Date presets -----
    // Calendar presets (Today / Yesterday / This Week / This Month), computed from the
    // tenant's local date. Weeks start on Monday.
    private async Task SetDatePreset(string preset)
    {
        // Dates are built from the tenant clock's today value and stay tenant-local until
        // CaptureQuery converts them.
        var now = Clock.Today;
        // Set directly rather than through ApplyFilters, which would clear it. An unrecognised
        // preset name changes no dates but is still marked active.
        activePreset = preset;

        switch (preset)
        {
            case "Today":
                fromDate = now;
                // The range ends one second before the next day begins, at 23:59:59 on the same
                // day.
                toDate = now.AddDays(1).AddSeconds(-1);
                break;
            case "Yesterday":
                fromDate = now.AddDays(-1);
                toDate = now.AddSeconds(-1);
                break;
            case "ThisWeek":
                var dow = (int)now.DayOfWeek;
                // DayOfWeek counts Sunday as 0, so Sunday steps back 6 days and any other day
                // steps back dow minus 1. On a Wednesday dow is 3, so the week starts two days
                // earlier, on Monday.
                fromDate = now.AddDays(-(dow == 0 ? 6 : dow - 1));
                // The week ends on the following Sunday at 23:59:59.
                toDate = fromDate.Value.AddDays(7).AddSeconds(-1);
                break;
            case "ThisMonth":
                fromDate = new DateTime(now.Year, now.Month, 1);
                // AddMonths accounts for month lengths, so in February the end is the 28th or 29th
                // at 23:59:59.
                toDate = fromDate.Value.AddMonths(1).AddSeconds(-1);
                break;
        }
        liveMode = false;
        await LoadPage();
        StateHasChanged();
    }

    /// <summary>
    /// Date picker edits go through ApplyFilters, so they clear the active preset and stop live
    /// mode.
    /// </summary>
    private async Task SetFrom(DateTime? v) { fromDate = v; await ApplyFilters(); }
    private async Task SetTo(DateTime? v) { toDate = v; await ApplyFilters(); }

    private async Task ToggleDomain(string domain, bool add)
    {
        // Adding a name already present or removing one that is absent leaves the set unchanged,
        // but the page still reloads.
        if (add) selectedDomains.Add(domain); else selectedDomains.Remove(domain);
        // Unlike ApplyFilters, this keeps activePreset, so a preset's highlight survives domain
        // changes.
        liveMode = false;
        await LoadPage();
        StateHasChanged();
    }

    /// <summary>
    /// Resets every filter but leaves the sort order and live mode as they were.
    /// </summary>
    private async Task ClearFilters()
    {
        search = "";
        fromDate = null;
        toDate = null;
        selectedDomains.Clear();
        activePreset = null;
        await LoadPage();
        StateHasChanged();
    }

    // ----- Live refresh -----
    private void HandleReconnect()
    {
        forceRecount = true; // state may have returned without a data change event
        // Requested even while live mode is off, so a reconnect still refreshes the shown window
        // and forces a recount.
        _live?.Request();
    }

    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // Ignores updates for other tenants, and all updates while live mode is off. The sensor id
        // is not used.
        if (tid == tenantId && liveMode) _live?.Request();
        return Task.CompletedTask;
    }

    // ----- Sort -----
    private async Task SetSort(string column)
    {
        // Clicking the current column flips the direction. A new column starts descending for
        // Timestamp and ascending for any other column.
        if (sortColumn == column) sortAscending = !sortAscending;
        else
        {
            sortColumn = column;
            sortAscending = column != "Timestamp";
        }
        liveMode = false;
        await LoadPage();
        StateHasChanged();
    }

    // ----- Live mode -----
    private async Task EnableLiveMode()
    {
        // Restores the defaults, newest first by timestamp with no filters, so live ticks take the
        // NewestFirst path.
        liveMode = true;
        sortColumn = "Timestamp";
        sortAscending = false;
        search = "";
        fromDate = null;
        toDate = null;
        selectedDomains.Clear();
        activePreset = null;
        await LoadPage();
        StateHasChanged();
    }

    /// <summary>
    /// Navigates back through the browser's history by way of JS interop.
    /// </summary>
    private async Task GoBack() => await JS.InvokeVoidAsync("history.back");

    /// <summary>
    /// Immutable snapshot of the inputs one load used, so a query stays fixed while the page fields
    /// change.
    /// </summary>
    private sealed record EventsQuery(
        int TenantId,
        string Sort,
        bool Ascending,
        string? Search,
        DateTime? From,
        DateTime? To,
        string[]? Domains)
    {
        /// <summary>
        /// Leaves out the tenant, which is fixed for the page, and the sort, which does not change
        /// the count. Domains are sorted and dates use round-trip format, so search door with
        /// Medical and Fire and no dates gives door|||Fire,Medical.
        /// </summary>
        public string CountKey =>
            $"{Search}|{From:o}|{To:o}|{(Domains is null ? "" : string.Join(',', Domains.Order()))}";

        // Newest first: new events appear on top of the list.
        public bool NewestFirst => Sort == "Timestamp" && !Ascending;
    }

    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Used by the class-level attribute to put the page in interactive server rendering.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Unsubscribes both handlers so the services stop calling into a disposed page, then disposes
    /// the live refresher, if one was created, and the section loader.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _live?.Dispose();
        sections.Dispose();
    }
}
