/*
 * Renders the tenant-wide sensor list page as a hand-built render tree with three parts: a status,
 * category and name filter bar, a sortable table that shows rows in growing chunks, and a two-step
 * modal for adding a sensor. After the first render it reads the tenant id claim and any status or
 * category filter from the query string. It then subscribes to sensor-update and reconnect events
 * and loads the sensor rows and the edit permission together through the SectionLoader. A sensor
 * update for the same tenant, or a reconnect, asks the LiveRefresh to re-read the rows. Each
 * successful read bumps a data version that invalidates the memoized filtered and sorted view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using System.Security.Claims;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user, serves the page at /sensors and applies the nested render-mode
/// attribute declared at the bottom of the class, which selects interactive server rendering.
/// </summary>
[Authorize]
[Route("/sensors")]
[AllSensors.InteractiveServerRenderMode]
public class AllSensors : ComponentBase, IDisposable
{
    /// <summary>
    /// Full unfiltered row set from the last successful fetch; the reference is replaced on each
    /// read rather than edited, which is why the memo key carries a version number instead of
    /// watching this list.
    /// </summary>
    private List<SensorListRow> allSensors = [];
    /// <summary>
    /// Places offered in the add-sensor modal; filled only when the modal opens, so it stays empty
    /// until ShowAddModal has run once.
    /// </summary>
    private List<SiteRef> sites = [];

    /// <summary>
    /// Serves both as the checkbox list in the status dropdown and as the allow-list for the status
    /// query parameter; a deep link with any other text, including a different letter case, is
    /// ignored.
    /// </summary>
    private static readonly string[] StatusOptions = ["Online", "Offline"];

    private int tenantId;
    private HashSet<string> statusFilters = new(); // empty = all
    private HashSet<SensorCategory> categoryFilters = new(); // empty = all
    /// <summary>
    /// Bound to the SearchBox through its ValueChanged callback and passed to the view builder as
    /// the name filter.
    /// </summary>
    private string nameFilter = "";
    /// <summary>
    /// Holds one of the column keys passed to RenderSortHeader: Name, Site, Type, Status or
    /// LastSeen.
    /// </summary>
    private string sortColumn = "Name";
    private bool sortAscending = true;
    /// <summary>
    /// The two dropdown flags are kept mutually exclusive by the toggle lambdas in RenderFilters,
    /// so opening one closes the other.
    /// </summary>
    private bool statusDropOpen;
    private bool categoryDropOpen;
    private bool showModal;
    private bool showValidation;
    /// <summary>
    /// The fields prefixed with s hold the add-sensor form state; ShowAddModal resets them each
    /// time the modal opens.
    /// </summary>
    private string sName = "";
    private SensorType sType = SensorType.DoorContact;
    private int selectedSiteId;
    private SensorCategory? sCategory;
    /// <summary>
    /// Modal step: 1 shows the category grid and 2 shows the type and name fields. Step 2 is only
    /// entered through SelectCategory, which sets sCategory first, so the non-null assertions on
    /// sCategory in the modal code hold.
    /// </summary>
    private int sModalStep = 1;
    private string? sensorError;
    private bool canEdit;
    /// <summary>
    /// sensorsLoaded switches the table from skeleton rows to content; sensorsFetched is set only
    /// by a successful read, so loaded without fetched means the last read failed. sitesLoaded
    /// enables the place select.
    /// </summary>
    private bool sensorsLoaded, sensorsFetched, sitesLoaded;
    /// <summary>
    /// Assigned in OnInitialized before the first render, which is why the null-forgiving
    /// initializer is enough.
    /// </summary>
    private SectionLoader sections = null!;
    /// <summary>
    /// Created only after the first render; it stays null until then, hence the null-conditional
    /// calls in the event handlers and Dispose.
    /// </summary>
    private LiveRefresh? _live;
    private static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Row paging: the table first shows 250 rows, and each Show more click adds 500, giving 750,
    /// 1250 and so on.
    /// </summary>
    private const int InitialRows = 250;
    private const int MoreRows = 500;
    private int visibleRows = InitialRows;
    [Inject] private ILogger<AllSensors> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// The third argument wraps each loader callback in InvokeAsync followed by StateHasChanged, so
    /// state changes from background continuations run on the component's dispatcher and trigger a
    /// re-render. Failures go to UiErrors.Report.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader("AllSensors", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

    // Memoize the filtered/sorted list so renders that don't change the inputs
    // don't re-filter.
    private (int dv, string statuses, string cats, string name, string sort, bool asc) _viewKey;
    /// <summary>
    /// Incremented by each successful sensor fetch so the memo key changes even when every filter
    /// and sort input is unchanged.
    /// </summary>
    private int _dataVersion;
    private List<SensorListRow> _view = [];

    /// <summary>
    /// Sequence numbers must stay constant for each source position so the renderer can diff
    /// correctly. The helper methods are wrapped in OpenRegion/CloseRegion so each helper gets its
    /// own numbering space and can restart at 0 without clashing with the caller.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is supplied as a ChildContent fragment, so PageTitle receives it as a
        // render fragment rather than as a plain string parameter.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "All Sensors — Cyrerix")));
        builder.CloseComponent();

        builder.OpenComponent<Breadcrumb>(3);
        builder.AddComponentParameter(4, "Items", Crumbs);
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-items-center justify-content-between mb-4");
        builder.AddMarkupContent(7, "<div><h4 class=\"page-title mb-1\">All Sensors</h4>\n"
            + "<p class=\"text-muted mb-0\">Monitor all sensors across your places</p></div>");
        // Hides the Add Sensor button unless the permission check has granted editing;
        // ShowAddModal repeats the check, and SaveSensor checks again on the server side before
        // writing.
        if (canEdit)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "btn-accent");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddModal));
            builder.AddMarkupContent(12, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i> Add Sensor");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenRegion(13);
        RenderFilters(builder);
        builder.CloseRegion();

        builder.OpenRegion(14);
        RenderTable(builder);
        builder.CloseRegion();

        // The modal exists in the tree only while showModal is true, so closing it discards its
        // markup, and reopening starts from the state ShowAddModal resets.
        if (showModal)
        {
            builder.OpenRegion(15);
            RenderAddModal(builder);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Builds the filter bar: two checkbox dropdowns, the search box and a Clear button on one row,
    /// followed by a row of removable pills for each active status or category filter.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex gap-2 flex-wrap align-items-center");

        // Status filter dropdown.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "filter-dropdown");
        builder.OpenRegion(6);
        // The button is styled active while at least one status is selected. Its toggle flips this
        // dropdown and forces the category dropdown closed.
        RenderDropButton(builder, statusFilters.Any(), statusDropOpen,
            () => { statusDropOpen = !statusDropOpen; categoryDropOpen = false; },
            "bi-circle-half", StatusLabel);
        builder.CloseRegion();
        if (statusDropOpen)
        {
            builder.OpenRegion(7);
            // The backdrop sits behind the open panel; a click anywhere on it closes the dropdown
            // without changing any filter.
            RenderDropBackdrop(builder, () => statusDropOpen = false);
            builder.CloseRegion();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "filter-drop-panel");
            builder.AddAttribute(10, "role", "group");
            builder.AddAttribute(11, "aria-label", "Filter by status");
            foreach (var s in StatusOptions)
            {
                builder.OpenElement(12, "label");
                builder.AddAttribute(13, "class", "filter-drop-item");
                builder.OpenElement(14, "input");
                builder.AddAttribute(15, "type", "checkbox");
                builder.AddAttribute(16, "checked", statusFilters.Contains(s));
                builder.AddAttribute(17, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleStatus(s, (bool)e.Value!)));
                builder.CloseElement();
                builder.AddContent(18, " ");
                builder.AddContent(19, s);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Category filter dropdown.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "filter-dropdown");
        builder.OpenRegion(22);
        RenderDropButton(builder, categoryFilters.Any(), categoryDropOpen,
            () => { categoryDropOpen = !categoryDropOpen; statusDropOpen = false; },
            "bi-tag", CategoryLabel);
        builder.CloseRegion();
        if (categoryDropOpen)
        {
            builder.OpenRegion(23);
            RenderDropBackdrop(builder, () => categoryDropOpen = false);
            builder.CloseRegion();
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "filter-drop-panel");
            builder.AddAttribute(26, "role", "group");
            builder.AddAttribute(27, "aria-label", "Filter by category");
            // One checkbox per category, each shown with its icon and display name; the checked
            // state is read from categoryFilters on every render.
            foreach (var cat in SensorMeta.AllCategories)
            {
                builder.OpenElement(28, "label");
                builder.AddAttribute(29, "class", "filter-drop-item");
                builder.OpenElement(30, "input");
                builder.AddAttribute(31, "type", "checkbox");
                builder.AddAttribute(32, "checked", categoryFilters.Contains(cat));
                builder.AddAttribute(33, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleCategory(cat, (bool)e.Value!)));
                builder.CloseElement();
                builder.AddContent(34, " ");
                builder.OpenElement(35, "i");
                builder.AddAttribute(36, "class", "bi " + SensorMeta.GetCategoryIcon(cat));
                builder.AddAttribute(37, "style", "width:14px; text-align:center;");
                builder.AddAttribute(38, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddContent(39, " ");
                builder.AddContent(40, SensorMeta.GetCategoryName(cat));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<SearchBox>(41);
        builder.AddComponentParameter(42, "Id", "sensor-search");
        builder.AddComponentParameter(43, "Label", "Search sensors by name");
        builder.AddComponentParameter(44, "Placeholder", "Search sensors…");
        builder.AddComponentParameter(45, "Style", "flex:1; min-width:160px; max-width:280px;");
        builder.AddComponentParameter(46, "Value", nameFilter);
        builder.AddComponentParameter(47, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => nameFilter = value));
        builder.CloseComponent();

        // The Clear button appears as soon as any of the three filters is active; an empty name
        // counts as no filter.
        if (statusFilters.Any() || categoryFilters.Any() || !string.IsNullOrEmpty(nameFilter))
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "btn-filter");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            builder.AddMarkupContent(52, "<i class=\"bi bi-x-circle me-1\" aria-hidden=\"true\"></i>Clear");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Active filter pills.
        if (statusFilters.Any() || categoryFilters.Any())
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "d-flex gap-2 flex-wrap align-items-center mt-2");
            foreach (var s in statusFilters)
            {
                builder.OpenRegion(55);
                // Each pill captures its own status in the lambda, so clicking its close button
                // removes only that entry from the set.
                RenderFilterPill(builder, s, "Remove status filter " + s, () => statusFilters.Remove(s));
                builder.CloseRegion();
            }
            foreach (var cat in categoryFilters.ToList())
            {
                var name = SensorMeta.GetCategoryName(cat);
                builder.OpenRegion(56);
                RenderFilterPill(builder, name, "Remove category filter " + name, () => categoryFilters.Remove(cat));
                builder.CloseRegion();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shared dropdown trigger: the active flag only changes the styling, while the open flag
    /// drives aria-expanded for assistive tech.
    /// </summary>
    private void RenderDropButton(RenderTreeBuilder builder, bool active, bool open, Action toggle,
        string icon, string label)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "filter-drop-btn " + (active ? "active" : ""));
        builder.AddAttribute(3, "aria-haspopup", "true");
        builder.AddAttribute(4, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.AddMarkupContent(6, "<i class=\"bi " + icon + "\" aria-hidden=\"true\"></i> ");
        builder.AddContent(7, label);
        builder.AddMarkupContent(8,
            " <i class=\"bi bi-chevron-down\" style=\"font-size:var(--fs-xs); opacity:0.6;\" aria-hidden=\"true\"></i>");
        builder.CloseElement();
    }

    private void RenderDropBackdrop(RenderTreeBuilder builder, Action close)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filter-drop-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, close));
        builder.CloseElement();
    }

    /// <summary>
    /// A removable filter chip; removeLabel is used both as the accessible name and as the tooltip
    /// of the small close button.
    /// </summary>
    private void RenderFilterPill(RenderTreeBuilder builder, string text, string removeLabel, Action remove)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "filter-active-pill");
        builder.AddContent(2, text);
        builder.AddContent(3, " ");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "aria-label", removeLabel);
        builder.AddAttribute(7, "title", removeLabel);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remove));
        builder.AddMarkupContent(9, "<i class=\"bi bi-x\" aria-hidden=\"true\"></i>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// aria-sort is null for columns that are not the current sort, and Blazor omits attributes
    /// whose value is null, so only the sorted header carries the attribute.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, string col, string label)
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", "th-sortable");
        builder.AddAttribute(2, "aria-sort", AriaSort(col));
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "sort-btn");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(col)));
        builder.AddContent(7, label + " ");
        builder.AddContent(8, SortIcon(col));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the table in three cases: skeleton rows while loading, the first visibleRows rows of
    /// the view with an optional Show more row, or an empty-state row.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        // View is read only after the first load completes, so no filtering or sorting runs
        // against the empty initial list.
        var rows = sensorsLoaded ? View : new List<SensorListRow>();
        // Caps the rendered rows. For example, 1,200 matching rows with visibleRows at 250 render
        // 250 rows plus a footer reading Showing 250 of 1,200 sensors.
        var shown = Math.Min(rows.Count, visibleRows);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "data-table responsive mb-0");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenRegion(6);
        RenderSortHeader(builder, "Name", "Sensor");
        builder.CloseRegion();
        builder.OpenRegion(7);
        RenderSortHeader(builder, "Site", "Place");
        builder.CloseRegion();
        builder.OpenRegion(8);
        RenderSortHeader(builder, "Type", "Type");
        builder.CloseRegion();
        builder.OpenRegion(9);
        RenderSortHeader(builder, "Status", "Status");
        builder.CloseRegion();
        builder.AddMarkupContent(10, "<th>Value</th>");
        builder.OpenRegion(11);
        RenderSortHeader(builder, "LastSeen", "Last Seen");
        builder.CloseRegion();
        builder.AddMarkupContent(12, "<th><span class=\"visually-hidden\">Actions</span></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "tbody");
        // Marks the body busy while the skeleton is shown, so assistive tech knows the content is
        // still loading.
        builder.AddAttribute(14, "aria-busy", sensorsLoaded ? "false" : "true");
        if (!sensorsLoaded)
        {
            builder.OpenComponent<SkeletonRows>(15);
            builder.AddComponentParameter(16, "Rows", 8);
            builder.AddComponentParameter(17, "Columns", 7);
            builder.CloseComponent();
        }
        else
        {
            // Each row gets its own region, so RenderSensorRow can reuse the same sequence numbers
            // on every iteration.
            for (var i = 0; i < shown; i++)
            {
                builder.OpenRegion(18);
                RenderSensorRow(builder, rows[i]);
                builder.CloseRegion();
            }

            // The paging footer spans all seven columns and appears only while some matching rows
            // are still hidden.
            if (rows.Count > shown)
            {
                builder.OpenElement(19, "tr");
                builder.OpenElement(20, "td");
                builder.AddAttribute(21, "colspan", "7");
                builder.AddAttribute(22, "class", "text-center py-3");
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "text-muted small me-2");
                builder.AddContent(25, $"Showing {shown:N0} of {rows.Count:N0} sensors");
                builder.CloseElement();
                builder.AddContent(26, " ");
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "btn-filter");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowMoreRows));
                builder.AddContent(31, "Show more");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The empty state has three cases. A failed fetch offers Try again; a successful fetch
            // with no sensors says none exist yet; otherwise the filters excluded every row.
            if (rows.Count == 0)
            {
                builder.OpenElement(32, "tr");
                builder.OpenElement(33, "td");
                builder.AddAttribute(34, "colspan", "7");
                builder.AddAttribute(35, "class", "text-center py-5");
                builder.AddMarkupContent(36, "<i class=\"bi bi-cpu\" style=\"font-size:2rem; color:var(--text-muted); "
                    + "display:block; margin-bottom:0.5rem;\" aria-hidden=\"true\"></i>");
                if (!sensorsFetched)
                {
                    builder.AddMarkupContent(37,
                        "<span class=\"text-muted small d-block mb-2\">The sensors could not be loaded.</span>\n");
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "type", "button");
                    builder.AddAttribute(40, "class", "btn-filter");
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                    builder.AddContent(42, "Try again");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "text-muted small");
                    builder.AddContent(45, allSensors.Count == 0 ? "No sensors yet." : "No sensors match the current filters.");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one clickable row. The whole row navigates to the sensor page by mouse or keyboard,
    /// and the cells show the name, place, type, status badge, value and last-seen time.
    /// </summary>
    private void RenderSensorRow(RenderTreeBuilder builder, SensorListRow r)
    {
        var sensorUrl = $"/sensors/{r.Id}";
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "row-link");
        builder.AddAttribute(2, "tabindex", "0");
        // The URL is computed once per row and captured by both the click and key handlers, so
        // they always navigate to the same place.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(sensorUrl)));
        builder.AddAttribute(4, "onkeydown",
            EventCallback.Factory.Create<KeyboardEventArgs>(this, e => RowKey(e, sensorUrl)));
        // Keying rows by sensor id lets the diff move existing row elements when sorting or
        // filtering reorders them, instead of rewriting every row in place.
        builder.SetKey(r.Id);

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "data-label", "Sensor");
        builder.AddAttribute(7, "class", "name-cell");
        builder.OpenComponent<TruncatedName>(8);
        builder.AddComponentParameter(9, "Text", r.Name);
        builder.AddComponentParameter(10, "Href", sensorUrl);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "td");
        builder.AddAttribute(12, "data-label", "Place");
        builder.AddAttribute(13, "class", "name-cell");
        builder.OpenComponent<TruncatedName>(14);
        builder.AddComponentParameter(15, "Text", r.SiteName);
        builder.AddComponentParameter(16, "Href", $"/places/{r.SiteId}");
        builder.AddComponentParameter(17, "Class", "breadcrumb-link text-muted");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "td");
        builder.AddAttribute(19, "data-label", "Type");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "type-chip");
        builder.OpenElement(22, "i");
        builder.AddAttribute(23, "class", "bi " + SensorMeta.GetCategoryIcon(r.Type) + " me-1");
        builder.AddAttribute(24, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddContent(25, SensorMeta.GetName(r.Type));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(26, "td");
        builder.AddAttribute(27, "data-label", "Status");
        builder.OpenComponent<StatusBadge>(28);
        builder.AddComponentParameter(29, "Sensor", (SensorStatus?)r.Status);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(30, "td");
        builder.AddAttribute(31, "data-label", "Value");
        builder.OpenElement(32, "span");
        // The value's CSS class comes from DisplayHelpers based on type, current value, status and
        // whether limits exist; the text itself comes from FormatValue below.
        builder.AddAttribute(33, "class", "fw-medium "
            + DisplayHelpers.SensorValueClass(r.Type, r.CurrentValue, r.Status, "", r.HasLimits));
        builder.AddContent(34, FormatValue(r));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "td");
        builder.AddAttribute(36, "data-label", "Last Seen");
        builder.OpenElement(37, "time");
        builder.AddAttribute(38, "class", "text-muted small");
        // The round-trip "o" format gives the time element a machine-readable ISO 8601 timestamp,
        // while the visible text is the tenant-clock formatted one.
        builder.AddAttribute(39, "datetime", r.LastSeen.ToString("o"));
        builder.AddContent(40, DisplayHelpers.Timestamp(r.LastSeen, Clock));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "td");
        builder.AddAttribute(42, "style", "text-align:right;");
        // Stops clicks in the actions cell from bubbling to the row's onclick, so following the
        // details link does not also fire the row navigation.
        builder.AddEventStopPropagationAttribute(43, "onclick", true);
        builder.OpenComponent<DetailsLink>(44);
        builder.AddComponentParameter(45, "Href", sensorUrl);
        builder.AddComponentParameter(46, "Label", "View sensor " + r.Name);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Hosts the add-sensor form in the shared Modal with a custom header. At step 2 the title
    /// names the chosen category, and the header adds a back arrow that returns to step 1.
    /// </summary>
    private void RenderAddModal(RenderTreeBuilder builder)
    {
        var modalTitle = sModalStep == 1
            ? "Add Sensor — Choose Category"
            : "Add Sensor — " + SensorMeta.GetCategoryName(sCategory!.Value);

        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Title", modalTitle);
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, CloseModal));
        builder.AddComponentParameter(3, "MaxWidth", "520px");
        // Backdrop clicks are turned off for this modal, leaving Cancel and the close buttons as
        // the ways out.
        builder.AddComponentParameter(4, "CloseOnBackdrop", false);
        builder.AddAttribute(5, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, "class", "modal-header");
            header.OpenElement(2, "div");
            header.AddAttribute(3, "class", "d-flex align-items-center gap-2");
            header.AddAttribute(4, "style", "min-width:0;");
            if (sModalStep == 2)
            {
                header.OpenComponent<IconButton>(5);
                header.AddComponentParameter(6, "Icon", "bi-arrow-left");
                header.AddComponentParameter(7, "Label", "Back to category list");
                header.AddComponentParameter(8, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => sModalStep = 1));
                header.CloseComponent();
            }
            header.OpenElement(9, "span");
            header.AddAttribute(10, "class", "modal-title");
            header.AddContent(11, modalTitle);
            header.CloseElement();
            header.CloseElement();
            header.OpenComponent<IconButton>(12);
            header.AddComponentParameter(13, "Icon", "bi-x-lg");
            header.AddComponentParameter(14, "Label", "Close");
            header.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderModalBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the place select at both steps. Step 1 then adds the category grid and a Cancel
    /// button and returns early. Step 2 adds the type select, the name input, any save error and
    /// the Add Sensor button.
    /// </summary>
    private void RenderModalBody(RenderTreeBuilder builder)
    {
        // Validation messages stay hidden until a save has been attempted; SaveSensor sets
        // showValidation before checking the fields.
        var siteInvalid = showValidation && selectedSiteId == 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, "<label class=\"field-label\" for=\"add-sensor-site\">Place "
            + "<span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "id", "add-sensor-site");
        builder.AddAttribute(5, "class", "field-input");
        builder.AddAttribute(6, "required", true);
        builder.AddAttribute(7, "aria-required", "true");
        // The select stays disabled and shows a loading placeholder until the on-demand place
        // fetch has completed.
        builder.AddAttribute(8, "disabled", !sitesLoaded);
        builder.AddAttribute(9, "aria-invalid", siteInvalid ? "true" : null);
        builder.AddAttribute(10, "aria-describedby", siteInvalid ? "add-sensor-site-error" : null);
        // Manual two-way binding: the value is formatted through BindConverter, and the binder
        // parses the chosen option back to an int. The placeholder option with value 0 means no
        // place is selected, and 0 is the value the validation rejects.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(selectedSiteId));
        builder.AddAttribute(12, "onchange",
            EventCallback.Factory.CreateBinder(this, (int value) => selectedSiteId = value, selectedSiteId));
        // Tells the renderer that the onchange binder updates the value attribute, so the
        // client-side value isn't overwritten with a stale one while the user is changing it.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "0");
        builder.AddContent(15, sitesLoaded ? "— Select a place —" : "Loading places…");
        builder.CloseElement();
        foreach (var site in sites)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", site.Id);
            builder.AddContent(18, site.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Shown only after the places have loaded and the list came back empty, pointing the user
        // to create a place first.
        if (sitesLoaded && sites.Count == 0)
        {
            builder.AddMarkupContent(19, "<div class=\"text-muted small mt-1\">You have no places yet. "
                + "<a href=\"/places\">Add a place</a> first, then add its sensors.</div>");
        }
        if (siteInvalid)
        {
            builder.AddMarkupContent(20,
                "<div class=\"field-error\" id=\"add-sensor-site-error\" role=\"alert\">Please select a place.</div>");
        }
        builder.CloseElement();

        if (sModalStep == 1)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "row g-2");
            builder.AddAttribute(23, "role", "group");
            builder.AddAttribute(24, "aria-label", "Sensor category");
            foreach (var cat in SensorMeta.AllCategories)
            {
                // The button matching the current sCategory renders as pressed, which matters when
                // returning from step 2.
                var active = sCategory == cat;
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "col-4");
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "cat-btn " + (active ? "active" : ""));
                builder.AddAttribute(30, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(cat)));
                builder.OpenElement(32, "i");
                builder.AddAttribute(33, "class", "bi " + SensorMeta.GetCategoryIcon(cat));
                builder.AddAttribute(34, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddContent(35, " ");
                builder.OpenElement(36, "span");
                builder.AddContent(37, SensorMeta.GetCategoryName(cat));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "modal-footer");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "btn-ghost");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddContent(44, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            // Step 1 ends here, so the type, name and save controls below are built only at step
            // 2.
            return;
        }

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "mb-3");
        builder.AddMarkupContent(47, "<label class=\"field-label\" for=\"add-sensor-type\">Type</label>\n");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "id", "add-sensor-type");
        builder.AddAttribute(50, "class", "field-input");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(sType));
        builder.AddAttribute(52, "onchange",
            EventCallback.Factory.CreateBinder<SensorType>(this, value => sType = value, sType));
        builder.SetUpdatesAttributeName("value");
        // The type options are limited to the chosen category; SelectCategory has already set
        // sType to the first of these types, so the select opens on a valid option.
        foreach (var type in SensorMeta.GetTypesInCategory(sCategory!.Value))
        {
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", type);
            builder.AddContent(55, SensorMeta.GetName(type));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        var nameInvalid = showValidation && string.IsNullOrWhiteSpace(sName);
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "mb-3");
        builder.AddMarkupContent(58, "<label class=\"field-label\" for=\"add-sensor-name\">Sensor Name "
            + "<span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "id", "add-sensor-name");
        builder.AddAttribute(61, "class", "field-input");
        builder.AddAttribute(62, "placeholder", "e.g. Main Entrance PIR");
        builder.AddAttribute(63, "required", true);
        builder.AddAttribute(64, "aria-required", "true");
        builder.AddAttribute(65, "aria-invalid", nameInvalid ? "true" : null);
        builder.AddAttribute(66, "aria-describedby", nameInvalid ? "add-sensor-name-error" : null);
        builder.AddAttribute(67, "value", BindConverter.FormatValue(sName));
        // Binds on every keystroke rather than on change, so the name's required-field error
        // clears as soon as text is typed after a failed save.
        builder.AddAttribute(68, "oninput",
            EventCallback.Factory.CreateBinder(this, (string value) => sName = value, sName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (nameInvalid)
        {
            builder.AddMarkupContent(69,
                "<div class=\"field-error\" id=\"add-sensor-name-error\" role=\"alert\">Sensor name is required.</div>");
        }
        builder.CloseElement();

        // Holds the exception message from a failed save; it is cleared at the start of each save
        // attempt and whenever the modal closes.
        if (!string.IsNullOrEmpty(sensorError))
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "field-error mb-3");
            builder.AddAttribute(72, "role", "alert");
            builder.AddContent(73, sensorError);
            builder.CloseElement();
        }

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "modal-footer");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "class", "btn-ghost");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddContent(80, "Cancel");
        builder.CloseElement();
        builder.AddContent(81, " ");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", "btn-accent");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSensor));
        builder.AddContent(86, "Add Sensor");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// All setup runs once, after the first interactive render. The first render therefore shows
    /// skeleton rows, and the tenant id, query filters, subscriptions and loads are set up
    /// afterwards.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return;
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tidClaim = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric tenant_id claim leaves tenantId at 0.
        tenantId = int.TryParse(tidClaim, out var tidVal) ? tidVal : 0;

        // Deep-link a filter from the dashboard, e.g. /sensors?status=Offline.
        var q = QueryHelpers.ParseQuery(new Uri(Nav.Uri).Query);
        if (q.TryGetValue("status", out var qs) && !string.IsNullOrEmpty(qs))
        {
            var s = qs.ToString();
            if (StatusOptions.Contains(s)) statusFilters.Add(s);
        }
        if (q.TryGetValue("category", out var qc) && Enum.TryParse<SensorCategory>(qc, out var cat))
            categoryFilters.Add(cat);

        // Debounced live refresh — any sensor status change re-reads the rows.
        _live = new LiveRefresh(RefreshLive,
            ex => UiErrors.Report(ex, "Live refresh"), LiveInterval);
        // These handlers are removed in Dispose; removing a handler that was never added is
        // harmless for C# events, so disposing before the first render completes does not fail.
        UpdateService.SensorUpdated += HandleSensorUpdated;
        ReconnectNotifier.OnReconnected += HandleReconnect;

        sections.Begin();
        // Independent loads run in PARALLEL; canEdit decides whether the
        // Add Sensor button renders, so the page waits for it rather than
        // popping it in later.
        await sections.WhenAll(
            LoadSensors(),
            sections.Section<bool>("canEdit", () => Access.CanEditAsync(), a => canEdit = a));
        sections.LogSummary("loaded");
    }

    /// <summary>
    /// Shared by the first load, Retry, the live refresh and a successful save. The tenant id is
    /// copied into a local, so the fetch delegate uses the value current at the time of the call.
    /// </summary>
    private Task LoadSensors()
    {
        var tid = tenantId;
        return sections.Section("sensors",
            () => DataService.GetSensorListRowsAsync(tid),
            rows => { allSensors = rows; sensorsFetched = true; _dataVersion++; },
            () => sensorsLoaded = true);
    }

    // Panel-level retry: clears the error / skeleton state so the table comes
    // back rendered as "loading" until the reload lands.
    private Task Retry()
    {
        // Resetting sensorsLoaded brings the skeleton back until the reload's final delegate sets
        // it again.
        sensorsLoaded = false;
        sections.Begin();
        return LoadSensors();
    }

    private async Task RefreshLive()
    {
        // Unlike Retry, sensorsLoaded stays true here, so the current rows remain on screen until
        // the fresh ones replace them.
        sections.Begin(); // no skeleton flash on live-refresh re-reads
        await LoadSensors();
    }

    private void HandleReconnect() => _live?.Request();

    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // Updates from other tenants are ignored; matching ones only request a refresh, and the
        // LiveRefresh decides when RefreshLive actually runs.
        if (tid == tenantId) _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Grows the row cap by 500 per click, for example from 250 to 750; the cap is not reduced
    /// again when filters change.
    /// </summary>
    private void ShowMoreRows() => visibleRows += MoreRows;

    /// <summary>
    /// Resets the form and opens the modal at step 1, then fetches places in the background. The
    /// method returns without waiting, so the modal appears at once with the place select disabled
    /// until the fetch completes.
    /// </summary>
    private void ShowAddModal()
    {
        if (!canEdit) return;
        sName = ""; sType = SensorType.DoorContact;
        sCategory = null;
        sModalStep = 1;
        // Preselects the only place if the list already holds exactly one from an earlier opening;
        // otherwise 0 leaves the placeholder selected.
        selectedSiteId = sites.Count == 1 ? sites[0].Id : 0;
        showValidation = false; sensorError = null;
        showModal = true;
        // Loaded on demand so the place list is fresh.
        var tid = tenantId;
        sections.Section("sites", () => DataService.GetSiteRefsAsync(tid), list =>
        {
            sites = list;
            // After the fresh list arrives, a single place is preselected only if the modal is
            // still open and the user has not picked a place in the meantime.
            if (showModal && selectedSiteId == 0 && list.Count == 1) selectedSiteId = list[0].Id;
        }, () => sitesLoaded = true);
    }

    private void SelectCategory(SensorCategory cat)
    {
        sCategory = cat;
        // Defaults the type to the first type in the category; if the category listed no types,
        // FirstOrDefault would give the enum's default value.
        sType = SensorMeta.GetTypesInCategory(cat).FirstOrDefault();
        sModalStep = 2;
    }

    /// <summary>
    /// Resets the visible modal state and the step. The name, type and place are left as they are,
    /// because ShowAddModal resets those on the next opening.
    /// </summary>
    private void CloseModal()
    {
        showModal = false; showValidation = false; sensorError = null;
        sModalStep = 1; sCategory = null;
    }

    private async Task SaveSensor()
    {
        // Re-checks edit rights at the moment of saving and returns silently when they are denied,
        // even though the button is already hidden from users without edit rights.
        if (!await Access.RequireEditAsync("AllSensors.SaveSensor")) return;
        showValidation = true; sensorError = null;
        // Both required fields are checked only after showValidation is set, so the render that
        // follows shows the matching errors. A name made only of spaces counts as empty.
        if (string.IsNullOrWhiteSpace(sName) || selectedSiteId == 0) return;
        try
        {
            // The unit is not entered by the user; it comes from the default unit for the chosen
            // type.
            var unit = SensorMeta.GetDefaultUnit(sType);
            var sensor = new Sensor { Name = sName, Type = sType, SiteId = selectedSiteId, Unit = unit };
            await DataService.CreateSensorAsync(sensor, tenantId);
            // Reloads the list so the new sensor appears; the reload bumps _dataVersion, so the
            // view is rebuilt on the next render.
            await LoadSensors();
            UiErrors.Notify($"Sensor {sName.Trim()} added");
            CloseModal();
        }
        catch (Exception ex) { sensorError = "Failed to save: " + ex.Message; }
    }

    /// <summary>
    /// Trigger text for the status dropdown: Status when nothing is selected, the single selected
    /// status, or a count such as 2 statuses.
    /// </summary>
    private string StatusLabel
    {
        get
        {
            if (statusFilters.Count == 0) return "Status";
            if (statusFilters.Count == 1) return statusFilters.First();
            return $"{statusFilters.Count} statuses";
        }
    }

    /// <summary>
    /// Same rule as StatusLabel, using the category's display name when exactly one category is
    /// selected, or a count such as 3 categories.
    /// </summary>
    private string CategoryLabel
    {
        get
        {
            if (categoryFilters.Count == 0) return "Category";
            if (categoryFilters.Count == 1) return SensorMeta.GetCategoryName(categoryFilters.First());
            return $"{categoryFilters.Count} categories";
        }
    }

    /// <summary>
    /// Because these are sets, checking an already present entry or unchecking an absent one
    /// changes nothing.
    /// </summary>
    private void ToggleStatus(string s, bool add)
    {
        if (add) statusFilters.Add(s);
        else statusFilters.Remove(s);
    }

    private void ToggleCategory(SensorCategory cat, bool add)
    {
        if (add) categoryFilters.Add(cat);
        else categoryFilters.Remove(cat);
    }

    /// <summary>
    /// Clears all three filters. The sort order and the row cap are left unchanged.
    /// </summary>
    private void ClearFilters()
    {
        statusFilters.Clear();
        categoryFilters.Clear();
        nameFilter = "";
    }

    /// <summary>
    /// Clicking the current sort column flips the direction; clicking another column switches to it
    /// in ascending order. For example, Name ascending, then Name again gives descending, then
    /// Status gives Status ascending.
    /// </summary>
    private void SortBy(string col)
    {
        if (sortColumn == col) sortAscending = !sortAscending;
        else { sortColumn = col; sortAscending = true; }
    }

    private string? AriaSort(string col) =>
        sortColumn != col ? null : (sortAscending ? "ascending" : "descending");

    /// <summary>
    /// The current sort column gets an up or down chevron; every other column gets a muted expand
    /// icon.
    /// </summary>
    private MarkupString SortIcon(string col)
    {
        if (sortColumn != col) return new MarkupString("<i class='bi bi-chevron-expand sort-icon sort-icon-inactive' aria-hidden='true'></i>");
        var icon = sortAscending ? "bi-chevron-up" : "bi-chevron-down";
        return new MarkupString($"<i class='bi {icon} sort-icon' aria-hidden='true'></i>");
    }

    private void RowKey(KeyboardEventArgs e, string url)
    {
        // Lets keyboard users open the focused row (tabindex 0) with Enter or Space; both key
        // names for the space bar are accepted.
        if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
            Nav.NavigateTo(url);
    }

    /// <summary>
    /// Memoized filtered and sorted rows. The key joins each filter set in sorted order, so the
    /// same selection made in a different order gives an equal key. The list is rebuilt only when
    /// the data version, a filter, the search text or the sort changes.
    /// </summary>
    private List<SensorListRow> View
    {
        get
        {
            var key = (_dataVersion, string.Join('|', statusFilters.Order()), string.Join('|', categoryFilters.Order()),
                nameFilter ?? "", sortColumn, sortAscending);
            if (key != _viewKey)
            {
                _view = SensorListView.Build(allSensors, statusFilters, categoryFilters, nameFilter,
                    sortColumn, sortAscending);
                _viewKey = key;
            }
            return _view;
        }
    }

    /// <summary>
    /// Offline and Warning rows show the status word in place of a reading; other rows are
    /// formatted from type, value and unit, with a flag saying whether the type counts as measuring
    /// given its limits.
    /// </summary>
    private static string FormatValue(SensorListRow s)
    {
        if (s.Status == SensorStatus.Offline) return "Offline";
        if (s.Status == SensorStatus.Warning) return "Warning";
        return SensorMeta.FormatValue(s.Type, s.CurrentValue, s.Unit,
            SensorMeta.IsMeasuring(s.Type, s.HasLimits));
    }

    /// <summary>
    /// Builds a new two-item trail on each access: Dashboard linking to the root, then the current
    /// page with no link.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => new()
    {
        new("Dashboard", "/"),
        new("All Sensors"),
    };

    /// <summary>
    /// Detaches both event handlers before disposing the refresher and the loader, so events raised
    /// after the page is gone no longer reach it.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// Nested attribute that fixes this page's render mode to interactive server; it is applied at
    /// the top of the class through the AllSensors.InteractiveServerRenderMode name.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
