/*
 * Renders the alarm panel list page as a hand-built render tree and lets the signed-in tenant add,
 * edit and delete panels and their zones. After the first render it reads the tenant id from the
 * user's claims, subscribes to sensor updates and reconnects, and loads the edit permission, panel
 * rows and active alarm states through the shared SectionLoader; the panel and state loads each
 * set a loaded flag that swaps skeleton rows for data. Sensor events for this tenant go to a
 * LiveRefresh built around RefreshLive, while reconnects call RefreshLive directly; both reload
 * panels and states. The add/edit modal keeps its form in the edit* fields, and saving writes the
 * panel, then any zone changes with the ids of zones removed in the dialog, then refreshes and
 * closes. Dispose detaches the handlers attached in OnAfterRenderAsync.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

// Burglar/fire alarm panel management section.
[Authorize]
[Microsoft.AspNetCore.Components.Route("/alarm-panels")]
[InteractiveServerMode]
public class AlarmPanels : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets injected services before any lifecycle method runs; the null!
    /// initialisers only silence nullability warnings until then.
    /// </summary>
    [Inject] private ILogger<AlarmPanels> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Header shared by the loading and loaded panel tables. Its seven columns must stay in step
    /// with the seven cells written per row in RenderPanelTable and with the SkeletonRows column
    /// count of 7.
    /// </summary>
    private const string PanelTableHead =
        "<thead><tr><th>Name</th>\r\n                    <th>Account Code</th>\r\n                    <th>Site</th>\r\n                    <th>Status</th>\r\n                    <th>Last Seen</th>\r\n                    <th>Zones</th>\r\n                    <th><span class=\"visually-hidden\">Actions</span></th></tr></thead>\r\n            ";

    /// <summary>
    /// Five-column header for both active-alarm tables, matching the five cells per row and the
    /// skeleton's Columns value of 5.
    /// </summary>
    private const string AlarmTableHead =
        "<thead><tr><th>Panel</th>\r\n                    <th>Zone</th>\r\n                    <th>Type</th>\r\n                    <th>Severity</th>\r\n                    <th>Since</th></tr></thead>\r\n            ";

    /// <summary>
    /// Taken from the tenant_id claim after the first render; 0 when the claim is missing or not an
    /// integer. Every data call captures it into a local before passing it on.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// Ids of panels whose account code is currently revealed. Because it is keyed by id rather
    /// than by row object, a reveal survives a live refresh that replaces the panels list.
    /// </summary>
    private readonly HashSet<int> shownCodes = new();

    /// <summary>
    /// The loaded flags separate "not fetched yet" (skeleton rows) from "fetched and empty"
    /// (empty-state panel, or no alarm section at all).
    /// </summary>
    private List<AlarmPanelRow> panels = new();
    private List<SensorState> activeStates = new();
    private bool panelsLoaded;
    private bool statesLoaded;

    /// <summary>
    /// Filled lazily by EnsureSitesAsync the first time the modal opens; the select shows a
    /// skeleton until sitesLoaded is true.
    /// </summary>
    private List<NamedId> sites = new();
    private bool sitesLoaded;

    /// <summary>
    /// Options for each zone's ZoneSensorSelect. They are fetched only from EditPanel, because the
    /// zone editor is shown only for a saved panel.
    /// </summary>
    private IReadOnlyList<NamedId> allSensors = Array.Empty<NamedId>();
    private bool sensorsLoaded;

    /// <summary>
    /// Modal form state, bound two-way in RenderPanelModalBody. editSiteId holds the select's
    /// string value, where the empty string means no site; SavePanel parses it back to a nullable
    /// int.
    /// </summary>
    private string editName = "";
    private string editAccountCode = "";
    private string editDescription = "";
    private string editSiteId = "";
    private List<AlarmPanelZone> editZones = new();
    /// <summary>
    /// False while an existing panel's zones are being fetched. SavePanel writes zones only when it
    /// is true, so the empty placeholder list is never sent as the zone set. ShowAddPanel sets it
    /// true at once.
    /// </summary>
    private bool editZonesLoaded;
    /// <summary>
    /// Created in OnInitialized. The panel, state, site, sensor and zone loads all run through its
    /// Section calls.
    /// </summary>
    private SectionLoader sections = null!;

    private bool showPanelModal;
    /// <summary>
    /// Null while adding. While editing it holds the fetched entity, and its positive Id switches
    /// the modal to edit wording and shows the token and zone editor.
    /// </summary>
    private AlarmPanel? editingPanel;
    private string modalError = "";

    /// <summary>
    /// Ids of saved zones that were confirmed for removal in the modal. They are passed to
    /// UpsertPanelZonesAsync on save and cleared on save, open and close.
    /// </summary>
    private readonly List<int> removedZoneIds = new();

    /// <summary>
    /// A non-null panelToDelete or zoneToRemove makes BuildRenderTree append the matching
    /// ConfirmDialog; setting it back to null removes the dialog on the next render.
    /// </summary>
    private AlarmPanelRow? panelToDelete;
    private bool isDeleting;
    private AlarmPanelZone? zoneToRemove;
    /// <summary>
    /// Gates the add, settings and delete controls and ShowAddPanel. EditPanel, SavePanel and
    /// DeletePanel check again through Access.RequireEditAsync before acting.
    /// </summary>
    private bool canEdit;

    /// <summary>
    /// Writes, in order, the title, breadcrumb, header, panel table, active alarms, and then the
    /// modal and the two confirm dialogs, each only while its state is set. Sequence numbers are
    /// fixed per source position, and the helpers use their own ranges (15–112, 113–155, 161–325).
    /// This lets the diff match frames between renders; reusing a number at another position would
    /// make frames mismatch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddMarkupContent(2, "Alarm Panels — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<Breadcrumb>(4);
        // The last crumb gets a null link, since it stands for the page being shown.
        builder.AddComponentParameter(5, "Items", new List<BreadcrumbItem>
        {
            new BreadcrumbItem("Dashboard", "/"),
            new BreadcrumbItem("Alarm Panels", null),
        });
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-items-center justify-content-between mb-4");
        builder.AddMarkupContent(9, "<div><h4 class=\"page-title mb-1\">Alarm Panels</h4>\r\n        <p class=\"text-muted mb-0\">Manage burglar/fire alarm panels and their zones</p></div>");
        // Hidden when the user cannot edit; ShowAddPanel repeats the check, so a stray call also
        // does nothing.
        if (canEdit)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn-accent");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddPanel));
            builder.AddMarkupContent(14, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i> Add Panel\r\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();

        RenderPanelTable(builder);
        RenderActiveAlarms(builder);

        if (showPanelModal)
        {
            builder.OpenComponent<Modal>(156);
            // editingPanel?.Id > 0 evaluates to false when editingPanel is null, because a lifted
            // comparison against null is false. A new panel therefore gets the "Add Alarm Panel"
            // title.
            builder.AddComponentParameter(157, "Title", editingPanel?.Id > 0 ? "Edit Panel" : "Add Alarm Panel");
            builder.AddComponentParameter(158, "OnClose", EventCallback.Factory.Create(this, CloseModal));
            builder.AddComponentParameter(159, "MaxWidth", "600px");
            // The body is passed as a method group, so it is re-run whenever the Modal renders its
            // child content and always reads the current edit fields.
            builder.AddComponentParameter(160, "ChildContent", (RenderFragment)RenderPanelModalBody);
            builder.CloseComponent();
        }

        if (zoneToRemove is not null)
        {
            builder.OpenComponent<ConfirmDialog>(326);
            builder.AddComponentParameter(327, "Title", "Remove zone?");
            builder.AddComponentParameter(328, "ConfirmText", "Remove");
            builder.AddComponentParameter(329, "OnConfirm", EventCallback.Factory.Create(this, DoRemoveZone));
            // Cancelling only clears zoneToRemove. The zone stays in editZones and nothing is
            // added to removedZoneIds.
            builder.AddComponentParameter(330, "OnCancel", EventCallback.Factory.Create(this, () => { zoneToRemove = null; }));
            builder.AddComponentParameter(331, "ChildContent", (RenderFragment)(body =>
            {
                body.AddMarkupContent(332, "\r\n        This removes ");
                body.OpenElement(333, "strong");
                body.AddContent(334, ZoneDisplayName(zoneToRemove!));
                body.CloseElement();
                body.AddMarkupContent(335, " from the zone list of this panel.\r\n    ");
            }));
            builder.CloseComponent();
        }

        if (panelToDelete is not null)
        {
            builder.OpenComponent<ConfirmDialog>(336);
            builder.AddComponentParameter(337, "Title", "Delete panel?");
            builder.AddComponentParameter(338, "ConfirmText", "Delete");
            // DeletePanel re-checks edit rights and clears panelToDelete only after a successful
            // delete, so the dialog stays open if the delete throws.
            builder.AddComponentParameter(339, "OnConfirm", EventCallback.Factory.Create(this, DeletePanel));
            builder.AddComponentParameter(340, "OnCancel", EventCallback.Factory.Create(this, () => { panelToDelete = null; }));
            // isDeleting is true for the duration of the delete call, so the dialog can show
            // progress and block a second confirm.
            builder.AddComponentParameter(341, "Busy", isDeleting);
            builder.AddComponentParameter(342, "ChildContent", (RenderFragment)(body =>
            {
                body.AddMarkupContent(343, "\r\n        This permanently deletes ");
                body.OpenElement(344, "strong");
                body.AddContent(345, panelToDelete!.Name);
                body.CloseElement();
                body.AddMarkupContent(346, " and all its zones and alarm states.\r\n    ");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one of three states: skeleton rows while panels load, an empty-state prompt when
    /// none exist, or the full table with one clickable row per panel.
    /// </summary>
    private void RenderPanelTable(RenderTreeBuilder builder)
    {
        if (!panelsLoaded)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "panel p-0 overflow-hidden mb-4");
            builder.AddAttribute(17, "aria-busy", "true");
            builder.OpenElement(18, "table");
            builder.AddAttribute(19, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(20, PanelTableHead);
            builder.OpenElement(21, "tbody");
            builder.OpenComponent<SkeletonRows>(22);
            builder.AddComponentParameter(23, "Rows", 4);
            builder.AddComponentParameter(24, "Columns", 7);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Reached only after loading, so an empty list here means the tenant truly has no panels.
        if (!panels.Any())
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "panel text-center py-5");
            builder.AddMarkupContent(27, "<i class=\"bi bi-shield-lock\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\r\n        ");
            builder.AddMarkupContent(28, "<div class=\"panel-title mb-1\">No alarm panels yet</div>\r\n        ");
            builder.AddMarkupContent(29, "<p class=\"text-muted small mb-3\">Add a panel to start receiving SIA DC-09 or Contact ID alarm events.</p>");
            if (canEdit)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "btn-accent");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddPanel));
                builder.AddMarkupContent(34, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add Panel");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "panel p-0 overflow-hidden mb-4");
        builder.OpenElement(37, "table");
        builder.AddAttribute(38, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(39, PanelTableHead);
        builder.OpenElement(40, "tbody");
        foreach (var panel in panels)
        {
            // One href per row is built here and shared by the row click, the keyboard handler and
            // the DetailsLink.
            var panelHref = $"/alarm-panels/{panel.Id}";
            builder.OpenElement(41, "tr");
            builder.AddAttribute(42, "class", "row-link");
            builder.AddAttribute(43, "tabindex", "0");
            // The whole row navigates on click. Inner controls stop propagation so that their own
            // clicks do not also trigger this handler.
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(panelHref)));
            // Keyboard access for the tabindex=0 row; see RowKey for the accepted keys.
            builder.AddAttribute(45, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => RowKey(e, panelHref)));

            builder.OpenElement(46, "td");
            builder.AddAttribute(47, "data-label", "Name");
            builder.OpenElement(48, "a");
            builder.AddAttribute(49, "href", "/alarm-panels/" + panel.Id);
            // The anchor navigates by itself, so stopping propagation keeps the row's onclick from
            // firing a second NavigateTo.
            builder.AddEventStopPropagationAttribute(50, "onclick", true);
            builder.AddAttribute(51, "style", "color:var(--text-primary); text-decoration:none; font-weight:600;");
            builder.AddContent(52, panel.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(panel.Description))
            {
                builder.AddMarkupContent(53, "<br>");
                builder.OpenElement(54, "small");
                builder.AddAttribute(55, "class", "text-muted");
                builder.AddContent(56, panel.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                        ");

            builder.OpenElement(58, "td");
            builder.AddAttribute(59, "data-label", "Account Code");
            // Stops Enter or Space on the reveal button from bubbling to the row and navigating
            // away.
            builder.AddEventStopPropagationAttribute(60, "onkeydown", true);
            // Read per row from shownCodes, so toggling one panel's code leaves the others masked.
            var codeShown = shownCodes.Contains(panel.Id);
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "d-flex align-items-center gap-1");
            if (codeShown)
            {
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "style", "color:var(--text-primary);");
                builder.AddContent(65, panel.AccountCode);
                builder.CloseElement();
            }
            else
            {
                // A fixed mask is shown instead of the code, and the screen-reader text states
                // that the code is hidden.
                builder.AddMarkupContent(66, "<span style=\"color:var(--text-primary);\" aria-hidden=\"true\">••••••</span>\r\n                                    ");
                builder.AddMarkupContent(67, "<span class=\"visually-hidden\">Account code hidden</span>");
            }
            builder.OpenComponent<IconButton>(68);
            builder.AddComponentParameter(69, "Icon", codeShown ? "bi-eye-slash" : "bi-eye");
            builder.AddComponentParameter(70, "Plain", true);
            builder.AddComponentParameter(71, "StopPropagation", true);
            builder.AddComponentParameter(72, "Label", (codeShown ? "Hide" : "Show") + " account code of " + panel.Name);
            // The lambda captures this iteration's panel, so each button toggles its own id.
            builder.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCode(panel.Id)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n                        ");

            builder.OpenElement(75, "td");
            builder.AddAttribute(76, "data-label", "Site");
            // Panels without a site show a dash.
            builder.AddContent(77, panel.SiteName ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n                        ");

            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "data-label", "Status");
            builder.OpenComponent<StatusBadge>(81);
            builder.AddComponentParameter(82, "Sensor", (SensorStatus?)panel.Status);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n                        ");

            builder.OpenElement(84, "td");
            builder.AddAttribute(85, "data-label", "Last Seen");
            builder.AddAttribute(86, "class", "text-muted small");
            // The last-seen value is formatted against the tenant clock rather than server time.
            builder.AddContent(87, DisplayHelpers.FormatLastSeen(panel.LastSeen, Clock));
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                        ");

            builder.OpenElement(89, "td");
            builder.AddAttribute(90, "data-label", "Zones");
            builder.AddContent(91, panel.ZoneCount);
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                        ");

            builder.OpenElement(93, "td");
            builder.AddAttribute(94, "class", "text-end");
            // Stops key presses on the action buttons from reaching the row's navigation handler.
            builder.AddEventStopPropagationAttribute(95, "onkeydown", true);
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "d-flex gap-1 justify-content-end");
            if (canEdit)
            {
                builder.OpenComponent<IconButton>(98);
                builder.AddComponentParameter(99, "Href", $"/alarm-panels/{panel.Id}/settings");
                builder.AddComponentParameter(100, "Icon", "bi-gear");
                builder.AddComponentParameter(101, "Label", "Settings for " + panel.Name);
                builder.AddComponentParameter(102, "StopPropagation", true);
                builder.CloseComponent();
                builder.AddMarkupContent(103, "\r\n                                    ");
                builder.OpenComponent<IconButton>(104);
                builder.AddComponentParameter(105, "Icon", "bi-trash");
                builder.AddComponentParameter(106, "Label", "Delete panel " + panel.Name);
                builder.AddComponentParameter(107, "Danger", true);
                // Only stages the panel for the confirm dialog; nothing is deleted until
                // DeletePanel runs.
                builder.AddComponentParameter(108, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(panel)));
                builder.AddComponentParameter(109, "StopPropagation", true);
                builder.CloseComponent();
            }
            // Rendered even for read-only users, so every row keeps an explicit details link.
            builder.OpenComponent<DetailsLink>(110);
            builder.AddComponentParameter(111, "Href", panelHref);
            builder.AddComponentParameter(112, "Label", "View alarm panel " + panel.Name);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// While loading it shows a heading and two skeleton rows. Once loaded, an empty state list
    /// renders nothing at all, heading included.
    /// </summary>
    private void RenderActiveAlarms(RenderTreeBuilder builder)
    {
        if (!statesLoaded)
        {
            builder.AddMarkupContent(113, "<h5 class=\"section-title\">Active Alarms</h5>\r\n    ");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "panel p-0 overflow-hidden mb-4");
            builder.AddAttribute(116, "aria-busy", "true");
            builder.OpenElement(117, "table");
            builder.AddAttribute(118, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(119, AlarmTableHead);
            builder.OpenElement(120, "tbody");
            builder.OpenComponent<SkeletonRows>(121);
            builder.AddComponentParameter(122, "Rows", 2);
            builder.AddComponentParameter(123, "Columns", 5);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (!activeStates.Any()) return;

        builder.AddMarkupContent(124, "<h5 class=\"section-title\">Active Alarms</h5>\r\n    ");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "panel p-0 overflow-hidden mb-4");
        builder.OpenElement(127, "table");
        builder.AddAttribute(128, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(129, AlarmTableHead);
        builder.OpenElement(130, "tbody");
        foreach (var state in activeStates)
        {
            builder.OpenElement(131, "tr");

            builder.OpenElement(132, "td");
            builder.AddAttribute(133, "data-label", "Panel");
            // If the state has no loaded Panel navigation, the panel id is shown instead, e.g.
            // "Panel 12".
            builder.AddContent(134, state.Panel?.Name ?? $"Panel {state.PanelId}");
            builder.CloseElement();
            builder.AddMarkupContent(135, "\r\n                        ");

            builder.OpenElement(136, "td");
            builder.AddAttribute(137, "data-label", "Zone");
            builder.AddContent(138, "Zone ");
            // States without a zone number show "Zone —".
            builder.AddContent(139, state.ZoneNumber?.ToString() ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                        ");

            builder.OpenElement(141, "td");
            builder.AddAttribute(142, "data-label", "Type");
            // Underscores are shown as spaces, e.g. "fire_alarm" becomes "fire alarm".
            builder.AddContent(143, state.EventType.Replace("_", " "));
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n                        ");

            builder.OpenElement(145, "td");
            builder.AddAttribute(146, "data-label", "Severity");
            builder.OpenComponent<SeverityBadge>(147);
            builder.AddComponentParameter(148, "Event", (EventSeverity?)state.Severity);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n                        ");

            builder.OpenElement(150, "td");
            builder.AddAttribute(151, "data-label", "Since");
            builder.AddAttribute(152, "class", "text-muted small");
            builder.OpenElement(153, "time");
            // The "o" format gives the ISO 8601 round-trip form that the time element's datetime
            // attribute expects, while the visible text uses the tenant clock.
            builder.AddAttribute(154, "datetime", state.ActiveSince.ToString("o"));
            builder.AddContent(155, DisplayHelpers.Timestamp(state.ActiveSince, Clock));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the modal form in the order name, account code, site, description, then the token and
    /// zone editor for saved panels only, the error line and the footer. Every field writes
    /// straight into the edit* fields; nothing is saved until SavePanel.
    /// </summary>
    private void RenderPanelModalBody(RenderTreeBuilder body)
    {
        body.OpenElement(161, "div");
        body.AddAttribute(162, "class", "mb-3");
        body.AddMarkupContent(163, "<label class=\"field-label\" for=\"panel-name\">Panel Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\r\n                ");
        body.OpenElement(164, "input");
        body.AddAttribute(165, "id", "panel-name");
        body.AddAttribute(166, "class", "field-input");
        body.AddAttribute(167, "placeholder", "e.g. Main Office DSC");
        body.AddAttribute(168, "required");
        body.AddAttribute(169, "aria-required", "true");
        body.AddAttribute(170, "value", BindConverter.FormatValue(editName));
        // The name binds on oninput, so editName is current on each keystroke. Description binds
        // on onchange and updates only when the field commits.
        body.AddAttribute(171, "oninput", EventCallback.Factory.CreateBinder(this, v => editName = v, editName));
        // Tells the renderer that the browser changes the value attribute itself, so it does not
        // overwrite the typed text during diffing.
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(172, "\r\n            ");

        body.OpenElement(173, "div");
        body.AddAttribute(174, "class", "row g-3 mb-3");
        body.OpenElement(175, "div");
        body.AddAttribute(176, "class", "col-md-5");
        body.AddMarkupContent(177, "<label class=\"field-label\" for=\"panel-account-code\">\r\n                        Account Code <span class=\"text-accent\" aria-hidden=\"true\">*</span>\r\n                        <span class=\"text-muted ms-1\" style=\"font-weight:400; font-size:var(--fs-xs);\">SIA ≤ 8 chars · CID = 4 hex</span></label>\r\n                    ");
        body.OpenElement(178, "div");
        body.AddAttribute(179, "class", "d-flex gap-1");
        body.OpenElement(180, "input");
        body.AddAttribute(181, "id", "panel-account-code");
        body.AddAttribute(182, "class", "field-input");
        body.AddAttribute(183, "style", "font-family:var(--font-mono);");
        body.AddAttribute(184, "placeholder", "e.g. 1A2B");
        // Caps input at eight characters in the browser. SavePanel itself checks only that the
        // code is not blank.
        body.AddAttribute(185, "maxlength", "8");
        body.AddAttribute(186, "required");
        body.AddAttribute(187, "aria-required", "true");
        body.AddAttribute(188, "value", BindConverter.FormatValue(editAccountCode));
        body.AddAttribute(189, "oninput", EventCallback.Factory.CreateBinder(this, v => editAccountCode = v, editAccountCode));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.AddMarkupContent(190, "\r\n                        ");
        body.OpenComponent<IconButton>(191);
        body.AddComponentParameter(192, "Icon", "bi-arrow-clockwise");
        body.AddComponentParameter(193, "Label", "Generate a new account code");
        // Replaces the current code with a freshly generated one without touching the other
        // fields.
        body.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegenerateAccountCode));
        body.CloseComponent();
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(195, "\r\n                ");

        body.OpenElement(196, "div");
        body.AddAttribute(197, "class", "col-md-7");
        body.AddMarkupContent(198, "<label class=\"field-label\" for=\"panel-site\">Site</label>");
        // The modal can open before sites arrive, because ShowAddPanel and EditPanel set
        // showPanelModal before awaiting the load.
        if (!sitesLoaded)
        {
            body.OpenComponent<SkeletonBlock>(199);
            body.AddComponentParameter(200, "Width", "100%");
            body.AddComponentParameter(201, "Height", "2rem");
            body.AddComponentParameter(202, "Label", "Loading the sites…");
            body.CloseComponent();
        }
        else
        {
            body.OpenElement(203, "select");
            body.AddAttribute(204, "id", "panel-site");
            body.AddAttribute(205, "class", "field-input");
            body.AddAttribute(206, "value", BindConverter.FormatValue(editSiteId));
            body.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, v => editSiteId = v, editSiteId));
            body.SetUpdatesAttributeName("value");
            body.OpenElement(208, "option");
            // The empty value option maps to editSiteId "", which SavePanel turns into a null
            // SiteId.
            body.AddAttribute(209, "value");
            body.AddMarkupContent(210, "— No site —");
            body.CloseElement();
            foreach (var site in sites)
            {
                body.OpenElement(211, "option");
                body.AddAttribute(212, "value", site.Id);
                body.AddContent(213, site.Name);
                body.CloseElement();
            }
            body.CloseElement();
        }
        body.CloseElement();
        body.CloseElement();
        body.AddMarkupContent(214, "\r\n            ");

        body.OpenElement(215, "div");
        body.AddAttribute(216, "class", "mb-4");
        body.AddMarkupContent(217, "<label class=\"field-label\" for=\"panel-description\">Description <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>\r\n                ");
        body.OpenElement(218, "input");
        body.AddAttribute(219, "id", "panel-description");
        body.AddAttribute(220, "class", "field-input");
        body.AddAttribute(221, "placeholder", "e.g. Bosch Solution 2000, main building");
        body.AddAttribute(222, "value", BindConverter.FormatValue(editDescription));
        body.AddAttribute(223, "onchange", EventCallback.Factory.CreateBinder(this, v => editDescription = v, editDescription));
        body.SetUpdatesAttributeName("value");
        body.CloseElement();
        body.CloseElement();

        // New panels have no token or zones yet, so this editor appears only once editingPanel has
        // a positive Id.
        if (editingPanel?.Id > 0)
        {
            RenderTokenAndZones(body);
        }

        // Set by SavePanel's validation or by an expected service exception; rendered as an alert
        // so it is announced.
        if (!string.IsNullOrEmpty(modalError))
        {
            body.OpenElement(309, "div");
            body.AddAttribute(310, "class", "field-error mb-3");
            body.AddAttribute(311, "role", "alert");
            body.AddContent(312, modalError);
            body.CloseElement();
        }

        body.OpenElement(313, "div");
        body.AddAttribute(314, "class", "modal-footer");
        body.OpenElement(315, "button");
        body.AddAttribute(316, "type", "button");
        body.AddAttribute(317, "class", "btn-ghost");
        body.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        body.AddContent(319, "Cancel");
        body.CloseElement();
        body.AddMarkupContent(320, "\r\n                ");
        body.OpenElement(321, "button");
        body.AddAttribute(322, "type", "button");
        body.AddAttribute(323, "class", "btn-accent");
        // The button label follows the same editingPanel?.Id > 0 test as the modal title.
        body.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePanel));
        body.AddContent(325, editingPanel?.Id > 0 ? "Save Changes" : "Create Panel");
        body.CloseElement();
        body.CloseElement();
    }

    // Ingest token and zone editor, shown only for a saved panel.
    private void RenderTokenAndZones(RenderTreeBuilder body)
    {
        body.OpenElement(224, "div");
        body.AddAttribute(225, "style", "border-top:1px solid var(--border); margin-bottom:1rem; padding-top:1rem;");
        body.AddMarkupContent(226, "<label class=\"field-label mb-1\" for=\"panel-token\">Ingest Token <span class=\"text-muted\" style=\"font-weight:400; font-size:var(--fs-xs);\">— for HTTP submissions</span></label>\r\n                    ");
        body.OpenElement(227, "div");
        body.AddAttribute(228, "class", "d-flex gap-1 mb-3");
        body.OpenElement(229, "input");
        body.AddAttribute(230, "id", "panel-token");
        body.AddAttribute(231, "class", "field-input");
        body.AddAttribute(232, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
        body.AddAttribute(233, "readonly");
        // Read-only display; the token can be copied but not edited here.
        body.AddAttribute(234, "value", editingPanel!.Token);
        body.CloseElement();
        body.AddMarkupContent(235, "\r\n                        ");
        body.OpenComponent<IconButton>(236);
        body.AddComponentParameter(237, "Icon", "bi-clipboard");
        body.AddComponentParameter(238, "Label", "Copy token");
        body.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            new Func<Task>(() => CopyToClipboard(editingPanel!.Token.ToString()))));
        body.CloseComponent();
        body.CloseElement();
        body.AddMarkupContent(240, "\r\n\r\n                    ");

        body.OpenElement(241, "div");
        body.AddAttribute(242, "class", "d-flex align-items-center justify-content-between mb-2");
        body.AddMarkupContent(243, "<span class=\"field-label mb-0\" id=\"panel-zones-label\">Zones</span>\r\n                        ");
        body.OpenElement(244, "button");
        body.AddAttribute(245, "type", "button");
        body.AddAttribute(246, "class", "btn-ghost");
        body.AddAttribute(247, "style", "font-size:var(--fs-sm); padding:0.25rem 0.6rem;");
        // New rows are appended locally and saved only with the panel; see AddZoneRow for the
        // numbering.
        body.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddZoneRow));
        body.AddMarkupContent(249, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add Zone\r\n                        ");
        body.CloseElement();
        body.CloseElement();

        // Shown while EditPanel's zone load is pending; editZonesLoaded also stops SavePanel from
        // writing zones meanwhile.
        if (!editZonesLoaded)
        {
            body.OpenElement(250, "table");
            body.AddAttribute(251, "class", "data-table mb-0");
            body.AddAttribute(252, "style", "font-size:var(--fs-sm);");
            body.AddAttribute(253, "aria-labelledby", "panel-zones-label");
            body.AddAttribute(254, "aria-busy", "true");
            body.OpenElement(255, "tbody");
            body.OpenComponent<SkeletonRows>(256);
            body.AddComponentParameter(257, "Rows", 3);
            body.AddComponentParameter(258, "Columns", 4);
            body.CloseComponent();
            body.CloseElement();
            body.CloseElement();
        }
        else if (editZones.Any())
        {
            body.OpenElement(259, "table");
            body.AddAttribute(260, "class", "data-table mb-0");
            body.AddAttribute(261, "style", "font-size:var(--fs-sm);");
            body.AddAttribute(262, "aria-labelledby", "panel-zones-label");
            body.AddMarkupContent(263, "<thead><tr><th style=\"width:72px;\">Zone #</th>\r\n                                    <th>Name</th>\r\n                                    <th>Linked Sensor</th>\r\n                                    <th style=\"width:36px;\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>\r\n                            ");
            body.OpenElement(264, "tbody");
            // The index only builds unique element ids and labels, e.g. "zone-number-0" and "Zone
            // 1 number" for the first row.
            foreach (var (z, idx) in editZones.Select((zone, i) => (zone, i)))
            {
                body.OpenElement(265, "tr");

                body.OpenElement(266, "td");
                body.AddAttribute(267, "style", "padding:0.25rem 0.5rem;");
                body.OpenElement(268, "input");
                body.AddAttribute(269, "type", "number");
                body.AddAttribute(270, "inputmode", "numeric");
                body.AddAttribute(271, "id", $"zone-number-{idx}");
                body.AddAttribute(272, "aria-label", $"Zone {idx + 1} number");
                body.AddAttribute(273, "class", "field-input");
                body.AddAttribute(274, "style", "padding:0.2rem 0.35rem; font-size:var(--fs-sm);");
                body.AddAttribute(275, "min", "1");
                body.AddAttribute(276, "max", "999");
                // Invariant culture keeps the number format independent of the server culture when
                // formatting and parsing the zone number.
                body.AddAttribute(277, "value", BindConverter.FormatValue(z.ZoneNumber, CultureInfo.InvariantCulture));
                // The binder mutates the AlarmPanelZone object held in editZones in place, so the
                // edit is kept in the list sent on save.
                body.AddAttribute(278, "onchange", EventCallback.Factory.CreateBinder(this, v => z.ZoneNumber = v, z.ZoneNumber, CultureInfo.InvariantCulture));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(279, "\r\n                                        ");

                body.OpenElement(280, "td");
                body.AddAttribute(281, "style", "padding:0.25rem 0.5rem;");
                body.OpenElement(282, "input");
                body.AddAttribute(283, "id", $"zone-name-{idx}");
                body.AddAttribute(284, "aria-label", $"Zone {idx + 1} name");
                body.AddAttribute(285, "class", "field-input");
                body.AddAttribute(286, "style", "padding:0.2rem 0.35rem; font-size:var(--fs-sm);");
                body.AddAttribute(287, "placeholder", "e.g. Front Door");
                body.AddAttribute(288, "value", BindConverter.FormatValue(z.ZoneName));
                body.AddAttribute(289, "onchange", EventCallback.Factory.CreateBinder(this, v => z.ZoneName = v, z.ZoneName));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(290, "\r\n                                        ");

                body.OpenElement(291, "td");
                body.AddAttribute(292, "style", "padding:0.25rem 0.5rem;");
                body.OpenComponent<ZoneSensorSelect>(293);
                body.AddComponentParameter(294, "Id", $"zone-sensor-{idx}");
                body.AddComponentParameter(295, "AriaLabel", $"Zone {idx + 1} linked sensor");
                body.AddComponentParameter(296, "Options", allSensors);
                body.AddComponentParameter(297, "Value", z.SensorId);
                body.AddComponentParameter(298, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { z.SensorId = v; }));
                // Keying the select by its zone object keeps each component instance attached to
                // the same zone when rows above it are removed.
                body.SetKey(z);
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(299, "\r\n                                        ");

                body.OpenElement(300, "td");
                body.AddAttribute(301, "style", "padding:0.25rem 0.35rem;");
                body.OpenComponent<IconButton>(302);
                body.AddComponentParameter(303, "Icon", "bi-trash");
                body.AddComponentParameter(304, "Label", "Remove zone " + ZoneDisplayName(z));
                body.AddComponentParameter(305, "Danger", true);
                body.AddComponentParameter(306, "Plain", true);
                // Unsaved rows vanish at once, while saved ones go through the confirm dialog.
                body.AddComponentParameter(307, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveZoneRow(z)));
                body.CloseComponent();
                body.CloseElement();

                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
        }
        else
        {
            // Shown when loading has finished and the panel has no zones, or after every row has
            // been removed.
            body.AddMarkupContent(308, "<p class=\"text-muted small mb-0\">No zones yet. Add zones to map panel points to Cyrerix sensors.</p>");
        }
        body.CloseElement();
    }

    /// <summary>
    /// Enter and Space activate the row like a click; every other key is ignored.
    /// </summary>
    private void RowKey(KeyboardEventArgs e, string href)
    {
        if (e.Key is "Enter" or " ")
        {
            Nav.NavigateTo(href);
        }
    }

    /// <summary>
    /// Set.Remove returns false when the id was absent, so one call toggles both ways: for id 7,
    /// the first click adds it (shown) and the second removes it (masked).
    /// </summary>
    private void ToggleCode(int panelId)
    {
        if (!shownCodes.Remove(panelId))
        {
            shownCodes.Add(panelId);
        }
    }

    /// <summary>
    /// Created on first render and handed RefreshLive; sensor events call Request on it rather than
    /// reloading directly.
    /// </summary>
    private LiveRefresh? _live;

    /// <summary>
    /// The dispatcher passed in runs each section's state update on the renderer's context and then
    /// re-renders. This lets results arriving from any thread update the page.
    /// </summary>
    protected override void OnInitialized()
    {
        sections = new SectionLoader("AlarmPanels", Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);
    }

    /// <summary>
    /// Runs only once, after the first render, so the page is first shown in its skeleton state. It
    /// resolves the tenant, attaches live-update handlers, and loads permission, panels and states
    /// together.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The non-zero tenantId check stops setup from running twice if firstRender is seen again
        // for this instance.
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenant = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric claim leaves tenantId at 0, and all loads below are issued with
        // that value.
        tenantId = int.TryParse(tenant, out var t) ? t : 0;

        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));
        // The handlers are attached here and detached in Dispose; OnUpdate ignores events for
        // other tenants.
        UpdateService.SensorUpdated += OnUpdate;
        ReconnectNotifier.OnReconnected += Reload;

        sections.Begin();
        // The access section only sets canEdit; it has no loaded flag, so buttons appear once it
        // completes.
        var access = sections.Section("access", () => Access.CanEditAsync(), v => canEdit = v);
        await sections.WhenAll(access, LoadPanels(), LoadStates());
        // Writes a summary for this batch of sections, tagged with the tenant id.
        sections.LogSummary("loaded", tenantId);
    }

    private Task LoadPanels()
    {
        // The tenant is copied into a local so the load uses the value current when it was
        // started.
        var tenant = tenantId;
        return sections.Section("panels", () => DataService.GetAlarmPanelRowsAsync(tenant), p => panels = p,
            () => panelsLoaded = true);
    }

    private Task LoadStates()
    {
        var tenant = tenantId;
        return sections.Section("states", () => DataService.GetActiveSensorStatesAsync(tenant), s => activeStates = s,
            () => statesLoaded = true);
    }

    // Refreshes the panel lists and states — the shape of a sensor event and a
    // reconnect alike.
    private Task RefreshLive()
    {
        // Starts a new batch before both reloads, the same pattern OnAfterRenderAsync uses for the
        // initial load. The loaded flags are not reset, so the existing rows stay visible during a
        // refresh.
        sections.Begin();
        return sections.WhenAll(LoadPanels(), LoadStates());
    }

    // Sites and sensors for the panel modal — loaded once, shared across opens.
    private Task EnsureSitesAsync()
    {
        // The flag is set by the section's completion callback, so a second open before the first
        // load finishes starts another fetch.
        if (sitesLoaded) return Task.CompletedTask;
        var tenant = tenantId;
        return sections.Section("sites", () => DataService.GetSiteNamesAsync(tenant), s => sites = s,
            () => sitesLoaded = true);
    }

    /// <summary>
    /// Same once-only pattern as EnsureSitesAsync, for the zone sensor options.
    /// </summary>
    private Task EnsureSensorsAsync()
    {
        if (sensorsLoaded) return Task.CompletedTask;
        var tenant = tenantId;
        return sections.Section("sensors", () => DataService.GetSensorNamesAsync(tenant), s => allSensors = s,
            () => sensorsLoaded = true);
    }

    /// <summary>
    /// Events from other tenants are dropped. Matching ones only request a refresh from
    /// LiveRefresh, and the method always returns a completed task.
    /// </summary>
    private Task OnUpdate(int tid, int a)
    {
        if (tid == tenantId)
        {
            _live?.Request();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Exceptions cannot escape an async void handler to any caller, so they are caught here and
    /// reported.
    /// </summary>
    private async void Reload()
    {
        try
        {
            await RefreshLive();
        }
        catch (Exception ex)
        {
            UiErrors.Report(ex, "Refresh after reconnect");
        }
    }

    /// <summary>
    /// Resets every form field for a fresh panel, prefills a generated account code and opens the
    /// modal before awaiting the site list.
    /// </summary>
    private async Task ShowAddPanel()
    {
        if (!canEdit) return;
        editingPanel = null;
        editName = "";
        editAccountCode = GenerateAccountCode();
        editDescription = "";
        editSiteId = "";
        // The zone list starts empty and is marked loaded, although the zone editor stays hidden
        // until the panel has an Id.
        editZones = [];
        removedZoneIds.Clear();
        editZonesLoaded = true;
        modalError = "";
        showPanelModal = true;
        await EnsureSitesAsync();
    }

    /// <summary>
    /// Delegates to the static generator on SensorDataService, so the modal and the regenerate
    /// button produce codes the same way.
    /// </summary>
    private static string GenerateAccountCode() => SensorDataService.GenerateAccountCode();

    private void RegenerateAccountCode() => editAccountCode = GenerateAccountCode();

    /// <summary>
    /// Loads the full entity instead of using the list row, fills the form from it, and then
    /// fetches sites, sensors and zones in parallel while the modal is already open.
    /// </summary>
    private async Task EditPanel(AlarmPanelRow row)
    {
        if (!await Access.RequireEditAsync("AlarmPanels.EditPanel")) return;

        var panel = await DataService.GetTenantAlarmPanelAsync(row.Id, tenantId);
        if (panel is null)
        {
            // The row can be stale after another user deletes the panel; the modal is not opened
            // in that case.
            UiErrors.Error("That panel no longer exists.");
            return;
        }

        editingPanel = panel;
        editName = panel.Name;
        editAccountCode = panel.AccountCode;
        editDescription = panel.Description ?? "";
        editSiteId = panel.SiteId?.ToString() ?? "";
        editZones = [];
        removedZoneIds.Clear();
        // The zone table shows a skeleton until the zones section completes and sets this back to
        // true.
        editZonesLoaded = false;
        modalError = "";
        showPanelModal = true;

        var panelId = panel.Id;
        var tenant = tenantId;
        await sections.WhenAll(
            EnsureSitesAsync(),
            EnsureSensorsAsync(),
            sections.Section("zones", () => DataService.GetPanelZoneRowsAsync(panelId, tenant), zones => editZones = zones,
                () => editZonesLoaded = true));
    }

    /// <summary>
    /// Checks rights, validates name and code, builds or updates the entity, writes zone changes
    /// for an existing panel, and then refreshes the lists, closes the modal and shows a notice.
    /// </summary>
    private async Task SavePanel()
    {
        if (!await Access.RequireEditAsync("AlarmPanels.SavePanel")) return;
        modalError = "";

        // The name is checked before the account code, so only the first missing field is
        // reported.
        if (string.IsNullOrWhiteSpace(editName))
            { modalError = "Name is required."; return; }
        if (string.IsNullOrWhiteSpace(editAccountCode))
            { modalError = "Account code is required."; return; }

        // An empty or unparsable site value gives null, e.g. "" yields null and "14" yields 14.
        int? siteId = int.TryParse(editSiteId, out var sid) ? sid : null;

        try
        {
            if (editingPanel is null)
            {
                var panel = new AlarmPanel
                {
                    Name = editName.Trim(),
                    AccountCode = editAccountCode.Trim().ToUpperInvariant(),
                    Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim(),
                    SiteId = siteId,
                    TenantId = tenantId,
                };
                await DataService.CreateAlarmPanelAsync(panel);
            }
            else
            {
                editingPanel.Name = editName.Trim();
                // The tracked entity loaded by EditPanel is mutated in place and then passed to
                // the update call.
                editingPanel.AccountCode = editAccountCode.Trim().ToUpperInvariant();
                editingPanel.Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
                editingPanel.SiteId = siteId;
                await DataService.UpdateAlarmPanelAsync(editingPanel);

                if (editZonesLoaded)
                {
                    // removedZoneIds is cleared only after a successful upsert, so after a failure
                    // the same removals are retried on the next save.
                    await DataService.UpsertPanelZonesAsync(editingPanel.Id, editZones, tenantId, removedZoneIds);
                    removedZoneIds.Clear();
                }
            }
        }
        // Expected validation/state/ownership rejections from the service.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The service's message is shown in the modal, which stays open with the user's input
            // intact. Any other exception type propagates.
            modalError = ex.Message;
            return;
        }

        // This must be read before CloseModal runs, because CloseModal nulls editingPanel and
        // every save would otherwise report "Panel created".
        var wasNew = editingPanel is null;
        await RefreshLive();
        CloseModal();
        UiErrors.Notify(wasNew ? "Panel created" : "Panel saved");
    }

    private void AddZoneRow()
    {
        // The next number is one past the highest current number, not the count, e.g. zones 1, 2
        // and 5 give 6; an empty list gives 1.
        var nextNumber = editZones.Any() ? editZones.Max(z => z.ZoneNumber) + 1 : 1;
        editZones.Add(new AlarmPanelZone { ZoneNumber = nextNumber });
    }

    // Removing a persisted zone is deferred to Save, behind a confirm dialog.
    private void RemoveZoneRow(AlarmPanelZone z)
    {
        // A positive Id marks a zone that already exists in storage; new rows keep the default Id.
        if (z.Id > 0)
        {
            zoneToRemove = z;
        }
        else
        {
            editZones.Remove(z);
        }
    }

    /// <summary>
    /// Runs on confirm. It drops the zone from the list and records its id so the save removes it
    /// from storage.
    /// </summary>
    private void DoRemoveZone()
    {
        if (zoneToRemove is not null)
        {
            editZones.Remove(zoneToRemove);
            if (zoneToRemove.Id > 0)
            {
                removedZoneIds.Add(zoneToRemove.Id);
            }
        }

        zoneToRemove = null;
    }

    /// <summary>
    /// Without a name this gives "zone 3"; with one it gives "Front Door (zone 1)".
    /// </summary>
    private static string ZoneDisplayName(AlarmPanelZone z) =>
        string.IsNullOrWhiteSpace(z.ZoneName) ? $"zone {z.ZoneNumber}" : $"{z.ZoneName} (zone {z.ZoneNumber})";

    /// <summary>
    /// Clears the modal, the zone edits and any pending zone confirm. Text fields are left as they
    /// are; both open paths set them again before showing the modal.
    /// </summary>
    private void CloseModal()
    {
        showPanelModal = false;
        editingPanel = null;
        editZones = [];
        removedZoneIds.Clear();
        zoneToRemove = null;
    }

    /// <summary>
    /// Only stages the row; BuildRenderTree shows the confirm dialog while this is set.
    /// </summary>
    private void ConfirmDelete(AlarmPanelRow panel)
    {
        panelToDelete = panel;
    }

    private async Task DeletePanel()
    {
        if (!await Access.RequireEditAsync("AlarmPanels.DeletePanel")) return;
        // Returns early if the dialog was cancelled while the rights check was pending.
        if (panelToDelete is null) return;
        isDeleting = true;
        try
        {
            // Capture before DeletePanel nulls it.
            var name = panelToDelete.Name;
            // If the delete throws, panelToDelete stays set and the exception propagates, but
            // finally still clears the busy flag.
            await DataService.DeleteAlarmPanelAsync(panelToDelete.Id);
            panelToDelete = null;
            await RefreshLive();
            UiErrors.Notify($"Panel {name} deleted");
        }
        finally
        {
            isDeleting = false;
        }
    }

    private async Task CopyToClipboard(string text)
    {
        // Depends on a clipCopy function being available on the page's window.
        await JS.InvokeVoidAsync("clipCopy", text);
    }

    /// <summary>
    /// Detaches both handlers so the singleton services stop calling into a removed component, then
    /// disposes the refresher and the section loader.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= OnUpdate;
        ReconnectNotifier.OnReconnected -= Reload;
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// This nested attribute is what [InteractiveServerMode] on the class resolves to. It puts the
    /// page in interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
