/*
 * Shows one incident, chosen by the integer route value, as a server-interactive page with a
 * Summary tab and a Timeline tab. The Timeline tab merges events, notes and resolution markers.
 * After the first render it reads the tenant and operator from the auth claims, subscribes to
 * incident-change notifications and starts a 30-second timer, then calls Reload. Reload fetches
 * the header through a SectionLoader, then notes and, only when flagged stale, the event timeline
 * side by side. Version counters drop results from overlapping reloads, and RebuildTimeline
 * combines both legs once each has settled. Note, resolve and external-reference actions call
 * SensorDataService, then reload the affected sections.
 */
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Cyrerix.Components.Pages;

/// <summary>
/// The page requires an authenticated user, the route only matches an integer id, and the nested
/// attribute at the end of the class sets the interactive server render mode.
/// </summary>
[Authorize]
[Route("/incidents/{Id:int}")]
[IncidentDetail.InteractiveServerMode]
public class IncidentDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Bound from the route. Each load copies it into a local before awaiting, so one load queries
    /// a single id throughout.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// The container assigns these properties after construction and before OnInitialized; the
    /// null! initializers only satisfy nullable analysis.
    /// </summary>
    [Inject] private ILogger<IncidentDetail> Log { get; set; } = null!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private SensorCache SensorCache { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Newest events only, capped by the IncidentTimelineLimit passed to the timeline query.
    /// TimelineTruncated compares against the same limit.
    /// </summary>
    private List<NormalizedEvent> timeline = new();
    /// <summary>
    /// Starts as an empty thread set rather than null, so render and merge code can read Count,
    /// Unanchored or Resolutions without a null check before notes arrive.
    /// </summary>
    private IncidentNoteThreads notes = IncidentNoteThreads.Empty;
    /// <summary>
    /// Merged entries built by RebuildTimeline. Each has a Kind and an Index, and the index points
    /// into timeline, notes.Unanchored or notes.Resolutions depending on that kind. The list is
    /// replaced wholesale and stays empty until both legs have settled.
    /// </summary>
    private List<IncidentTimelineEntry> _tlEntries = new();
    private IncTab _tab = IncTab.Summary;
    /// <summary>
    /// Stays 0 until OnAfterRenderAsync reads the tenant claim, and also stays 0 when that claim is
    /// missing or not an integer. HandleIncidentsChanged compares incoming notifications against
    /// it.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// Null in two states: before the header section settles, and after it settles with no
    /// incident. incidentLoaded tells the two apart in BuildRenderTree.
    /// </summary>
    private IncidentDetailModel? detail;
    private bool incidentLoaded;     // section settled — gates chrome/back/not-found
    private bool timelineLoaded;      // event timeline settled
    private bool notesLoaded;          // notes settled
    /// <summary>
    /// Each LoadTimeline or LoadNotes call increments its counter and captures the new value. A
    /// result or settle callback is applied only while its captured value still equals the field,
    /// so only the newest request writes state.
    /// </summary>
    private int _timelineVersion;
    private int _notesVersion;
    private bool _timelineStale;   // tiered load: skip the timeline on detail-only changes
    /// <summary>
    /// Created in OnInitialized and used by every load. Its dispatch callback runs state changes
    /// through InvokeAsync and re-renders afterwards.
    /// </summary>
    private SectionLoader sections;
    /// <summary>
    /// Wraps Reload with default arguments. HandleIncidentsChanged and the periodic timer both ask
    /// it for a refresh through Request instead of calling Reload directly.
    /// </summary>
    private LiveRefresh? _live;
    /// <summary>
    /// A System.Threading.Timer: its callback runs on a thread-pool thread, so it only reads detail
    /// and asks _live for a refresh instead of touching render state.
    /// </summary>
    private Timer? _tick;
    /// <summary>
    /// Text of the external-reference input, updated on every keystroke. ApplyIncident seeds it
    /// only when no detail was held before, so a live reload does not overwrite what the operator
    /// is typing.
    /// </summary>
    private string? _extRef;
    private bool _extRefSaving;
    private bool _extRefSaved;

    private string _noteBody = string.Empty;
    private bool _noteSaving;
    /// <summary>
    /// Filled from claims in OnAfterRenderAsync and stamped on every note, reply and resolution
    /// this page records.
    /// </summary>
    private string? _authorId;
    private string? _authorName;

    /// <summary>
    /// Note composer state. A set event id anchors the note to that event, a set parent id makes it
    /// a reply, and neither set means a plain incident note. The context text is shown above the
    /// textarea.
    /// </summary>
    private bool _noteModalOpen;
    private int? _noteModalEventId;
    private int? _noteModalParentId;
    private string _noteModalContext = string.Empty;
    private ElementReference _noteTextareaRef;

    /// <summary>
    /// _confirmResolve shows the ConfirmDialog; _resolving feeds its Busy parameter while Resolve
    /// runs.
    /// </summary>
    private bool _confirmResolve;
    private bool _resolving;

    /// <summary>
    /// Both legs must have settled before anything is merged or counted, so a partly loaded
    /// timeline is never shown with entries missing from one side.
    /// </summary>
    private bool TimelineReady => timelineLoaded && notesLoaded;
    /// <summary>
    /// Uses &gt;= because the query never returns more than the limit. An incident with exactly as
    /// many events as the limit is therefore still labelled as truncated.
    /// </summary>
    private bool TimelineTruncated => timeline.Count >= SensorDataService.IncidentTimelineLimit;

    /// <summary>
    /// Once detail is loaded, the last crumb reads INC-{id}, for example INC-42. Before that it
    /// reads a generic "Incident".
    /// </summary>
    private List<BreadcrumbItem> Crumbs => detail is not null
        ? new() { new("Dashboard", "/"), new("All Incidents", "/incidents"), new($"INC-{detail.Id}") }
        : new() { new("Dashboard", "/"), new("All Incidents", "/incidents"), new("Incident") };

    /// <summary>
    /// Skeleton placeholder for the whole page while the header loads. The role=status wrapper with
    /// visually hidden text announces loading, while the grey shapes are aria-hidden.
    /// </summary>
    private const string LoadingMarkup = """
        <div role="status" aria-busy="true"><span class="visually-hidden">Loading…</span>
        <div class="d-flex align-items-center gap-3 mb-4" aria-hidden="true"><span class="skeleton" style="width:42px; height:42px; border-radius:50%;"></span>
        <div class="flex-grow-1"><span class="skeleton" style="width:40%; height:1.5rem; margin-bottom:0.5rem;"></span>
        <span class="skeleton skeleton-text" style="width:25%;"></span></div></div>
        <div class="row g-3 mb-4" aria-hidden="true"><div class="col-12 col-md-8"><span class="skeleton" style="width:100%; height:7rem;"></span></div>
        <div class="col-12 col-md-4"><span class="skeleton" style="width:100%; height:7rem;"></span></div></div></div>
        """;

    /// <summary>
    /// Shown once the header has settled with no incident. The same wording covers a deleted
    /// incident and one outside the operator's access, because both arrive here as a null detail.
    /// </summary>
    private const string NotFoundMarkup = """
        <div class="panel text-center py-5"><i class="bi bi-exclamation-circle" style="font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;" aria-hidden="true"></i>
        <h4 class="panel-title mb-1">Incident not found</h4>
        <p class="text-muted small mb-3">This incident may have been deleted or you don't have access.</p>
        <a href="/incidents" class="btn-accent" style="text-decoration:none;">Back to All Incidents</a></div>
        """;

    /// <summary>
    /// Legend for the timeline dots. Its colours match DotStyle for the created marker, notes and
    /// resolutions; event dots vary by nature, and the legend shows only the alarm colour.
    /// </summary>
    private const string TimelineLegendMarkup = """
        <div class="d-flex align-items-center justify-content-center gap-4 mb-4" style="font-size:var(--fs-xs);color:var(--text-muted);"><span><span class="sensor-dot me-1" style="background:var(--offline);vertical-align:middle;" aria-hidden="true"></span>System</span>
        <span><span class="sensor-dot me-1" style="background:var(--danger);vertical-align:middle;" aria-hidden="true"></span>Event</span>
        <span><span class="sensor-dot me-1" style="background:var(--accent);vertical-align:middle;" aria-hidden="true"></span>Note</span>
        <span><span class="sensor-dot me-1" style="background:var(--success);vertical-align:middle;" aria-hidden="true"></span>Resolved</span></div>
        """;

    /// <summary>
    /// Vertical line absolutely centred in the relative timeline container. The dots sit above it
    /// through their z-index, and pointer-events:none keeps it from intercepting clicks.
    /// </summary>
    private const string TimelineRailMarkup =
        "<div style=\"position:absolute;left:50%;top:0;bottom:0;width:2px;background:var(--border);transform:translateX(-50%);border-radius:1px;pointer-events:none;\" aria-hidden=\"true\"></div>";

    /// <summary>
    /// Inline style snippets shared by several render methods, so equivalent text renders
    /// identically across summary fields, notes, replies and markers.
    /// </summary>
    private const string FieldValueStyle = "font-size:var(--fs-base); font-weight:500;";
    private const string NoteBodyStyle = "font-size:var(--fs-sm);color:var(--text-primary);white-space:pre-wrap;word-break:break-word;";
    private const string NoteTimeStyle = "font-size:var(--fs-xs);color:var(--text-muted);white-space:nowrap;";
    private const string TimesTimeStyle = "font-size:var(--fs-sm);";
    private const string MarkerTimeStyle = "display:block;font-size:var(--fs-xs);color:var(--text-faint);margin-top:0.1rem;";

    /// <summary>
    /// The loader is built here rather than in a field initializer because injected properties such
    /// as Log are only assigned after construction.
    /// </summary>
    protected override void OnInitialized()
    {
        // The dispatch callback runs each section's state change on the renderer's synchronization
        // context and re-renders right after. The error callback routes failures to UiErrors with
        // a context label.
        sections = new SectionLoader("IncidentDetail", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            (ex, ctx) => UiErrors.Report(ex, ctx));
    }

    /// <summary>
    /// Picks one of three states: header not settled shows the skeleton, settled with no incident
    /// shows not-found, otherwise the full page. Each render method uses its own fixed band of
    /// sequence numbers (0–9 here, 100s header, 160s tabs, 200s summary, 300s timeline, 350s–590s
    /// cards, 700s dialogs). Blazor diffs by these literals, so they must stay constant per call
    /// site.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // The browser tab title is fixed and does not include the incident number.
        b.OpenComponent<PageTitle>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Incident — Cyrerix")));
        b.CloseComponent();

        // incidentLoaded is set by the header section's settle callback in Reload, so this branch
        // covers the first load.
        if (!incidentLoaded)
        {
            b.OpenComponent<Breadcrumb>(3);
            b.AddComponentParameter(4, "Items", Crumbs);
            b.CloseComponent();
            b.AddMarkupContent(5, LoadingMarkup);
            return;
        }

        // Not-found gets its own breadcrumb ending in "Not Found" instead of using Crumbs.
        if (detail is null)
        {
            b.OpenComponent<Breadcrumb>(6);
            b.AddComponentParameter(7, "Items", new List<BreadcrumbItem> { new("Dashboard", "/"), new("All Incidents", "/incidents"), new("Not Found") });
            b.CloseComponent();
            b.AddMarkupContent(8, NotFoundMarkup);
            return;
        }

        b.OpenComponent<Breadcrumb>(9);
        b.AddComponentParameter(10, "Items", Crumbs);
        b.CloseComponent();
        RenderHeader(b, detail);
        RenderTabs(b);
        // Only the active tab's panel is in the tree. Switching tabs rebuilds the other panel from
        // the current state; nothing is fetched.
        if (_tab == IncTab.Summary) RenderSummary(b, detail);
        else RenderTimeline(b, detail);
        // The dialogs render after the page content and are driven purely by the flags, so closing
        // one is just clearing its flag.
        if (_confirmResolve) RenderResolveConfirm(b, detail);
        if (_noteModalOpen) RenderNoteModal(b);
    }

    /// <summary>
    /// Builds the header row: back button, domain icon tinted by DomainColor, title with status,
    /// sources, severity and confidence badges, the source link line, and the Resolve button.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder b, IncidentDetailModel d)
    {
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "d-flex align-items-center gap-3 mb-4");

        b.OpenComponent<IconButton>(102);
        b.AddComponentParameter(103, "Icon", "bi-arrow-left");
        b.AddComponentParameter(104, "Label", "Back");
        b.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.CloseComponent();

        b.OpenElement(106, "div");
        b.AddAttribute(107, "class", "icon-box icon-box-lg icon-box-circle icon-box-raised");
        b.AddAttribute(108, "aria-hidden", "true");
        b.OpenElement(109, "i");
        b.AddAttribute(110, "class", "bi " + DisplayHelpers.DomainIcon(d.EventDomain));
        b.AddAttribute(111, "style", "font-size:1.2rem;color:" + DomainColor(d.EventDomain) + ";");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(112, "div");
        b.AddAttribute(113, "class", "flex-grow-1");
        b.OpenElement(114, "div");
        b.AddAttribute(115, "class", "d-flex align-items-center gap-2 flex-wrap");
        b.OpenElement(116, "h4");
        b.AddAttribute(117, "class", "page-title mb-0");
        // A blank or whitespace-only Title falls back to the rule name.
        b.AddContent(118, string.IsNullOrWhiteSpace(d.Title) ? d.RuleName : d.Title);
        b.CloseElement();
        b.OpenComponent<StatusBadge>(119);
        b.AddComponentParameter(120, "Incident", (IncidentStatus?)d.Status);
        b.CloseComponent();
        // The sources badge appears only when more than one distinct sensor or person contributed;
        // a single-source incident shows none.
        if (d.DistinctSourceCount > 1)
        {
            b.OpenElement(121, "span");
            b.AddAttribute(122, "class", "status-badge badge-gray");
            b.AddAttribute(123, "title", "Distinct sensors or people that contributed to this incident");
            b.AddMarkupContent(124, "<i class=\"bi bi-broadcast\" aria-hidden=\"true\"></i>");
            b.AddContent(125, d.DistinctSourceCount);
            b.AddContent(126, " sources");
            b.CloseElement();
        }
        b.OpenComponent<SeverityBadge>(127);
        b.AddComponentParameter(128, "Incident", (IncidentSeverity?)d.Severity);
        b.CloseComponent();
        // Person incidents carry no confidence badge. For other incidents
        // DisplayHelpers.Confidence supplies the label, CSS class and tooltip as one tuple.
        if (!d.IsPersonIncident)
        {
            var (label, cls, tip) = DisplayHelpers.Confidence(d.Confidence);
            b.OpenElement(129, "span");
            b.AddAttribute(130, "class", "badge-sev " + cls);
            b.AddAttribute(131, "title", tip);
            b.AddMarkupContent(132, "<span class=\"visually-hidden\">Confidence </span>");
            b.AddContent(133, label);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(134, "div");
        b.AddAttribute(135, "class", "text-muted small mt-1");
        // The source link goes to /people/{id} for person incidents and /places/{id} otherwise.
        // Only the place branch appends the sensor name, and only when it is non-empty.
        if (d.IsPersonIncident)
        {
            b.AddMarkupContent(136, "<i class=\"bi bi-person-badge me-1\" aria-hidden=\"true\"></i>\n");
            b.OpenElement(137, "a");
            b.AddAttribute(138, "href", "/people/" + d.SourceId);
            b.AddAttribute(139, "style", "color:var(--text-muted); text-decoration:none;");
            b.AddContent(140, d.SourceName);
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(141, "<i class=\"bi bi-building me-1\" aria-hidden=\"true\"></i>\n");
            b.OpenElement(142, "a");
            b.AddAttribute(143, "href", "/places/" + d.SourceId);
            b.AddAttribute(144, "style", "color:var(--text-muted); text-decoration:none;");
            b.AddContent(145, d.SourceName);
            b.CloseElement();
            if (!string.IsNullOrEmpty(d.SensorName))
            {
                b.AddMarkupContent(146, "<span class=\"mx-1\" aria-hidden=\"true\">·</span><i class=\"bi bi-cpu me-1\" aria-hidden=\"true\"></i>");
                b.AddContent(147, d.SensorName);
            }
        }
        b.CloseElement();
        b.CloseElement();

        // Resolve is offered only while the incident is Ongoing. After a resolve, the reload
        // changes Status and the button goes away.
        if (d.Status == IncidentStatus.Ongoing)
        {
            b.OpenElement(148, "button");
            b.AddAttribute(149, "type", "button");
            b.AddAttribute(150, "class", "btn-ghost");
            b.AddAttribute(151, "style", "font-size:var(--fs-sm);");
            // An EventCallback created with this component as receiver re-renders it after the
            // lambda runs, which is how setting the flag makes the dialog appear.
            b.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmResolve = true));
            b.AddMarkupContent(153, "<i class=\"bi bi-check-lg me-1\" aria-hidden=\"true\"></i>Resolve");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The tab buttons' ids (inc-tab-summary, inc-tab-timeline) pair with the panels'
    /// aria-labelledby, and their aria-controls point at the panel ids.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder b)
    {
        b.OpenElement(160, "div");
        b.AddAttribute(161, "class", "tab-scroll d-flex mb-3");
        b.AddAttribute(162, "role", "tablist");
        b.AddAttribute(163, "aria-label", "Incident sections");
        b.AddAttribute(164, "style", "border-bottom:1px solid var(--border);");
        RenderTab(b, 165, IncTab.Summary, "summary", "bi-card-text", "Summary");
        RenderTab(b, 166, IncTab.Timeline, "timeline", "bi-clock-history", "Timeline");
        b.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives each tab its own sequence-number scope, so both calls can reuse 0–8 inside
    /// without clashing in the diff. The onclick lambda captures the tab argument, so each button
    /// selects its own tab.
    /// </summary>
    private void RenderTab(RenderTreeBuilder b, int seq, IncTab tab, string key, string icon, string label)
    {
        var active = _tab == tab;
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "role", "tab");
        b.AddAttribute(3, "id", "inc-tab-" + key);
        b.AddAttribute(4, "aria-controls", "inc-panel-" + key);
        b.AddAttribute(5, "class", "tab-btn " + (active ? "active" : ""));
        b.AddAttribute(6, "aria-selected", active ? "true" : "false");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        b.AddMarkupContent(8, $"<i class=\"bi {icon}\" aria-hidden=\"true\"></i> {label}");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns raw heading markup for AddMarkupContent. Every caller here passes a literal title
    /// and, for the timeline header, a different margin class.
    /// </summary>
    private static string SectionHeading(string title, string margin = "mb-3") =>
        $"<h5 class=\"text-muted small fw-semibold {margin}\" style=\"text-transform:uppercase;letter-spacing:0.05em;font-size:var(--fs-xs);\">{title}</h5>";

    /// <summary>
    /// Renders a two-panel row (8 and 4 columns at md and above) with the incident fields and the
    /// times, followed by the external-reference panel.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder b, IncidentDetailModel d)
    {
        b.OpenElement(200, "div");
        b.AddAttribute(201, "id", "inc-panel-summary");
        b.AddAttribute(202, "role", "tabpanel");
        b.AddAttribute(203, "aria-labelledby", "inc-tab-summary");

        b.OpenElement(204, "div");
        b.AddAttribute(205, "class", "row g-3 mb-4");

        b.OpenElement(206, "div");
        b.AddAttribute(207, "class", "col-12 col-md-8");
        b.OpenElement(208, "div");
        b.AddAttribute(209, "class", "panel h-100");
        b.AddMarkupContent(210, SectionHeading("Incident Details"));
        b.OpenElement(211, "div");
        b.AddAttribute(212, "class", "row g-2");

        b.OpenElement(213, "div");
        b.AddAttribute(214, "class", "col-6 col-sm-3");
        b.AddMarkupContent(215, "<div class=\"text-muted x-small mb-1\">Domain</div>");
        b.OpenElement(216, "div");
        b.AddAttribute(217, "style", FieldValueStyle);
        b.OpenElement(218, "i");
        b.AddAttribute(219, "class", "bi " + DisplayHelpers.DomainIcon(d.EventDomain) + " me-1");
        b.AddAttribute(220, "style", "color:" + DomainColor(d.EventDomain) + ";");
        b.AddAttribute(221, "aria-hidden", "true");
        b.CloseElement();
        b.AddMarkupContent(222, " ");
        // Shows a dash when the domain is null or empty; the icon and colour helpers still get the
        // raw value.
        b.AddContent(223, string.IsNullOrEmpty(d.EventDomain) ? "—" : d.EventDomain);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(224, "div");
        b.AddAttribute(225, "class", "col-6 col-sm-3");
        b.AddMarkupContent(226, "<div class=\"text-muted x-small mb-1\">Events Grouped</div>");
        b.OpenElement(227, "div");
        b.AddAttribute(228, "style", FieldValueStyle);
        b.AddContent(229, d.EventCount);
        b.CloseElement();
        b.CloseElement();

        // Trigger value is printed with four significant digits plus its unit, for example
        // 0.123456 becomes 0.1235 and 123456 becomes 1.235E+05.
        if (d.TriggerValue.HasValue)
        {
            b.OpenElement(230, "div");
            b.AddAttribute(231, "class", "col-6 col-sm-3");
            b.AddMarkupContent(232, "<div class=\"text-muted x-small mb-1\">Trigger Value</div>");
            b.OpenElement(233, "div");
            b.AddAttribute(234, "style", FieldValueStyle);
            b.AddContent(235, $"{d.TriggerValue.Value:G4} {d.TriggerUnit}");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(236, "div");
        b.AddAttribute(237, "class", "col-6 col-sm-3");
        b.AddMarkupContent(238, "<div class=\"text-muted x-small mb-1\">Duration</div>");
        b.OpenElement(239, "div");
        b.AddAttribute(240, "style", FieldValueStyle);
        // For an ongoing incident the duration runs to the current time, so it only advances when
        // something re-renders the page, such as a reload.
        b.AddContent(241, DisplayHelpers.FormatDuration(IncidentSpan(d)));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(242, "div");
        b.AddAttribute(243, "class", "col-12 col-md-4");
        b.OpenElement(244, "div");
        b.AddAttribute(245, "class", "panel h-100");
        b.AddMarkupContent(246, SectionHeading("Times"));
        b.OpenElement(247, "div");
        b.AddAttribute(248, "class", "d-flex flex-column gap-2");

        b.OpenElement(249, "div");
        b.AddMarkupContent(250, "<div class=\"text-muted x-small mb-0\">Triggered</div>");
        b.OpenElement(251, "time");
        b.AddAttribute(252, "style", TimesTimeStyle);
        // The machine-readable datetime uses the round-trip "o" format, while the visible text
        // goes through DisplayHelpers.Timestamp with the tenant clock.
        b.AddAttribute(253, "datetime", d.TriggeredAt.ToString("o"));
        b.AddContent(254, DisplayHelpers.Timestamp(d.TriggeredAt, Clock));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(255, "div");
        b.AddMarkupContent(256, "<div class=\"text-muted x-small mb-0\">Last Event</div>");
        b.OpenElement(257, "time");
        b.AddAttribute(258, "style", TimesTimeStyle);
        b.AddAttribute(259, "datetime", d.LastEventAt.ToString("o"));
        b.AddContent(260, DisplayHelpers.Timestamp(d.LastEventAt, Clock));
        b.CloseElement();
        b.CloseElement();

        // The Resolved row and the optional resolver label appear only when ResolvedAt has a
        // value.
        if (d.ResolvedAt.HasValue)
        {
            b.OpenElement(261, "div");
            b.AddMarkupContent(262, "<div class=\"text-muted x-small mb-0\">Resolved</div>");
            b.OpenElement(263, "time");
            b.AddAttribute(264, "style", "font-size:var(--fs-sm); color:var(--success);");
            b.AddAttribute(265, "datetime", d.ResolvedAt.Value.ToString("o"));
            b.AddContent(266, DisplayHelpers.Timestamp(d.ResolvedAt.Value, Clock));
            b.CloseElement();
            if (!string.IsNullOrEmpty(d.ResolvedByLabel))
            {
                b.OpenElement(267, "div");
                b.AddAttribute(268, "class", "text-muted x-small");
                b.AddContent(269, d.ResolvedByLabel);
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(270, "div");
        b.AddAttribute(271, "class", "panel mb-4");
        b.AddMarkupContent(272, SectionHeading("External Reference"));
        b.AddMarkupContent(273, "<label class=\"field-label\" for=\"inc-ext-ref\">Reference <span class=\"text-muted\">(optional)</span></label>");
        b.OpenElement(274, "div");
        b.AddAttribute(275, "class", "d-flex align-items-center gap-2");
        b.OpenElement(276, "input");
        b.AddAttribute(277, "id", "inc-ext-ref");
        b.AddAttribute(278, "class", "field-input");
        b.AddAttribute(279, "style", "flex:1; max-width:400px;");
        b.AddAttribute(280, "placeholder", "e.g. ticket number or case ID");
        b.AddAttribute(281, "aria-describedby", "inc-ext-ref-help");
        // Hand-written equivalent of binding on input: the value is formatted from _extRef and
        // every keystroke writes back through the binder. SetUpdatesAttributeName tells the
        // renderer the element updates value itself, so diffs do not reset the caret.
        b.AddAttribute(282, "value", BindConverter.FormatValue(_extRef));
        b.AddAttribute(283, "oninput", EventCallback.Factory.CreateBinder(this, v => _extRef = v, _extRef));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(284, "button");
        b.AddAttribute(285, "type", "button");
        b.AddAttribute(286, "class", "btn-ghost");
        b.AddAttribute(287, "style", "font-size:var(--fs-sm);");
        b.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveExtRef));
        // Blazor omits a boolean attribute set to false, so the button is only disabled while a
        // save is in progress.
        b.AddAttribute(289, "disabled", _extRefSaving);
        b.AddMarkupContent(290, _extRefSaving ? "<span>Saving…</span>" : "<span>Save</span>");
        b.CloseElement();
        // The confirmation is shown briefly; SaveExtRef clears the flag after its delay.
        if (_extRefSaved)
        {
            b.AddMarkupContent(291, "<span style=\"font-size:var(--fs-xs); color:var(--success);\" role=\"status\"><i class=\"bi bi-check-lg me-1\" aria-hidden=\"true\"></i>Saved</span>");
        }
        b.CloseElement();
        b.AddMarkupContent(292, "<div class=\"field-help\" id=\"inc-ext-ref-help\">Links this incident to a ticket or case in another system.</div>");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Renders the timeline panel. aria-busy stays true and a skeleton shows until both legs
    /// settle, then come the legend, the rail and one row per merged entry. The Add Note button
    /// renders in every state, including while loading.
    /// </summary>
    private void RenderTimeline(RenderTreeBuilder b, IncidentDetailModel d)
    {
        b.OpenElement(300, "div");
        b.AddAttribute(301, "class", "panel");
        b.AddAttribute(302, "id", "inc-panel-timeline");
        b.AddAttribute(303, "role", "tabpanel");
        b.AddAttribute(304, "aria-labelledby", "inc-tab-timeline");
        b.AddAttribute(305, "aria-busy", TimelineReady ? "false" : "true");

        b.OpenElement(306, "div");
        b.AddAttribute(307, "class", "d-flex align-items-center justify-content-between mb-4");
        b.OpenElement(308, "div");
        b.AddMarkupContent(309, SectionHeading("Timeline", "mb-0"));
        // The count line appears only once both legs have settled and there is at least one event
        // or note. With a truncated timeline it reads "Newest N events", otherwise for example "3
        // event(s) · 2 note(s)".
        if (TimelineReady && (timeline.Count > 0 || notes.Count > 0))
        {
            var events = TimelineTruncated ? $"Newest {timeline.Count} events" : $"{timeline.Count} event(s)";
            b.OpenElement(310, "div");
            b.AddAttribute(311, "class", "text-muted x-small mt-1");
            b.AddContent(312, $"{events} · {notes.Count} note(s)");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        if (!TimelineReady)
        {
            b.OpenElement(313, "div");
            b.AddAttribute(314, "role", "status");
            b.AddMarkupContent(315, "<span class=\"visually-hidden\">Loading…</span>");
            // Four skeleton rows whose label widths step up as 25%, 35%, 45% and 55%. Reusing the
            // same sequence numbers inside a loop is allowed because the rows are structurally
            // identical.
            for (var i = 0; i < 4; i++)
            {
                b.OpenElement(316, "div");
                b.AddAttribute(317, "class", "mb-4");
                b.AddAttribute(318, "aria-hidden", "true");
                b.OpenElement(319, "span");
                b.AddAttribute(320, "class", "skeleton skeleton-text mb-2");
                b.AddAttribute(321, "style", $"width:{25 + i * 10}%;");
                b.CloseElement();
                b.AddMarkupContent(322, "<span class=\"skeleton\" style=\"width:100%; height:2.75rem;\"></span>");
                b.CloseElement();
            }
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(323, TimelineLegendMarkup);
            b.OpenElement(324, "div");
            b.AddAttribute(325, "style", "position:relative; padding:0.25rem 0 0.5rem;");
            b.AddMarkupContent(326, TimelineRailMarkup);
            // The last entry gets no bottom margin, so the panel does not end with extra space.
            for (var n = 0; n < _tlEntries.Count; n++)
                RenderTimelineEntry(b, d, _tlEntries[n], n == _tlEntries.Count - 1);
            b.CloseElement();
        }

        b.OpenElement(327, "div");
        b.AddAttribute(328, "style", "margin-top:1.75rem;padding-top:1.25rem;border-top:1px solid var(--border);");
        b.OpenElement(329, "button");
        b.AddAttribute(330, "type", "button");
        b.AddAttribute(331, "class", "btn-ghost");
        b.AddAttribute(332, "style", "font-size:var(--fs-sm);");
        // Called with no arguments, so the modal opens as a plain incident note with no event
        // anchor, no parent and no context line.
        b.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNoteModal()));
        b.AddMarkupContent(334, "<i class=\"bi bi-pencil-square me-1\" aria-hidden=\"true\"></i>Add Note");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Lays an entry out on a three-column grid: the left cell holds created, note and resolution
    /// cards, the centre holds the dot, and the right holds event cards. The Kind decides which
    /// list Index points into, and any kind other than Note, Resolution or Event draws the
    /// incident-created card.
    /// </summary>
    private void RenderTimelineEntry(RenderTreeBuilder b, IncidentDetailModel d, IncidentTimelineEntry entry, bool last)
    {
        var (color, size, glow) = DotStyle(entry);

        b.OpenElement(350, "div");
        b.AddAttribute(351, "style", "display:grid;grid-template-columns:minmax(0,1fr) 28px minmax(0,1fr);margin-bottom:" + (last ? "0" : "1.25rem") + ";");

        b.OpenElement(352, "div");
        b.AddAttribute(353, "style", "padding-right:1.25rem;display:flex;flex-direction:column;align-items:flex-end;");
        if (entry.Kind == IncidentTimelineKind.Note) RenderNoteCard(b, notes.Unanchored[entry.Index]);
        else if (entry.Kind == IncidentTimelineKind.Resolution) RenderResolutionCard(b, notes.Resolutions[entry.Index]);
        else if (entry.Kind != IncidentTimelineKind.Event) RenderCreatedCard(b, d);
        b.CloseElement();

        b.OpenElement(354, "div");
        b.AddAttribute(355, "style", "display:flex;justify-content:center;padding-top:0.22rem;position:relative;z-index:1;");
        b.AddAttribute(356, "aria-hidden", "true");
        b.OpenElement(357, "div");
        b.AddAttribute(358, "style", $"width:{size};height:{size};border-radius:50%;background:{color};border:2px solid var(--bg-panel);flex-shrink:0;{glow}");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(359, "div");
        b.AddAttribute(360, "style", "padding-left:1.25rem;");
        if (entry.Kind == IncidentTimelineKind.Event) RenderEventCard(b, timeline[entry.Index]);
        b.CloseElement();

        b.CloseElement();
    }

    // Dot colour, size and glow for a timeline entry; the incident-created marker is the fallback.
    private (string color, string size, string glow) DotStyle(IncidentTimelineEntry entry)
    {
        // Example: an Alarm event gets a 14px danger-coloured dot with a glow ring, while a
        // Restore event gets a plain 10px success-coloured dot.
        switch (entry.Kind)
        {
            case IncidentTimelineKind.Event:
                var nature = timeline[entry.Index].Nature;
                var color = NatureDotColor(nature);
                return nature == EventNature.Alarm ? (color, "14px", Glow(color)) : (color, "10px", "");
            case IncidentTimelineKind.Resolution:
                return ("var(--success)", "14px", Glow("var(--success)"));
            case IncidentTimelineKind.Note:
                return ("var(--accent)", "10px", "");
            default:
                return ("var(--offline)", "12px", "");
        }
    }

    /// <summary>
    /// A 3px ring of the given colour mixed at 27% with transparent, used to make alarm and
    /// resolution dots stand out.
    /// </summary>
    private static string Glow(string color) => "box-shadow:0 0 0 3px color-mix(in srgb, " + color + " 27%, transparent);";

    /// <summary>
    /// Keeps at most 40 characters: a 50-character body becomes its first 40 characters plus "…",
    /// and a body of 40 or fewer is returned unchanged.
    /// </summary>
    private static string Excerpt(string body) => body.Length > 40 ? body.Substring(0, 40) + "…" : body;

    /// <summary>
    /// Marker for the incident's start, showing the rule name and TriggeredAt, aligned to the right
    /// so it sits against the rail.
    /// </summary>
    private void RenderCreatedCard(RenderTreeBuilder b, IncidentDetailModel d)
    {
        b.OpenElement(400, "div");
        b.AddAttribute(401, "style", "background:color-mix(in srgb, var(--offline) 7%, transparent);border:1px solid color-mix(in srgb, var(--offline) 22%, transparent);border-radius:6px;padding:0.5rem 0.85rem;text-align:right;min-width:0;");
        b.AddMarkupContent(402, "<div style=\"font-size:var(--fs-xs);font-weight:600;color:var(--text-muted);margin-bottom:0.15rem;\"><i class=\"bi bi-flag-fill me-1\" aria-hidden=\"true\"></i>Incident Created</div>");
        b.OpenElement(403, "div");
        b.AddAttribute(404, "style", "font-size:var(--fs-xs);color:var(--text-muted);");
        b.AddContent(405, d.RuleName);
        b.CloseElement();
        b.OpenElement(406, "time");
        b.AddAttribute(407, "style", MarkerTimeStyle);
        b.AddAttribute(408, "datetime", d.TriggeredAt.ToString("o"));
        b.AddContent(409, DisplayHelpers.Timestamp(d.TriggeredAt, Clock));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders an unanchored note with its replies underneath, indented against a right-hand border
    /// that mirrors the event side. Reply cards have no reply button of their own, so only
    /// top-level notes can be replied to from here.
    /// </summary>
    private void RenderNoteCard(RenderTreeBuilder b, IncidentNote note)
    {
        var replies = notes.RepliesTo(note.Id);

        b.OpenElement(420, "div");
        b.AddAttribute(421, "style", "min-width:0;width:100%;");
        b.OpenElement(422, "div");
        b.AddAttribute(423, "style", "background:var(--bg-raised);border:1px solid var(--border);border-radius:6px;padding:0.6rem 0.85rem;text-align:left;");
        b.OpenElement(424, "div");
        b.AddAttribute(425, "class", "d-flex align-items-start justify-content-between gap-2");
        b.OpenElement(426, "div");
        b.AddAttribute(427, "style", "min-width:0;flex:1;");
        b.OpenElement(428, "div");
        b.AddAttribute(429, "class", "d-flex align-items-center gap-1 flex-wrap mb-1");
        b.AddMarkupContent(430, "<i class=\"bi bi-pencil-square\" style=\"color:var(--accent-text);font-size:var(--fs-xs);\" aria-hidden=\"true\"></i>\n<span style=\"font-size:var(--fs-xs);font-weight:600;color:var(--accent-text);\">Operator Note</span>\n");
        b.OpenElement(431, "span");
        b.AddAttribute(432, "class", "text-muted x-small");
        b.AddContent(433, "· " + note.AuthorName);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(434, "div");
        b.AddAttribute(435, "style", NoteBodyStyle);
        b.AddContent(436, note.Body);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(437, "div");
        b.AddAttribute(438, "class", "d-flex flex-column align-items-end gap-1");
        b.AddAttribute(439, "style", "flex-shrink:0;");
        b.OpenElement(440, "time");
        b.AddAttribute(441, "style", NoteTimeStyle);
        b.AddAttribute(442, "datetime", note.CreatedAt.ToString("o"));
        b.AddContent(443, DisplayHelpers.Timestamp(note.CreatedAt, Clock));
        b.CloseElement();
        b.OpenComponent<IconButton>(444);
        b.AddComponentParameter(445, "Icon", "bi-reply");
        b.AddComponentParameter(446, "Plain", true);
        b.AddComponentParameter(447, "Label", "Reply to note by " + note.AuthorName);
        // Opens a reply with the note's id as parent and a 40-character excerpt as context. The
        // closure captures this note, so each button replies to its own note.
        b.AddComponentParameter(448, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNoteModal(null, note.Id, Excerpt(note.Body))));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (replies.Count > 0)
        {
            b.OpenElement(449, "div");
            b.AddAttribute(450, "style", "margin-top:0.4rem;border-right:2px solid var(--border);padding-right:0.65rem;padding-left:0;display:flex;flex-direction:column;gap:0.35rem;align-items:flex-end;");
            foreach (var reply in replies)
            {
                b.OpenElement(451, "div");
                b.AddAttribute(452, "style", "background:var(--bg-raised);border:1px solid var(--border);border-radius:5px;padding:0.45rem 0.7rem;width:100%;text-align:left;");
                b.OpenElement(453, "div");
                b.AddAttribute(454, "class", "d-flex align-items-start justify-content-between gap-2");
                b.OpenElement(455, "div");
                b.AddAttribute(456, "style", "min-width:0;flex:1;");
                b.OpenElement(457, "div");
                b.AddAttribute(458, "class", "d-flex align-items-center gap-1 mb-1");
                b.AddMarkupContent(459, "<i class=\"bi bi-reply-fill\" style=\"color:var(--text-muted);font-size:var(--fs-xs);\" aria-hidden=\"true\"></i>\n");
                b.OpenElement(460, "span");
                b.AddAttribute(461, "style", "font-size:var(--fs-xs);font-weight:600;color:var(--text-muted);");
                b.AddContent(462, reply.AuthorName);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(463, "div");
                b.AddAttribute(464, "style", NoteBodyStyle);
                b.AddContent(465, reply.Body);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(466, "div");
                b.AddAttribute(467, "style", "flex-shrink:0;text-align:right;");
                b.OpenElement(468, "time");
                b.AddAttribute(469, "style", NoteTimeStyle);
                b.AddAttribute(470, "datetime", reply.CreatedAt.ToString("o"));
                b.AddContent(471, DisplayHelpers.Timestamp(reply.CreatedAt, Clock));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Marker for a recorded resolution. It shows the author and, when not blank, the note body,
    /// and uses the same right-aligned style as the created marker.
    /// </summary>
    private void RenderResolutionCard(RenderTreeBuilder b, IncidentNote resolution)
    {
        b.OpenElement(480, "div");
        b.AddAttribute(481, "style", "background:color-mix(in srgb, var(--success) 6%, transparent);border:1px solid color-mix(in srgb, var(--success) 28%, transparent);border-radius:6px;padding:0.5rem 0.85rem;text-align:right;min-width:0;");
        b.AddMarkupContent(482, "<div style=\"font-size:var(--fs-xs);font-weight:600;color:var(--success);margin-bottom:0.15rem;\"><i class=\"bi bi-check-circle-fill me-1\" aria-hidden=\"true\"></i>Incident Resolved</div>");
        b.OpenElement(483, "div");
        b.AddAttribute(484, "style", "font-size:var(--fs-xs);color:var(--text-muted);");
        b.AddContent(485, "by " + resolution.AuthorName);
        b.CloseElement();
        if (!string.IsNullOrWhiteSpace(resolution.Body))
        {
            b.OpenElement(486, "div");
            b.AddAttribute(487, "style", "font-size:var(--fs-xs);color:var(--text-primary);margin-top:0.2rem;");
            b.AddContent(488, resolution.Body);
            b.CloseElement();
        }
        b.OpenElement(489, "time");
        b.AddAttribute(490, "style", MarkerTimeStyle);
        b.AddAttribute(491, "datetime", resolution.CreatedAt.ToString("o"));
        b.AddContent(492, DisplayHelpers.Timestamp(resolution.CreatedAt, Clock));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders one event: type, category, a nature badge where one exists, and the source, value,
    /// coordinates and protocol each only when present. An alarm gets a border tinted with its
    /// nature colour. Notes anchored to the event follow, each with its replies.
    /// </summary>
    private void RenderEventCard(RenderTreeBuilder b, NormalizedEvent ev)
    {
        var isAlarm = ev.Nature == EventNature.Alarm;
        var color = NatureDotColor(ev.Nature);
        var eventNotes = notes.OnEvent(ev.Id);
        var border = isAlarm ? "color-mix(in srgb, " + color + " 33%, transparent)" : "var(--border)";

        b.OpenElement(500, "div");
        b.OpenElement(501, "div");
        b.AddAttribute(502, "style", "background:var(--bg-raised);border:1px solid " + border + ";border-radius:6px;padding:0.6rem 0.85rem;");
        b.OpenElement(503, "div");
        b.AddAttribute(504, "class", "d-flex align-items-start justify-content-between gap-2");
        b.OpenElement(505, "div");
        b.AddAttribute(506, "style", "min-width:0;");

        b.OpenElement(507, "div");
        b.AddAttribute(508, "class", "d-flex align-items-center gap-2 flex-wrap mb-1");
        b.OpenElement(509, "span");
        b.AddAttribute(510, "style", "font-size:var(--fs-sm);font-weight:600;color:var(--text-primary);");
        b.AddContent(511, ev.EventType);
        b.CloseElement();
        b.OpenElement(512, "span");
        b.AddAttribute(513, "class", "text-muted x-small");
        b.AddContent(514, ev.Category);
        b.CloseElement();
        // NatureBadge returns an empty label for natures it does not list, which is how those
        // events end up with no badge.
        var (cls, label) = NatureBadge(ev.Nature);
        if (label.Length > 0)
        {
            b.OpenElement(515, "span");
            b.AddAttribute(516, "class", "badge-sev " + cls);
            b.AddContent(517, label);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(518, "div");
        b.AddAttribute(519, "class", "d-flex align-items-center gap-3 flex-wrap");
        if (!string.IsNullOrEmpty(ev.SourceName))
        {
            b.OpenElement(520, "span");
            b.AddAttribute(521, "class", "text-muted x-small");
            b.AddMarkupContent(522, "<i class=\"bi bi-cpu me-1\" aria-hidden=\"true\"></i>");
            b.AddContent(523, ev.SourceName);
            b.CloseElement();
        }
        if (ev.NumericValue.HasValue)
        {
            b.OpenElement(524, "span");
            b.AddAttribute(525, "class", "text-muted x-small");
            b.AddMarkupContent(526, "<i class=\"bi bi-bar-chart me-1\" aria-hidden=\"true\"></i>");
            // The value is formatted with the sensor's type looked up in SensorCache. A null
            // SensorId is looked up as 0, and a missing sensor passes a null type.
            b.AddContent(527, DisplayHelpers.EventValue(ev, SensorCache.GetById(ev.SensorId.GetValueOrDefault())?.Type));
            b.CloseElement();
        }
        if (ev.Latitude.HasValue && ev.Longitude.HasValue)
        {
            b.OpenElement(528, "span");
            b.AddAttribute(529, "class", "text-muted x-small");
            b.AddAttribute(530, "style", "font-family:var(--font-mono);");
            b.AddMarkupContent(531, "<i class=\"bi bi-geo-alt me-1\" aria-hidden=\"true\"></i>");
            // Coordinates use four decimals, for example 51.50735 prints as 51.5074.
            b.AddContent(532, $"{ev.Latitude.Value:F4}, {ev.Longitude.Value:F4}");
            b.CloseElement();
        }
        if (!string.IsNullOrEmpty(ev.Protocol))
        {
            b.OpenElement(533, "span");
            b.AddAttribute(534, "class", "text-muted x-small");
            b.AddMarkupContent(535, "<i class=\"bi bi-plug me-1\" aria-hidden=\"true\"></i>");
            b.AddContent(536, ev.Protocol);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(537, "div");
        b.AddAttribute(538, "class", "d-flex align-items-start gap-1");
        b.AddAttribute(539, "style", "flex-shrink:0;");
        b.OpenElement(540, "time");
        b.AddAttribute(541, "style", NoteTimeStyle);
        b.AddAttribute(542, "datetime", ev.Timestamp.ToString("o"));
        b.AddContent(543, DisplayHelpers.Timestamp(ev.Timestamp, Clock));
        b.CloseElement();
        b.OpenComponent<IconButton>(544);
        b.AddComponentParameter(545, "Icon", "bi-pencil-square");
        b.AddComponentParameter(546, "Plain", true);
        b.AddComponentParameter(547, "Label", "Add note to event " + ev.EventType);
        // Opens the composer anchored to this event, with the event type as context, so the saved
        // note comes back through notes.OnEvent for this event.
        b.AddComponentParameter(548, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNoteModal(ev.Id, null, ev.EventType)));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (eventNotes.Count > 0)
        {
            b.OpenElement(549, "div");
            b.AddAttribute(550, "style", "margin-top:0.4rem;border-left:2px solid var(--border-light);padding-left:0.75rem;display:flex;flex-direction:column;gap:0.35rem;");
            foreach (var note in eventNotes)
            {
                // Replies are looked up per event note, giving the same one-level thread shape as
                // unanchored notes.
                var replies = notes.RepliesTo(note.Id);
                b.OpenElement(551, "div");
                b.OpenElement(552, "div");
                b.AddAttribute(553, "style", "background:var(--bg-raised);border:1px solid var(--border);border-radius:5px;padding:0.45rem 0.7rem;");
                b.OpenElement(554, "div");
                b.AddAttribute(555, "class", "d-flex align-items-start justify-content-between gap-2");
                b.OpenElement(556, "div");
                b.AddAttribute(557, "style", "min-width:0;flex:1;");
                b.OpenElement(558, "div");
                b.AddAttribute(559, "class", "d-flex align-items-center gap-1 flex-wrap mb-1");
                b.AddMarkupContent(560, "<i class=\"bi bi-pencil-square\" style=\"color:var(--accent-text);font-size:var(--fs-xs);\" aria-hidden=\"true\"></i>\n<span style=\"font-size:var(--fs-xs);font-weight:600;color:var(--accent-text);\">Note</span>\n");
                b.OpenElement(561, "span");
                b.AddAttribute(562, "class", "text-muted x-small");
                b.AddContent(563, "· " + note.AuthorName);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(564, "div");
                b.AddAttribute(565, "style", NoteBodyStyle);
                b.AddContent(566, note.Body);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(567, "div");
                b.AddAttribute(568, "class", "d-flex flex-column align-items-end gap-1");
                b.AddAttribute(569, "style", "flex-shrink:0;");
                b.OpenElement(570, "time");
                b.AddAttribute(571, "style", NoteTimeStyle);
                b.AddAttribute(572, "datetime", note.CreatedAt.ToString("o"));
                b.AddContent(573, DisplayHelpers.Timestamp(note.CreatedAt, Clock));
                b.CloseElement();
                b.OpenComponent<IconButton>(574);
                b.AddComponentParameter(575, "Icon", "bi-reply");
                b.AddComponentParameter(576, "Plain", true);
                b.AddComponentParameter(577, "Label", "Reply to note by " + note.AuthorName);
                b.AddComponentParameter(578, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNoteModal(null, note.Id, Excerpt(note.Body))));
                b.CloseComponent();
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                if (replies.Count > 0)
                {
                    b.OpenElement(579, "div");
                    b.AddAttribute(580, "style", "margin-top:0.3rem;margin-left:0.75rem;border-left:2px solid var(--border);padding-left:0.6rem;display:flex;flex-direction:column;gap:0.3rem;");
                    foreach (var reply in replies)
                    {
                        b.OpenElement(581, "div");
                        b.AddAttribute(582, "style", "background:var(--bg-raised);border:1px solid var(--border);border-radius:5px;padding:0.4rem 0.65rem;");
                        b.OpenElement(583, "div");
                        b.AddAttribute(584, "class", "d-flex align-items-start justify-content-between gap-2");
                        b.OpenElement(585, "div");
                        b.AddAttribute(586, "style", "min-width:0;flex:1;");
                        b.OpenElement(587, "div");
                        b.AddAttribute(588, "class", "d-flex align-items-center gap-1 mb-1");
                        b.AddMarkupContent(589, "<i class=\"bi bi-reply-fill\" style=\"color:var(--text-muted);font-size:var(--fs-xs);\" aria-hidden=\"true\"></i>\n");
                        b.OpenElement(590, "span");
                        b.AddAttribute(591, "style", "font-size:var(--fs-xs);font-weight:600;color:var(--text-muted);");
                        b.AddContent(592, reply.AuthorName);
                        b.CloseElement();
                        b.CloseElement();
                        b.OpenElement(593, "div");
                        b.AddAttribute(594, "style", NoteBodyStyle);
                        b.AddContent(595, reply.Body);
                        b.CloseElement();
                        b.CloseElement();
                        b.OpenElement(596, "time");
                        b.AddAttribute(597, "style", NoteTimeStyle + "flex-shrink:0;");
                        b.AddAttribute(598, "datetime", reply.CreatedAt.ToString("o"));
                        b.AddContent(599, DisplayHelpers.Timestamp(reply.CreatedAt, Clock));
                        b.CloseElement();
                        b.CloseElement();
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The confirm button runs Resolve, and Busy mirrors _resolving. Cancel only clears the flag.
    /// The body names the rule and the source so the operator can see which incident is affected.
    /// </summary>
    private void RenderResolveConfirm(RenderTreeBuilder b, IncidentDetailModel d)
    {
        b.OpenComponent<ConfirmDialog>(700);
        b.AddComponentParameter(701, "Title", "Resolve incident?");
        b.AddComponentParameter(702, "ConfirmText", "Resolve");
        b.AddComponentParameter(703, "Danger", false);
        b.AddComponentParameter(704, "OnConfirm", EventCallback.Factory.Create(this, Resolve));
        b.AddComponentParameter(705, "OnCancel", EventCallback.Factory.Create(this, () => _confirmResolve = false));
        b.AddComponentParameter(706, "Busy", _resolving);
        b.AddComponentParameter(707, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(708, "This marks ");
            c.OpenElement(709, "strong");
            c.AddContent(710, d.RuleName);
            c.CloseElement();
            c.AddContent(711, " at " + d.SourceName + " as resolved and records who resolved it.");
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// The title gives precedence to a parent over an event: a reply to a note on an event reads
    /// "Reply to Note", an event note reads "Note on Event", and anything else reads "Add Note".
    /// </summary>
    private void RenderNoteModal(RenderTreeBuilder b)
    {
        var title = _noteModalParentId.HasValue ? "Reply to Note"
            : _noteModalEventId.HasValue ? "Note on Event"
            : "Add Note";

        b.OpenComponent<Modal>(720);
        b.AddComponentParameter(721, "Title", title);
        b.AddComponentParameter(722, "OnClose", EventCallback.Factory.Create(this, CloseNoteModal));
        b.AddComponentParameter(723, "MaxWidth", "540px");
        b.AddComponentParameter(724, "ChildContent", (RenderFragment)(c =>
        {
            // The context line is skipped for plain incident notes, which open with an empty
            // context. Its icon and hidden prefix depend on whether this is a reply or an event
            // note.
            if (!string.IsNullOrEmpty(_noteModalContext))
            {
                c.OpenElement(725, "div");
                c.AddAttribute(726, "class", "text-muted x-small mb-3");
                c.AddAttribute(727, "style", "max-width:460px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                c.AddMarkupContent(728, _noteModalParentId.HasValue
                    ? "<i class=\"bi bi-chat-quote me-1\" aria-hidden=\"true\"></i><span class=\"visually-hidden\">Replying to: </span>"
                    : "<i class=\"bi bi-tag me-1\" aria-hidden=\"true\"></i><span class=\"visually-hidden\">Event: </span>");
                c.AddContent(729, _noteModalContext);
                c.CloseElement();
            }
            c.AddMarkupContent(730, "<label class=\"field-label\" for=\"inc-note-body\">Note <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>");
            c.OpenElement(731, "textarea");
            c.AddAttribute(732, "id", "inc-note-body");
            c.AddAttribute(733, "class", "field-input");
            c.AddAttribute(734, "rows", "4");
            c.AddAttribute(735, "required");
            c.AddAttribute(736, "aria-required", "true");
            c.AddAttribute(737, "placeholder", "Describe actions taken, observations, or context…");
            c.AddAttribute(738, "style", "resize:vertical;min-height:88px;font-size:var(--fs-base);width:100%;");
            c.AddAttribute(739, "value", BindConverter.FormatValue(_noteBody));
            c.AddAttribute(740, "oninput", EventCallback.Factory.CreateBinder(this, v => _noteBody = v, _noteBody));
            c.SetUpdatesAttributeName("value");
            c.AddElementReferenceCapture(741, r => _noteTextareaRef = r);
            c.CloseElement();

            c.OpenElement(742, "div");
            c.AddAttribute(743, "class", "modal-footer");
            c.OpenElement(744, "button");
            c.AddAttribute(745, "type", "button");
            c.AddAttribute(746, "class", "btn-ghost");
            c.AddAttribute(747, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseNoteModal));
            c.AddContent(748, "Cancel");
            c.CloseElement();
            c.OpenElement(749, "button");
            c.AddAttribute(750, "type", "button");
            c.AddAttribute(751, "class", "btn-accent");
            c.AddAttribute(752, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNote));
            // Disabled while a save runs or while the body is blank or whitespace only; AddNote
            // repeats the blank check.
            c.AddAttribute(753, "disabled", _noteSaving || string.IsNullOrWhiteSpace(_noteBody));
            c.AddMarkupContent(754, _noteSaving ? "<span>Saving…</span>"
                : _noteModalParentId.HasValue ? "<span><i class=\"bi bi-reply me-1\" aria-hidden=\"true\"></i>Post Reply</span>"
                : "<span><i class=\"bi bi-send me-1\" aria-hidden=\"true\"></i>Add Note</span>");
            c.CloseElement();
            c.CloseElement();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Loading starts only on the first render, so that render always shows the skeleton. The
    /// tenantId check also skips the work if a tenant is already set.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return;

        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        var tidVal = auth.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric tenant claim leaves tenantId at 0, and later queries run with
        // that value.
        tenantId = int.TryParse(tidVal, out var tid) ? tid : 0;

        // Stamp the notes this page creates with the signed-in operator.
        _authorId = auth.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "";
        // The display name falls back from the "name" claim to the identity name, then to
        // "Operator".
        _authorName = auth.User.FindFirst("name")?.Value ?? auth.User.Identity?.Name ?? "Operator";

        _live = new LiveRefresh(() => Reload(), ex => UiErrors.Report(ex, "Live refresh"));
        // Event-driven refresh, scoped to this tenant's incidents.
        IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
        // Periodic refresh while a still-active incident is showing.
        _tick = new Timer(_ =>
        {
            // Only an Ongoing incident triggers periodic refreshes. A resolved or not-found page
            // stays still unless a change notification arrives.
            if (detail?.Status == IncidentStatus.Ongoing) _live?.Request();
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        // first: true makes Reload log the section summary once. The header is not held yet, so
        // ApplyIncident marks the timeline stale and it loads too.
        await Reload(first: true);
    }

    // Refresh on an incidents change for this page's tenant.
    private Task HandleIncidentsChanged(int tid)
    {
        // Notifications for other tenants are ignored, so one tenant's activity does not refresh
        // another tenant's page.
        if (tid == tenantId) _live?.Request();
        return Task.CompletedTask;
    }

    // Refresh the detail header and notes — continuous polling and live requests
    // leave the event timeline alone unless a timeline reload is asked for or the
    // detail header shows fresher data (tiered load policy).
    private async Task Reload(bool first = false, bool timelineToo = false)
    {
        // Id and tenant are copied before any await, so every section of this reload queries the
        // same incident.
        var id = Id;
        var tid = tenantId;

        // Three sections — header, notes, timeline. The header loads first;
        // notes and timeline then load side by side so neither waits on the other.
        sections.Begin();
        // The flag is set from the argument before the header loads. ApplyIncident can then only
        // raise it, never clear a requested timeline reload.
        _timelineStale = timelineToo;
        await sections.Section("incident", () => DataService.GetIncidentAsync(id, tid), ApplyIncident,
            () => incidentLoaded = true);
        // When the incident is missing, the notes and timeline legs are skipped and the page shows
        // not-found.
        if (detail is null) return;
        List<Task> loads = new() { LoadNotes() };
        // The event timeline is only re-read when it can have changed.
        if (_timelineStale) loads.Add(LoadTimeline());
        // Both legs run concurrently. Their results apply independently through the version
        // guards, and the merge waits for both through TimelineReady.
        await sections.WhenAll(loads.ToArray());
        if (first) sections.LogSummary("loaded", id);
    }

    // Adopt fresh detail and mark the timeline stale only when the timeline
    // can actually have changed. Evidence links are immutable once created, so
    // an incident moves in LastEventAt (new events), EventCount (a link was
    // deleted) or Status (resolve) — any of which forces a timeline re-read.
    // A live resolve is a status change, so the timeline refreshes on it.
    private void ApplyIncident(IncidentDetailModel? fresh)
    {
        var prev = detail;
        detail = fresh;
        // A null result clears detail, so the page switches to not-found even if an incident was
        // shown before.
        if (fresh is null) return;
        if (prev is null) _extRef = fresh.ExternalReference;
        // Example: a reload where LastEventAt moved from 10:00 to 10:05 marks the timeline stale,
        // while a change to only the title or external reference leaves it alone.
        if (prev is null || prev.LastEventAt != fresh.LastEventAt
            || prev.EventCount != fresh.EventCount || prev.Status != fresh.Status)
            _timelineStale = true;
    }

    // Independent timeline leg. The query alone can run for seconds on a big
    // incident's DB; the guard keeps an overlapping reload's older result from
    // clobbering a newer one.
    private Task LoadTimeline()
    {
        // Example: reload A takes version 3 and reload B takes version 4. If A's slow query
        // finishes last, its result is dropped because the field now holds 4. Nothing in this file
        // sets timelineLoaded back to false, so the previous timeline stays visible until a newer
        // result replaces it.
        var version = Interlocked.Increment(ref _timelineVersion);
        var id = Id;
        var tid = tenantId;
        return sections.Section("timeline", () => DataService.GetIncidentTimelineAsync(id, tid, SensorDataService.IncidentTimelineLimit),
            t => { if (version == _timelineVersion) { timeline = t; RebuildTimeline(); } },
            () => { if (version == _timelineVersion) { timelineLoaded = true; RebuildTimeline(); } });
    }

    // Independent notes leg; the version guard drops a stale out-of-order result.
    private Task LoadNotes()
    {
        // The raw notes are wrapped in IncidentNoteThreads, which the renderers query for
        // unanchored notes, resolutions, event notes and replies.
        var version = Interlocked.Increment(ref _notesVersion);
        var id = Id;
        var tid = tenantId;
        return sections.Section("notes", () => DataService.GetIncidentNotesAsync(id, tid),
            n => { if (version == _notesVersion) { notes = new IncidentNoteThreads(n); RebuildTimeline(); } },
            () => { if (version == _notesVersion) { notesLoaded = true; RebuildTimeline(); } });
    }

    // Merged incident timeline (events + unanchored notes + resolution), built
    // only once both legs settle so a slow notes query can't reorder entries.
    private void RebuildTimeline() => _tlEntries = detail is null || !TimelineReady
        ? new List<IncidentTimelineEntry>()
        : IncidentTimeline.Merge(detail.TriggeredAt, timeline, notes);

    /// <summary>
    /// Every open clears any previous draft, so a reply never starts with text typed for another
    /// note.
    /// </summary>
    private void OpenNoteModal(int? eventId = null, int? parentNoteId = null, string context = "")
    {
        _noteModalEventId = eventId;
        _noteModalParentId = parentNoteId;
        _noteModalContext = context;
        _noteBody = string.Empty;
        _noteModalOpen = true;
        StateHasChanged();
    }

    /// <summary>
    /// Closing discards the draft and leaves the anchor fields as they are; the next OpenNoteModal
    /// overwrites them.
    /// </summary>
    private void CloseNoteModal()
    {
        _noteModalOpen = false;
        _noteBody = string.Empty;
        StateHasChanged();
    }

    /// <summary>
    /// Saves the composed note with its event anchor and parent, closes the modal, then reloads
    /// only the notes section. The header and event timeline are not re-read.
    /// </summary>
    private async Task AddNote()
    {
        if (detail is null || string.IsNullOrWhiteSpace(_noteBody)) return;
        _noteSaving = true;
        // Renders the Saving… state before the await, so the button is disabled during the
        // request.
        StateHasChanged();
        var isReply = _noteModalParentId.HasValue;
        try
        {
            // The note is keyed by incident id and the person-incident flag, and carries the
            // operator read from the claims.
            await DataService.AddIncidentNoteAsync(detail.Id, detail.IsPersonIncident,
                _authorId ?? "", _authorName ?? "Operator", _noteBody,
                _noteModalEventId, _noteModalParentId);
            _noteBody = string.Empty;
            _noteModalOpen = false;
        }
        finally { _noteSaving = false; }
        await LoadNotes();
        UiErrors.Notify(isReply ? "Reply posted" : "Note added");
    }

    /// <summary>
    /// Marks the incident resolved, records the resolution note, then reloads every section with
    /// the timeline forced. The new status and resolution marker appear together.
    /// </summary>
    private async Task Resolve()
    {
        if (detail is null) return;
        _resolving = true;
        try
        {
            // The resolver is recorded as "user:" followed by the operator's id claim.
            await DataService.ResolveIncidentByIdAsync(detail.Id, tenantId, "user:" + _authorId);
            await DataService.RecordIncidentResolvedNoteAsync(detail.Id, tenantId, _authorId ?? "", _authorName ?? "Operator");
            // timelineToo forces the event timeline re-read on its own; the status change seen by
            // ApplyIncident would also mark it stale.
            await Reload(timelineToo: true);
            // The dialog closes only after a successful resolve. On failure it stays open, the error
            // is reported and Busy is cleared in finally.
            _confirmResolve = false;
            UiErrors.Notify("Incident resolved");
        }
        catch (Exception ex)
        {
            UiErrors.Report(ex, "Resolve incident");
        }
        finally
        {
            _resolving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Goes back through browser history via JS interop, so the operator returns to whichever page
    /// they came from rather than a fixed list.
    /// </summary>
    private async Task GoBack() => await JS.InvokeVoidAsync("history.back");

    /// <summary>
    /// Saves the typed reference, mirrors it into the held detail, and shows a short-lived Saved
    /// confirmation.
    /// </summary>
    private async Task SaveExtRef()
    {
        if (detail is null) return;
        _extRefSaving = true;
        _extRefSaved = false;
        StateHasChanged();
        await DataService.SaveExternalReferenceAsync(detail.Id, tenantId, _extRef);
        // The local copy stores blank as null and trims anything else, for example "  ABC-1 "
        // becomes "ABC-1".
        detail.ExternalReference = string.IsNullOrWhiteSpace(_extRef) ? null : _extRef.Trim();
        _extRefSaving = false;
        _extRefSaved = true;
        StateHasChanged();
        UiErrors.Notify("External reference saved");
        // Hide the "Saved" confirmation again after a few seconds.
        await Task.Delay(2000);
        _extRefSaved = false;
        StateHasChanged();
    }

    /// <summary>
    /// Example: triggered at 10:00 and resolved at 10:45 gives 45 minutes. An ongoing incident
    /// triggered at 10:00 and viewed at 11:30 UTC gives 90 minutes. TriggeredAt is compared against
    /// DateTime.UtcNow, so it is treated as UTC.
    /// </summary>
    private static TimeSpan IncidentSpan(IncidentDetailModel d)
    {
        var end = d.Status == IncidentStatus.Resolved && d.ResolvedAt.HasValue
            ? d.ResolvedAt.Value
            : DateTime.UtcNow;
        return end - d.TriggeredAt;
    }

    /// <summary>
    /// Maps an event domain to a CSS colour variable. Null or unlisted domains fall to the muted
    /// text colour.
    /// </summary>
    private static string DomainColor(string domain) => domain switch
    {
        "Intrusion" => "var(--danger)",
        "Fire" => "var(--warning)",
        "Medical" => "var(--danger)",
        "Panic" => "var(--critical)",
        "AccessControl" => "var(--neutral)",
        "Environmental" => "var(--neutral)",
        "System" => "var(--text-faint)",
        "Automation" => "var(--success)",
        "Video" => "var(--neutral)",
        "Camera" => "var(--neutral)",
        "Person" => "var(--neutral)",
        _ => "var(--text-muted)"
    };

    // Dot color for the incident timeline, keyed by nature.
    private static string NatureDotColor(EventNature n) => n switch
    {
        EventNature.Alarm => "var(--danger)",
        EventNature.Restore => "var(--success)",
        EventNature.Trouble => "var(--warning)",
        EventNature.Command => "var(--neutral)",
        _ => "var(--border)"
    };

    // Short badge (class and label) per nature; other natures get none.
    private static (string cls, string label) NatureBadge(EventNature n) => n switch
    {
        EventNature.Alarm => ("sev-high", "Alarm"),
        EventNature.Restore => ("st-online", "Restore"),
        EventNature.Trouble => ("sev-medium", "Trouble"),
        EventNature.Bypass => ("sev-info", "Bypass"),
        EventNature.Test => ("sev-none", "Test"),
        EventNature.Command => ("sev-low", "Command"),
        _ => ("", "")
    };

    /// <summary>
    /// Which panel the tab bar shows; BuildRenderTree renders only the selected one.
    /// </summary>
    private enum IncTab { Summary, Timeline }

    /// <summary>
    /// Unsubscribes from change notifications and disposes the timer before _live. Both sources of
    /// refresh requests are removed before the refresher itself is disposed, then the loader is
    /// released.
    /// </summary>
    public void Dispose()
    {
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        _tick?.Dispose();
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// Private attribute that supplies InteractiveServer as the render mode for the attribute
    /// applied to this page.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
