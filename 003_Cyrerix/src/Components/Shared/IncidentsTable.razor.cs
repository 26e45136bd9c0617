/*
 * Renders a tenant's incident entries as a hand-built Blazor render tree, with sortable headers,
 * row selection, and resolution of one incident or a selected set behind a confirm dialog. Sorting
 * runs locally over Items unless the parent binds OnSort, in which case the parent's SortColumn
 * and SortAscending are shown as given; CurrentColumn and CurrentAscending pick whichever state
 * applies. The selection set, the pending single incident and the pending id list are the shared
 * state. Row checkboxes and the select-all box fill the selection, while the row button, the R key
 * or "Resolve selected" set a pending value. A pending value opens a ConfirmDialog whose confirm
 * handler calls SensorDataService, reports through UiErrors and then fires OnChanged.
 * OnParametersSet trims the selection each time the parent hands in new rows, and rows are tagged
 * with page data from the optional ScrollingList window by position.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Incident rows of the dashboard's ongoing and resolved tables as one
/// widget: fresh rows pulse, rows can be sorted, opened and resolved
/// (singly or as a selection) through <see cref="SensorDataService"/>.
/// The sortable header is a <see langword="button"/> with <c>aria-sort</c>;
/// indicator icons are <see langword="aria-hidden"/>.
/// </summary>
public class IncidentsTable : ComponentBase
{
    /// <summary>
    /// UiErrors shows success notices and reports failures, Nav follows row clicks and keys, and
    /// Clock is passed to DisplayHelpers.Timestamp for every displayed time. DataService performs
    /// the resolve calls.
    /// </summary>
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private SensorDataService DataService { get; set; } = default!;

    /// <summary>
    /// Tenant scope, passed to both resolve calls together with the incident ids.
    /// </summary>
    [Parameter, EditorRequired] public int TenantId { get; set; }
    /// <summary>
    /// The empty default keeps Count and the LINQ queries over Items working before the parent
    /// supplies rows.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<IncidentListEntry> Items { get; set; }
        = [];
    /// <summary>
    /// While true, the body shows eight skeleton rows, the select-all box is disabled and the
    /// empty-title panel is suppressed.
    /// </summary>
    [Parameter] public bool IsLoading { get; set; }
    /// <summary>
    /// Adds the type-icon and Source columns, which raises ColumnCount from 7 to 9, and appends the
    /// source name to the single-resolve prompt.
    /// </summary>
    [Parameter] public bool ShowSource { get; set; }
    [Parameter] public string EmptyText { get; set; } = "No incidents recorded";

    /// <summary>
    /// Title of the panel that replaces the table on an empty, non-busy
    /// list, with <see cref="EmptyText"/> beneath it and the Bootstrap-Icons
    /// <c>shield-exclamation</c> glyph above. Null keeps the table with its
    /// empty row.
    /// </summary>
    [Parameter] public string? EmptyTitle { get; set; }

    /// <summary>Hub-pushed rows that pulse once (<c>row-new</c>).</summary>
    [Parameter] public HashSet<int>? FreshIds { get; set; }

    /// <summary>
    /// The windowed list when scrolling is enabled: its mounted rows carry
    /// <c>data-page</c> and the first row of each page <c>data-page-start</c>.
    /// </summary>
    [Parameter] public ScrollingList<IncidentListEntry>? Scroll { get; set; }

    /// <summary>
    /// Active sort column & direction. When <see cref="OnSort"/> is
    /// supplied the parent owns ordering and fetch (server re-query);
    /// otherwise the table sorts <see cref="Items"/> locally over
    /// source, rule, severity, status and time.
    /// </summary>
    [Parameter] public string SortColumn { get; set; } = "DateTime";
    /// <summary>
    /// Direction for a parent-owned sort; ignored when the table sorts locally.
    /// </summary>
    [Parameter] public bool SortAscending { get; set; }
    /// <summary>
    /// When bound, the table only reports the clicked column name upward and renders SortColumn and
    /// SortAscending exactly as the parent sets them.
    /// </summary>
    [Parameter] public EventCallback<string> OnSort { get; set; }

    /// <summary>Fires after "Resolve" finished so the caller reloads.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    private bool ServerSorted => OnSort.HasDelegate;
    /// <summary>
    /// Local sort state, used only when no OnSort is bound. It starts on DateTime with
    /// clientAscending false, which gives newest trigger time first.
    /// </summary>
    private string clientColumn = "DateTime";
    private bool clientAscending;
    /// <summary>
    /// The comparer, the header arrows and aria-sort all read these two properties, so they agree
    /// on whichever sort state is in force.
    /// </summary>
    private string CurrentColumn => ServerSorted ? SortColumn : clientColumn;
    private bool CurrentAscending => ServerSorted ? SortAscending : clientAscending;
    /// <summary>
    /// Nine cells with source (select, date, type, source, rule, severity, confidence, status,
    /// actions) and seven without type and source. Skeleton rows and the empty row span this many
    /// cells.
    /// </summary>
    private int ColumnCount => ShowSource ? 9 : 7;

    // Selection backs "Resolve selected". Only rows with
    // Status == Ongoing can be selected: resolved rows already carry
    // their timestamp. Confirmation opens only for a non-empty set.
    private readonly HashSet<int> selected = [];
    /// <summary>
    /// Prefix for the table's per-instance DOM ids (the select-all
    /// checkbox): a fixed id would collide once several tables render
    /// on one page.
    /// </summary>
    private readonly string idPrefix = "inc-" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Snapshot of the ids the bulk dialog will resolve; a non-null value means that dialog is
    /// open. Copying the ids when the dialog is requested keeps its count fixed even if checkboxes
    /// change underneath it.
    /// </summary>
    private List<int>? pendingBulkIds;

    /// <summary>
    /// The resolvable ids among the currently loaded rows - the
    /// select-all set.
    /// </summary>
    private List<int> SelectableIds =>
        Items.Where(i => i.Status == IncidentStatus.Ongoing).Select(i => i.Id).ToList();

    /// <summary>
    /// The Count check matters because All over an empty SelectableIds returns true. Without it, a
    /// list with no ongoing rows would render the select-all box checked.
    /// </summary>
    private bool AllSelected => selected.Count > 0
        && SelectableIds.All(selected.Contains);

    /// <summary>
    /// Rebases a stale selection after the row set was replaced (paging,
    /// resolution, tab switch) so the count only ever counts rows on
    /// screen.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Example: with selected {1,2,5} and new Items whose ongoing ids are {2,5,7}, the
        // selection becomes {2,5}. A row that was resolved or paged away drops out the same way.
        if (selected.Count > 0) selected.IntersectWith(SelectableIds);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title panel replaces the table only when all three conditions hold. With EmptyTitle
        // null, an empty list falls through to the table's own empty row.
        if (EmptyTitle != null && !IsLoading && Items.Count == 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "panel text-center py-5");
            builder.AddMarkupContent(2, "<i class=\"bi bi-shield-exclamation\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\n        ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "panel-title mb-1");
            builder.AddContent(5, EmptyTitle);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n        ");
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "text-muted small mb-0");
            builder.AddContent(9, EmptyText);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The bar appears only while something is selected. Sequences 10 and 11 open regions,
            // so the frames inside are numbered independently of this method.
            if (selected.Count > 0) RenderSelectionBar(builder, 10);
            RenderTable(builder, 11);
        }

        // The dialog renders alongside either the panel or the table. It stays until
        // ConfirmResolve succeeds or OnCancel clears pendingResolve, and Busy carries isResolving
        // into it.
        if (pendingResolve is { } inc)
        {
            builder.OpenComponent<ConfirmDialog>(20);
            builder.AddComponentParameter(21, "Title", "Resolve incident?");
            builder.AddComponentParameter(22, "ConfirmText", "Resolve");
            builder.AddComponentParameter(23, "Danger", false);
            builder.AddComponentParameter(24, "OnConfirm", EventCallback.Factory.Create(this, ConfirmResolve));
            builder.AddComponentParameter(25, "OnCancel", EventCallback.Factory.Create(this, () => { pendingResolve = null; }));
            builder.AddComponentParameter(26, "Busy", isResolving);
            // The fragment captures inc from the pattern above, so the text names the incident
            // that was asked about rather than whichever row is current.
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "\n        This marks ");
                content.OpenElement(1, "strong");
                content.AddContent(2, inc.RuleName);
                content.CloseElement();
                // The source appears only with ShowSource, e.g. "This marks Door open at Lobby as
                // resolved."
                content.AddContent(3, ShowSource ? " at " + inc.SourceName : "");
                content.AddMarkupContent(4, " as resolved.\n    ");
            }));
            builder.CloseComponent();
        }

        if (pendingBulkIds is { } ids)
        {
            builder.OpenComponent<ConfirmDialog>(30);
            // Wording follows the snapshot count: one id gives "Resolve incident?" and two or more
            // give "Resolve incidents?".
            builder.AddComponentParameter(31, "Title", ids.Count == 1 ? "Resolve incident?" : "Resolve incidents?");
            builder.AddComponentParameter(32, "ConfirmText", "Resolve");
            builder.AddComponentParameter(33, "Danger", false);
            builder.AddComponentParameter(34, "OnConfirm", EventCallback.Factory.Create(this, ConfirmResolveSelected));
            builder.AddComponentParameter(35, "OnCancel", EventCallback.Factory.Create(this, () => { pendingBulkIds = null; }));
            builder.AddComponentParameter(36, "Busy", isResolving);
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "\n        This marks ");
                content.OpenElement(1, "strong");
                // N0 formats the count with the current culture's group separator and no decimals,
                // e.g. 1234 becomes 1,234 under en-US.
                content.AddContent(2, ids.Count.ToString("N0"));
                content.AddContent(3, " ");
                content.AddContent(4, ids.Count == 1 ? "incident" : "incidents");
                content.CloseElement();
                content.AddMarkupContent(5, " as resolved.\n    ");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The status role lets assistive technology announce the changing count. The caller's sequence
    /// numbers the whole region as one frame.
    /// </summary>
    private void RenderSelectionBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel d-flex align-items-center gap-2 flex-wrap mb-2 py-2");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Actions for selected incidents");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "btn-ghost");
        // Only snapshots the selection into pendingBulkIds to open the dialog; nothing is resolved
        // here.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskResolveSelected));
        builder.AddMarkupContent(10, "<i class=\"bi bi-check-lg me-1\" aria-hidden=\"true\"></i>Resolve selected\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n            ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "btn-ghost");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
        builder.AddContent(16, "Clear selection");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "small ms-2");
        builder.AddAttribute(20, "role", "status");
        builder.AddContent(21, selected.Count.ToString("N0"));
        builder.AddContent(22, " selected");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the header, then one of three bodies: skeleton rows while loading, a single spanning
    /// empty row, or the data rows framed by optional skeletons for the scroll window's previous
    /// and next pages.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "data-table responsive mb-0");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenElement(6, "th");
        builder.AddAttribute(7, "style", "width:2.5rem;");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "type", "checkbox");
        builder.AddAttribute(10, "id", idPrefix + "-all");
        builder.AddAttribute(11, "aria-label", "Select all ongoing incidents shown");
        // checked and disabled are boolean attributes, so a false value leaves them off the
        // element.
        builder.AddAttribute(12, "checked", AllSelected);
        builder.AddAttribute(13, "disabled", IsLoading || SelectableIds.Count == 0);
        // A checkbox change event carries a bool Value, so the cast yields the new checked state
        // for SetAllSelected.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetAllSelected((bool)e.Value!)));
        builder.CloseElement();
        builder.CloseElement();
        // Header order must match the cell order in RenderRow, including the unlabeled type column
        // that is inserted only with ShowSource.
        RenderSortHeader(builder, 15, "DateTime", "Date / Time", "12rem");
        if (ShowSource)
        {
            builder.AddMarkupContent(16, "<th style=\"width:3rem;\"><span class=\"visually-hidden\">Type</span></th>");
            RenderSortHeader(builder, 17, "Source", "Source", null);
        }
        RenderSortHeader(builder, 18, "Rule", "Rule", null);
        RenderSortHeader(builder, 19, "Severity", "Severity", "9rem");
        builder.AddMarkupContent(20, "<th style=\"width:8rem;\">Confidence</th>");
        RenderSortHeader(builder, 21, "Status", "Status", "8rem");
        builder.AddMarkupContent(22, "<th style=\"width:1%;\"><span class=\"visually-hidden\">Actions</span></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "tbody");
        if (IsLoading)
        {
            builder.OpenComponent<SkeletonRows>(24);
            builder.AddComponentParameter(25, "Rows", 8);
            builder.AddComponentParameter(26, "Columns", ColumnCount);
            builder.CloseComponent();
        }
        else if (Items.Count == 0)
        {
            builder.OpenElement(27, "tr");
            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "colspan", ColumnCount);
            builder.AddAttribute(30, "class", "text-center py-5");
            builder.AddMarkupContent(31, "<i class=\"bi bi-shield-exclamation\" style=\"font-size:2rem; color:var(--text-muted); display:block; margin-bottom:0.5rem;\" aria-hidden=\"true\"></i>\n                        ");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "text-muted small");
            builder.AddContent(34, EmptyText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The previous-page skeleton sits above the rows and the next-page skeleton below
            // them, so placeholders appear where the incoming page will land.
            if (Scroll?.LoadingPrevious ?? false)
            {
                builder.OpenComponent<SkeletonRows>(35);
                builder.AddComponentParameter(36, "Rows", 3);
                builder.AddComponentParameter(37, "Columns", ColumnCount);
                builder.CloseComponent();
            }

            // Rows and the scroll window are paired by position: the row at index i takes
            // Window.Rows[i]. Any row beyond the window's count gets null and therefore no page
            // attributes.
            int index = 0;
            foreach (var inc in Rows)
            {
                WindowRow<IncidentListEntry>? windowRow =
                    Scroll is { } scroll && index < scroll.Window.Rows.Count ? scroll.Window.Rows[index] : null;
                index++;
                // Every row uses sequence 38. This works because RenderRow opens its own region
                // and keys each tr by incident id.
                RenderRow(builder, 38, inc, windowRow);
            }

            if (Scroll?.LoadingNext ?? false)
            {
                builder.OpenComponent<SkeletonRows>(39);
                builder.AddComponentParameter(40, "Rows", 3);
                builder.AddComponentParameter(41, "Columns", ColumnCount);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Sequence numbers restart inside the region, so this helper can be called for several columns
    /// with different outer sequences.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, int sequence, string column, string label, string? width)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", "th-sortable");
        // A null style or aria-sort value leaves the attribute off. As a result, only fixed-width
        // columns get a width and only the active column announces a direction.
        builder.AddAttribute(2, "style", width is null ? null : $"width:{width};");
        builder.AddAttribute(3, "aria-sort", AriaSort(column));
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sort-btn");
        // The lambda captures column for each header, so every button reports its own column name
        // to SetSort.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSort(column)));
        builder.AddContent(8, label + " ");
        builder.AddContent(9, SortIcon(column));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderRow(RenderTreeBuilder builder, int sequence, IncidentListEntry inc, WindowRow<IncidentListEntry>? windowRow)
    {
        // The same detail URL drives the row click, the rule link and the details link;
        // HandleRowKey builds the same path for Enter and Space.
        string rowUrl = $"/incidents/{inc.Id}";
        var (confidenceText, confidenceClass, confidenceTitle) = DisplayHelpers.Confidence(inc.Confidence);
        // data-page-start is set only on a window row that starts its page. For example, a row
        // with StartsPage false on page 3 gets data-page=3 and no data-page-start.
        int? pageStart = windowRow is { StartsPage: true } startRow ? startRow.Page : null;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "data-page", windowRow?.Page);
        builder.AddAttribute(2, "data-page-start", pageStart);
        // Fresh ids add row-new; other rows keep the bare row-link class followed by a trailing
        // space.
        builder.AddAttribute(3, "class", "row-link " + (FreshIds?.Contains(inc.Id) ?? false ? "row-new" : ""));
        builder.AddAttribute(4, "tabindex", "0");
        builder.AddAttribute(5, "style", "border-left: 3px solid " + DisplayHelpers.SeverityColor(inc.Severity) + ";");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(rowUrl)));
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleRowKey(e, inc)));
        // Keying by id lets diffing move existing rows when order or paging changes, instead of
        // reusing one row's element for a different incident.
        builder.SetKey(inc.Id);

        builder.OpenElement(8, "td");
        builder.AddAttribute(9, "data-label", "Select");
        // Stopping click and keydown on this cell keeps a checkbox toggle, including Space pressed
        // on it, from also reaching the row's navigation handlers.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);
        builder.AddEventStopPropagationAttribute(11, "onkeydown", true);
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "checkbox");
        builder.AddAttribute(14, "aria-label", "Select incident " + inc.RuleName);
        builder.AddAttribute(15, "checked", selected.Contains(inc.Id));
        // Only ongoing rows get an enabled box, which is the same rule SelectableIds applies to
        // select-all.
        builder.AddAttribute(16, "disabled", inc.Status != IncidentStatus.Ongoing);
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSelected(inc.Id, (bool)e.Value!)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "td");
        builder.AddAttribute(19, "data-label", "Date / Time");
        builder.OpenElement(20, "time");
        builder.AddAttribute(21, "class", "text-muted small");
        // The machine-readable datetime uses the round-trip "o" format, while the visible text
        // comes from DisplayHelpers.Timestamp with the tenant clock.
        builder.AddAttribute(22, "datetime", inc.TriggeredAt.ToString("o"));
        builder.AddContent(23, DisplayHelpers.Timestamp(inc.TriggeredAt, Clock));
        builder.CloseElement();
        // The dot shows only on unread ongoing incidents. The hidden span gives screen readers the
        // word the dot stands for.
        if (!inc.IsRead && inc.Status == IncidentStatus.Ongoing)
        {
            builder.AddMarkupContent(24, "<span style=\"width:5px;height:5px;border-radius:50%;background:var(--accent);display:inline-block;margin-left:0.35rem;vertical-align:middle;\" aria-hidden=\"true\"></span>\n                                ");
            builder.AddMarkupContent(25, "<span class=\"visually-hidden\">Unread</span>");
        }
        builder.CloseElement();

        if (ShowSource)
        {
            builder.OpenElement(26, "td");
            // The type cell shows a person badge or a building icon depending on IsPersonIncident,
            // each exposed as an image with its own label.
            if (inc.IsPersonIncident)
                builder.AddMarkupContent(27, "<span role=\"img\" aria-label=\"Person incident\" title=\"Person incident\"><i class=\"bi bi-person-badge\" style=\"color:var(--text-muted);\" aria-hidden=\"true\"></i></span>");
            else
                builder.AddMarkupContent(28, "<span role=\"img\" aria-label=\"Place incident\" title=\"Place incident\"><i class=\"bi bi-building\" style=\"color:var(--text-muted);\" aria-hidden=\"true\"></i></span>");
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "data-label", "Source");
            builder.AddAttribute(31, "class", "name-cell");
            builder.OpenComponent<TruncatedName>(32);
            builder.AddComponentParameter(33, "Text", inc.SourceName);
            // The source link goes to /people/{id} or /places/{id} by the same flag; e.g. SourceId
            // 12 on a person incident gives /people/12.
            builder.AddComponentParameter(34, "Href", $"/{(inc.IsPersonIncident ? "people" : "places")}/{inc.SourceId}");
            builder.AddComponentParameter(35, "Class", "breadcrumb-link");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(36, "td");
        builder.AddAttribute(37, "data-label", "Rule");
        builder.OpenElement(38, "a");
        builder.AddAttribute(39, "href", rowUrl);
        // Stopping propagation lets the anchor navigate by its href without the row's click
        // handler also calling NavigateTo.
        builder.AddEventStopPropagationAttribute(40, "onclick", true);
        builder.AddAttribute(41, "class", "text-muted small");
        builder.AddAttribute(42, "style", "text-decoration:none;");
        builder.AddContent(43, inc.RuleName);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "td");
        builder.AddAttribute(45, "data-label", "Severity");
        builder.OpenComponent<SeverityBadge>(46);
        // The badge parameters take nullable enums, hence the casts here and for StatusBadge.
        builder.AddComponentParameter(47, "Incident", (IncidentSeverity?)inc.Severity);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(48, "td");
        builder.AddAttribute(49, "data-label", "Confidence");
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "badge-sev " + confidenceClass);
        builder.AddAttribute(52, "title", confidenceTitle);
        builder.AddMarkupContent(53, "<span class=\"visually-hidden\">Confidence </span>");
        builder.AddContent(54, confidenceText);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "td");
        builder.AddAttribute(56, "data-label", "Status");
        builder.OpenComponent<StatusBadge>(57);
        builder.AddComponentParameter(58, "Incident", (IncidentStatus?)inc.Status);
        // Only entries with a ResolvedAt get a hover title; for all others the null value omits
        // it.
        builder.AddComponentParameter(59, "Title",
            inc.ResolvedAt.HasValue ? "Resolved " + DisplayHelpers.Timestamp(inc.ResolvedAt.Value, Clock) : null);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(60, "td");
        // Keydown stops at this cell, so Enter, Space or R pressed on the action buttons does not
        // trigger HandleRowKey on the row.
        builder.AddEventStopPropagationAttribute(61, "onkeydown", true);
        builder.AddAttribute(62, "style", "text-align:right;");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "d-flex align-items-center justify-content-end gap-1");
        // The resolve button exists only for ongoing rows. StopPropagation keeps its click from
        // also opening the incident through the row handler.
        if (inc.Status == IncidentStatus.Ongoing)
        {
            builder.OpenComponent<IconButton>(65);
            builder.AddComponentParameter(66, "Icon", "bi-check-lg");
            builder.AddComponentParameter(67, "Label", "Resolve incident " + inc.RuleName + " (or press R)");
            builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskResolve(inc)));
            builder.AddComponentParameter(69, "StopPropagation", true);
            builder.CloseComponent();
        }
        builder.OpenComponent<DetailsLink>(70);
        builder.AddComponentParameter(71, "Href", rowUrl);
        builder.AddComponentParameter(72, "Label", "View incident " + inc.RuleName);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void SetSelected(int id, bool on)
    {
        // HashSet Add and Remove do nothing for an id that is already present or already absent,
        // so repeated change events leave the set unchanged.
        if (on) selected.Add(id);
        else selected.Remove(id);
    }

    private void SetAllSelected(bool on)
    {
        // Clearing first means that unticking select-all empties the selection, and ticking it
        // replaces the selection with exactly the current ongoing ids.
        selected.Clear();
        if (on) selected.UnionWith(SelectableIds);
    }

    private void ClearSelection() => selected.Clear();

    private void AskResolveSelected()
    {
        // An empty selection does nothing, so the bulk dialog never opens with zero ids.
        if (selected.Count > 0) pendingBulkIds = [.. selected];
    }

    /// <summary>
    /// Resolves the selected set against the tenant, drops the resolved
    /// ids from the selection, and fires <see cref="OnChanged"/> so the
    /// page reloads.
    /// </summary>
    private async Task ConfirmResolveSelected()
    {
        // Does nothing when no bulk request is pending.
        if (pendingBulkIds is not { } ids) return;
        isResolving = true;
        try
        {
            // moved is the count the service reports, and the notice uses it rather than
            // ids.Count; sending three ids with two moved reads "2 incidents resolved".
            int moved = await DataService.ResolveIncidentsAsync(ids, TenantId, "user");
            // Only the ids just sent are removed, so anything selected meanwhile stays selected.
            // If the service call throws, these lines are skipped: the selection and dialog stay,
            // the error is reported, and finally clears the busy flag so the user can retry.
            selected.ExceptWith(ids);
            pendingBulkIds = null;
            UiErrors.Notify(moved == 1 ? "Incident resolved" : $"{moved:N0} incidents resolved");
            // OnChanged fires only after a successful resolve and after the dialog state has been
            // cleared.
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Exceptions from the service or from OnChanged end up here. An OnChanged failure
            // arrives after the selection and dialog were already cleared.
            UiErrors.Report(ex, "Resolve incident");
        }
        finally { isResolving = false; }
    }

    /// <summary>
    /// Rows in display order: the server's page verbatim when the parent
    /// sorts, otherwise <see cref="Items"/> sorted locally.
    /// </summary>
    private IEnumerable<IncidentListEntry> Rows => ServerSorted ? Items : Sorted();

    /// <summary>
    /// Items ordered by the current column; names compare case-insensitively.
    /// </summary>
    private IEnumerable<IncidentListEntry> Sorted()
    {
        // Severity and Status sort by their enum values. "DateTime" and any unrecognised column
        // name fall back to TriggeredAt.
        Func<IncidentListEntry, object> key = CurrentColumn switch
        {
            "Source" => i => i.SourceName.ToLowerInvariant(),
            "Rule" => i => i.RuleName.ToLowerInvariant(),
            "Severity" => i => i.Severity,
            "Status" => i => i.Status,
            _ => i => i.TriggeredAt
        };

        // OrderBy and OrderByDescending are stable, so entries with equal keys keep their Items
        // order in either direction.
        return CurrentAscending ? Items.OrderBy(key) : Items.OrderByDescending(key);
    }

    private async Task SetSort(string column)
    {
        // With a parent-owned sort, only the column name is passed up; the parent decides the
        // direction, and the client state is left untouched.
        if (ServerSorted) { await OnSort.InvokeAsync(column); return; }

        // Clicking the active column flips direction, while a new column starts descending. For
        // example, from DateTime descending a DateTime click gives ascending, and then a Rule
        // click gives Rule descending.
        if (clientColumn == column) clientAscending = !clientAscending;
        else { clientColumn = column; clientAscending = false; }
    }

    private string? AriaSort(string col) =>
        CurrentColumn == col ? (CurrentAscending ? "ascending" : "descending") : null;

    private MarkupString SortIcon(string column)
    {
        // Returned as MarkupString so the icon renders as HTML instead of escaped text. Inactive
        // columns get the neutral expand chevron.
        if (CurrentColumn != column)
            return (MarkupString)"<i class=\"bi bi-chevron-expand sort-icon sort-icon-inactive\" aria-hidden=\"true\"></i>";
        string dir = CurrentAscending ? "bi-chevron-up" : "bi-chevron-down";
        return new MarkupString($"<i class=\"bi {dir} sort-icon\" aria-hidden=\"true\"></i>");
    }

    private void HandleRowKey(KeyboardEventArgs e, IncidentListEntry inc)
    {
        // R in either case asks to resolve only when the row is ongoing, and Enter or Space
        // navigates. All other keys are ignored.
        if (e.Key is "r" or "R")
        {
            if (inc.Status == IncidentStatus.Ongoing) AskResolve(inc);
        }
        else if (e.Key is "Enter" or " ")
        {
            Nav.NavigateTo($"/incidents/{inc.Id}");
        }
    }

    // Resolving is gated by a confirm dialog so a stray click or key
    // press does not change an incident's state.
    private IncidentListEntry? pendingResolve;
    /// <summary>
    /// Set for the duration of either resolve call and shared by both dialogs as their Busy value.
    /// </summary>
    private bool isResolving;

    /// <summary>
    /// Only records the request; the incident does not change until the dialog's confirm runs
    /// ConfirmResolve.
    /// </summary>
    private void AskResolve(IncidentListEntry inc) => pendingResolve = inc;

    private async Task ConfirmResolve()
    {
        // Does nothing when no single resolve request is pending.
        if (pendingResolve is not { } inc) return;
        isResolving = true;
        try
        {
            // If this throws, pendingResolve stays set so the dialog remains open and the error is
            // reported. isResolving is still reset in finally.
            await DataService.ResolveIncidentByIdAsync(inc.Id, TenantId, "user");
            pendingResolve = null;
            UiErrors.Notify("Incident resolved");
            // The parent reloads only after a successful resolve, with pendingResolve already
            // cleared.
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            UiErrors.Report(ex, "Resolve incident");
        }
        finally { isResolving = false; }
    }
}
