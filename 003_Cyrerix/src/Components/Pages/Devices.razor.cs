/*
 * Builds the Zigbee devices page by hand with a RenderTreeBuilder: a coordinator table, a list of
 * joined devices still waiting to be adopted, a sortable table of active devices, a table of HTTP
 * relays, and the modal and confirm dialogs that edit them. On the first render the component
 * reads the tenant from the user's claims. It then starts a one-shot poll timer and a LiveRefresh,
 * and loads the access flags and several data sections in parallel through a SectionLoader. Each
 * data section fills its own fields and sets its own loaded flag, so every part of the page swaps
 * its skeleton for content on its own. Each edit action checks edit access, calls a service,
 * records any error in the dialog or as a notice, and then calls LoadAsync again to redraw from
 * fresh data. Refreshes also come from sensor updates on sensors linked to devices, and from the
 * timer, which re-arms itself after every coordinator load.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;
using Cyrerix.Services.Zigbee;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Zigbee devices: the coordinators and the devices joined to them.
/// Adding a device is permitting join and reviewing the newly joined devices, which are shown
/// as suggestions (name, function, type, place) to adopt in one go.
/// </summary>
[Authorize]
[Route("/devices")]
[Devices.InteractiveServerRenderMode]
public class Devices : ComponentBase, IDisposable
{
    /// <summary>
    /// FastPoll and SlowPoll are due times for a one-shot timer, not periods: ArmPoll picks 3 s
    /// while a join window is open, so the countdown in the coordinator row moves, and 20 s
    /// otherwise.
    /// </summary>
    private static readonly TimeSpan FastPoll = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan SlowPoll = TimeSpan.FromSeconds(20);

    /// <summary>
    /// These six header cells must stay in step with the six td cells written by
    /// RenderCoordinatorRow and with the six skeleton columns used while coordinators load.
    /// </summary>
    private const string CoordinatorHead =
        "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Where</th><th scope=\"col\">Status</th><th scope=\"col\">Network</th><th scope=\"col\">Devices</th><th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>";
    /// <summary>
    /// These four columns match the four cells of RenderRelayRow and the four-column skeleton shown
    /// while relays load.
    /// </summary>
    private const string RelayHead =
        "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Status</th><th scope=\"col\">Outputs</th><th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>";
    /// <summary>
    /// This header is appended after the six DeviceColumns headers, giving the device table seven
    /// columns, the same count as its loading skeleton.
    /// </summary>
    private const string ActionsHeader = "<th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th>";
    /// <summary>
    /// The same placeholder serves both serial port inputs, the one in the add dialog and the one
    /// in the change-port dialog.
    /// </summary>
    private const string PortPlaceholder = "COM4 or /dev/serial/by-id/usb-ITead_Sonoff_Zigbee…";

    /// <summary>
    /// The framework assigns injected properties before OnInitialized runs; the null! initializers
    /// only satisfy nullable analysis.
    /// </summary>
    [Inject] private ILogger<Devices> Log { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private SystemAccess SystemAccess { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;
    /// <summary>
    /// This property has the same name as the model enum Cyrerix.Models.CoordinatorHost, so
    /// RenderCoordinatorRow writes the enum out with its namespace to compare a coordinator's host.
    /// </summary>
    [Inject] private ZigbeeCoordinatorHost CoordinatorHost { get; set; } = null!;
    [Inject] private HttpRelayService Relays { get; set; } = null!;
    [Inject] private ZigbeeDeviceService Zigbee { get; set; } = null!;

    /// <summary>
    /// Key is the sort key that SortBy stores and SortDevices switches on; Title is the visible
    /// header text. Renaming a key without changing SortDevices makes that column fall back to name
    /// order.
    /// </summary>
    private static readonly (string Key, string Title)[] DeviceColumns =
        [
            ("Name", "Name"), ("Model", "Model"), ("Place", "Place"),
            ("Battery", "Battery"), ("Link", "Link"), ("LastSeen", "Last seen")
        ];

    /// <summary>
    /// A tenantId of 0 means no tenant was found. LoadAsync returns at once and OnSensorUpdated
    /// matches no real tenant while it stays 0.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// canEdit stays false until the "access" section completes, so edit buttons and dialogs only
    /// appear after that section has applied.
    /// </summary>
    private bool canEdit;
    private bool isSystemAdmin;
    /// <summary>
    /// busy is set during mutations. It disables the primary buttons of the dialogs and is passed
    /// to ConfirmDialog. CreateCoordinator and CreateRelay also return at once while it is set.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Once coordinatorsLoaded is true, a null list is rendered as a load failure and an empty list
    /// as "No coordinators yet".
    /// </summary>
    private List<CoordinatorView>? coordinators;
    /// <summary>
    /// This list holds devices of every status: RenderWaiting shows the non-Active ones and
    /// RenderDevices the Active ones.
    /// </summary>
    private List<Device> devices = [];
    private List<NamedId> sites = [];
    /// <summary>
    /// siteNames is rebuilt from the same result as sites in the "sites" section; SiteName looks
    /// places up here.
    /// </summary>
    private Dictionary<int, string> siteNames = [];
    /// <summary>
    /// Sensor lines grouped by device id. A device with no linked sensor has no entry, and its row
    /// lists no sensors.
    /// </summary>
    private Dictionary<int, List<DeviceSensorLine>> sensorsByDevice = [];
    /// <summary>
    /// For each device, the feature keys that already have a sensor. RemainingFor and OpenAdopt use
    /// this set to leave those features out of the suggestions.
    /// </summary>
    private Dictionary<int, HashSet<string>> sensorFeatures = [];
    /// <summary>
    /// Suggestions computed once per devices load by ZigbeeDeviceService.Suggestions. SuggestionsOf
    /// falls back to computing them for a device missing from this map.
    /// </summary>
    private Dictionary<int, IReadOnlyList<FeatureSuggestion>> suggestions = [];
    /// <summary>
    /// The ids of every sensor linked to a device. OnSensorUpdated only asks for a refresh when the
    /// updated sensor is one of these.
    /// </summary>
    private HashSet<int> deviceSensorIds = [];
    private List<HttpRelayInfo>? relays;
    /// <summary>
    /// These flags are only ever set to true, never reset. Later reloads therefore keep showing the
    /// last data instead of bringing the skeletons back.
    /// </summary>
    private bool coordinatorsLoaded, devicesLoaded, sensorsLoaded, relaysLoaded;

    /// <summary>Join sections independently: a slow scan panel never blanks the devices below it.</summary>
    private SectionLoader sections = null!;

    /// <summary>
    /// Created on the first render once a tenant is known. Calling Request on it leads to
    /// LoadAsync; both sensor updates and the poll timer call Request.
    /// </summary>
    private LiveRefresh? _live;
    // The coordinator panel shows the countdown of a join permission, which nothing else pushes:
    // this timer ticks it down and closes the panel without anyone operating anything.
    private System.Threading.Timer? _poll;

    // Add a coordinator
    private bool addCoordinator;
    private string gwName = "";
    private bool gwServer;
    private string gwPort = "";
    private int gwSiteId;
    private string? gwError;
    /// <summary>
    /// After an edge coordinator is created, these hold its token and secret. While newEdgeSecret
    /// is non-null, the add dialog shows the secret panel in place of the form.
    /// </summary>
    private string? newEdgeSecret;
    private string? newEdgeToken;

    // The edge's new secret, for an edge already added; HttpRelay tells the secret panel it is for a relay.
    private (string Token, string Secret, bool HttpRelay)? rotatedSecret;

    // Add an HTTP relay
    private bool addRelay;
    private string relayName = "";
    private int relaySiteId;
    private string? relayError;
    /// <summary>
    /// After a relay is created, these hold its token and secret. While newRelaySecret is non-null,
    /// the add relay dialog shows the secret panel.
    /// </summary>
    private string? newRelaySecret;
    private string? newRelayToken;
    /// <summary>
    /// A non-null value opens the delete-relay confirmation. DeleteRelay clears it in finally,
    /// whether the delete worked or not.
    /// </summary>
    private HttpRelayInfo? relayToDelete;

    // Change the serial port of this server's coordinator
    private Coordinator? portCoordinator;
    private string editPort = "";
    private string? portError;

    // Adopt
    private Device? adopting;
    private string adoptName = "";
    private int adoptSiteId;
    private List<AdoptRow> adoptRows = [];
    private string? adoptError;

    /// <summary>
    /// Setting either field only opens its confirm dialog. The removal or deletion happens in
    /// RemoveDevice or DeleteCoordinator when the user confirms.
    /// </summary>
    private Device? deviceToRemove;
    private Coordinator? coordinatorToDelete;

    /// <summary>
    /// Holds a DeviceColumns key. Any value SortDevices does not know is sorted by name.
    /// </summary>
    private string sortColumn = "Name";
    private bool sortAscending = true;

    /// <summary>Some coordinator still accepts joins: the list is live until it closes.</summary>
    private bool AnyJoinOpen
    {
        get
        {
            // The field is read once into a local, so the null check and the scan use the same
            // list even if a load assigns a new one meanwhile.
            var list = coordinators;
            // A join window counts as open only while its end lies after the current UTC time. A
            // null runtime or a null end counts as closed.
            return list != null && list.Any(c => c.Runtime?.JoinOpenUntil is { } until && until > DateTime.UtcNow);
        }
    }

    /// <summary>Fast while a coordinator accepts joins, slow otherwise.</summary>
    private void ArmPoll()
    {
        // With an infinite period the timer fires once. Its callback requests a refresh, the
        // coordinators section of that load calls ArmPoll again, and so the poll keeps running.
        // ObjectDisposedException is ignored because a load can finish after Dispose has disposed
        // the timer.
        try { _poll?.Change(AnyJoinOpen ? FastPoll : SlowPoll, System.Threading.Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    private Task OnSensorUpdated(int tid, int sensorId)
    {
        // The event is raised for every tenant and sensor. Only a sensor of this tenant that is
        // linked to a shown device triggers a refresh, and the handler returns at once without
        // awaiting the reload.
        if (tid == tenantId && deviceSensorIds.Contains(sensorId)) _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>A device's functions: from the stored interview, or from the discovery endpoints for a
    /// device whose interview has not happened yet.</summary>
    private IReadOnlyList<FeatureSuggestion> SuggestionsOf(Device d)
        => suggestions.TryGetValue(d.Id, out var s) ? s : ZigbeeDeviceService.Suggestions(d);

    /// <summary>
    /// Example: a device suggests features with keys "temperature" and "humidity", and a sensor
    /// already exists for "temperature", so only the "humidity" suggestion is returned. With no
    /// recorded features for the device, every suggestion remains.
    /// </summary>
    private List<FeatureSuggestion> RemainingFor(Device d)
    {
        var have = sensorFeatures.GetValueOrDefault(d.Id);
        return SuggestionsOf(d)
            .Where(s => have == null || !have.Contains(s.Feature.Key))
            .ToList();
    }

    /// <summary>
    /// A null runtime and any state not listed fall through to "Not connected". The third value is
    /// a CSS custom property name, which the caller wraps in var(...).
    /// </summary>
    private static (string Text, string Icon, string Var) CoordinatorStatus(CoordinatorRuntime? rt)
        => rt?.State switch
        {
            CoordinatorRunState.Running => ("Running", "bi-check-circle", "--success"),
            CoordinatorRunState.Starting => ("Starting", "bi-hourglass-split", "--text-muted"),
            CoordinatorRunState.Failed => ("Not running", "bi-exclamation-triangle", "--danger"),
            _ => ("Not connected", "bi-plug", "--warning"),
        };

    // ---------------------------------------------------------------- page

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, not counters. The page header uses 0 to
        // 12 and each section helper has its own block: 100s coordinators, 200s waiting, 300s
        // devices, 400s relays, 500s dialogs. This keeps the diff stable when a section appears or
        // disappears.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Devices — Cyrerix")));
        builder.CloseComponent();
        builder.OpenComponent<Breadcrumb>(3);
        builder.AddComponentParameter(4, "Items", new List<BreadcrumbItem> { new("Dashboard", "/"), new("Devices", null) });
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-items-center justify-content-between mb-4 flex-wrap gap-2");
        builder.AddMarkupContent(7, "<div><h4 class=\"page-title mb-1\">Devices</h4><p class=\"text-muted mb-0\">Zigbee coordinators, the devices joined to them and HTTP relays</p></div>");
        // The header button is hidden until the access section has set canEdit.
        if (canEdit)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "btn-accent");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddCoordinator));
            builder.AddMarkupContent(12, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add coordinator");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The page order is fixed: coordinators, devices waiting to be added, active devices,
        // relays, then any open dialogs rendered last.
        RenderCoordinators(builder);
        RenderWaiting(builder);
        RenderDevices(builder);
        RenderRelays(builder);
        RenderDialogs(builder);
    }

    private void RenderCoordinators(RenderTreeBuilder builder)
    {
        // There are four states: not loaded shows a busy skeleton, loaded but null shows a failure
        // note, an empty list shows the empty state with an add button for editors, and otherwise
        // the table.
        if (!coordinatorsLoaded)
        {
            builder.AddMarkupContent(100, "<h5 class=\"section-title\">Coordinators</h5>");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "panel p-0 overflow-hidden mb-4");
            builder.AddAttribute(103, "aria-busy", "true");
            builder.OpenElement(104, "table");
            builder.AddAttribute(105, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(106, CoordinatorHead);
            builder.OpenElement(107, "tbody");
            // AddSkeleton takes sequence numbers 108 to 110 here, so 2 rows of 6 columns match
            // CoordinatorHead.
            AddSkeleton(builder, 108, 2, 6);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (coordinators == null)
        {
            builder.AddMarkupContent(120, "<div class=\"panel text-muted small mb-4\" role=\"status\">The coordinators could not be loaded. They are tried again shortly.</div>");
        }
        else if (coordinators.Count == 0)
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "panel text-center py-5 mb-4");
            builder.AddMarkupContent(132, "<i class=\"bi bi-router\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>");
            builder.AddMarkupContent(133, "<div class=\"panel-title mb-1\">No coordinators yet</div>");
            builder.OpenElement(134, "p");
            builder.AddAttribute(135, "class", "text-muted small " + (canEdit ? "mb-3" : "mb-0"));
            builder.AddContent(136, "Plug a Zigbee dongle (e.g. Sonoff ZBDongle-E) into this server or into a Cyrerix Edge, then add it here.");
            builder.CloseElement();
            if (canEdit)
            {
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "type", "button");
                builder.AddAttribute(139, "class", "btn-accent");
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddCoordinator));
                builder.AddMarkupContent(141, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add coordinator");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(150, "<h5 class=\"section-title\">Coordinators</h5>");
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "panel p-0 overflow-hidden mb-4");
            builder.OpenElement(153, "table");
            builder.AddAttribute(154, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(155, CoordinatorHead);
            builder.OpenElement(156, "tbody");
            foreach (var view in coordinators)
                RenderCoordinatorRow(builder, view);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderCoordinatorRow(RenderTreeBuilder builder, CoordinatorView view)
    {
        var g = view.Coordinator;
        var rt = view.Runtime;
        // Whole seconds left in the join window, truncated: an end 45.7 s ahead gives 45. It is 0
        // when the window is closed or unknown, and 0 hides the countdown.
        var joinLeft = rt?.JoinOpenUntil is { } until && until > DateTime.UtcNow
            ? (int)(until - DateTime.UtcNow).TotalSeconds
            : 0;

        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "Name");
        builder.AddContent(3, g.Name);
        builder.CloseElement();

        builder.OpenElement(4, "td");
        builder.AddAttribute(5, "data-label", "Where");
        // The namespace is written out because the injected property CoordinatorHost hides the
        // enum of the same name inside this class.
        if (g.Host == Cyrerix.Models.CoordinatorHost.Server)
        {
            builder.AddMarkupContent(6, "<span>This server</span> ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "type-chip mono ms-1");
            builder.AddAttribute(9, "title", "Serial port " + g.SerialPort);
            builder.AddContent(10, g.SerialPort);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(11, "<span>Cyrerix Edge</span>");
        }
        builder.CloseElement();

        builder.OpenElement(12, "td");
        builder.AddAttribute(13, "data-label", "Status");
        // A disabled coordinator shows "Disabled" whatever its runtime state, and its error text
        // is not shown.
        if (!g.Enabled)
        {
            builder.AddMarkupContent(14, "<span class=\"text-muted\">Disabled</span>");
        }
        else
        {
            var (text, icon, color) = CoordinatorStatus(rt);
            builder.OpenElement(15, "span");
            builder.OpenElement(16, "i");
            builder.AddAttribute(17, "class", "bi " + icon + " me-1");
            builder.AddAttribute(18, "style", "color:var(" + color + ");");
            builder.AddAttribute(19, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(20, text);
            builder.CloseElement();
            // A stored error is shown only while the coordinator is not Running, so a leftover
            // error never sits next to "Running".
            if (rt?.Error is { } error && rt.State != CoordinatorRunState.Running)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "text-muted x-small");
                builder.AddContent(23, error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(24, "td");
        builder.AddAttribute(25, "data-label", "Network");
        if (rt?.Network is { } network)
        {
            builder.OpenElement(26, "span");
            builder.AddContent(27, "Channel ");
            builder.AddContent(28, network.Channel);
            builder.AddContent(29, " · PAN 0x");
            // The PAN id is printed as four uppercase hex digits after "0x": 6699 becomes 0x1A2B.
            builder.AddContent(30, network.PanId.ToString("X4"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(31, "<span class=\"text-muted\">—</span>");
        }
        builder.CloseElement();

        builder.OpenElement(32, "td");
        builder.AddAttribute(33, "data-label", "Devices");
        builder.AddContent(34, view.DeviceCount);
        builder.CloseElement();

        builder.OpenElement(35, "td");
        builder.AddAttribute(36, "data-label", "Actions");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "d-flex gap-2 flex-wrap justify-content-end");
        // Join controls need both edit rights and a running coordinator. An open window shows the
        // countdown and a Stop button, which calls PermitJoin with 0 seconds. Otherwise "Pair
        // devices" opens a 120 s window, which matches the two-minute notice in PermitJoin.
        if (canEdit && rt?.State == CoordinatorRunState.Running)
        {
            if (joinLeft > 0)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "role", "status");
                builder.AddAttribute(41, "style", "font-size:var(--fs-sm); align-self:center;");
                builder.AddMarkupContent(42, "<i class=\"bi bi-broadcast me-1\" aria-hidden=\"true\"></i>Joining open · ");
                builder.AddContent(43, joinLeft);
                builder.AddContent(44, " s");
                builder.CloseElement();
                AddButton(builder, 45, "btn-ghost", "Stop",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => PermitJoin(g.Id, 0)));
            }
            else
            {
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "class", "btn-accent");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PermitJoin(g.Id, 120)));
                builder.AddMarkupContent(55, "<i class=\"bi bi-plus-circle me-1\" aria-hidden=\"true\"></i>Pair devices");
                builder.CloseElement();
            }
        }
        if (canEdit)
        {
            // Edge coordinators get a secret rotation button. Server coordinators get a port
            // change button, for system administrators only. Enable or disable and delete are
            // offered to every editor.
            if (g.Host == Cyrerix.Models.CoordinatorHost.Edge)
            {
                AddIconButton(builder, 60, "bi-key", "New edge secret for " + g.Name,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RotateSecret(g)));
            }
            else if (isSystemAdmin)
            {
                AddIconButton(builder, 65, "bi-pencil", "Change serial port of " + g.Name,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChangePort(g)));
            }
            AddIconButton(builder, 70, g.Enabled ? "bi-pause-circle" : "bi-play-circle",
                (g.Enabled ? "Disable" : "Enable") + " " + g.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEnabled(g, !g.Enabled)));
            AddIconButton(builder, 75, "bi-trash", "Delete coordinator " + g.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => coordinatorToDelete = g), danger: true);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderWaiting(RenderTreeBuilder builder)
    {
        // Every status other than Active counts as waiting, including devices that left the
        // network. Before the devices section loads the list is empty, so the section is not
        // rendered at all.
        var waiting = devicesLoaded ? devices.Where(d => d.Status != DeviceStatus.Active).ToList() : new List<Device>();
        if (waiting.Count == 0) return;

        builder.OpenElement(200, "h5");
        builder.AddAttribute(201, "class", "section-title");
        builder.AddContent(202, "Waiting to be added ");
        builder.OpenElement(203, "span");
        builder.AddAttribute(204, "class", "text-muted fw-normal");
        builder.AddContent(205, "(" + waiting.Count + ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "panel mb-4");
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "d-flex flex-column gap-2");
        foreach (var d in waiting)
            RenderWaitingDevice(builder, d);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWaitingDevice(RenderTreeBuilder builder, Device d)
    {
        // An empty suggestion list means the device's functions are not known yet. The row then
        // says it is still being interviewed, and the Add button is disabled.
        var found = SuggestionsOf(d);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap gap-3 align-items-center justify-content-between p-2");
        builder.AddAttribute(2, "style", "border:1px solid var(--border); border-radius:var(--radius-md);");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "min-width:0;");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "font-weight:600;");
        builder.AddContent(7, d.Model ?? "Unknown model");
        builder.AddContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "text-muted fw-normal");
        builder.AddContent(11, d.Manufacturer);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "text-muted x-small");
        builder.OpenElement(14, "code");
        builder.AddContent(15, d.Address);
        builder.CloseElement();
        if (d.Status == DeviceStatus.Left)
            builder.AddMarkupContent(16, "<span> · left the network</span>");
        if (d.LinkQuality is { } link)
        {
            builder.OpenElement(17, "span");
            builder.AddContent(18, " · link ");
            builder.AddContent(19, link);
            builder.CloseElement();
        }
        if (d.LastSeen is { } seen)
        {
            builder.OpenElement(20, "span");
            builder.AddContent(21, " · seen ");
            builder.AddContent(22, DisplayHelpers.TimestampShort(seen, Clock));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "text-muted x-small");
        builder.AddContent(25, found.Count == 0
            ? "Still being interviewed — functions appear once it answers."
            : string.Join(", ", found.Select(s => SensorMeta.GetName(s.Type))));
        builder.CloseElement();

        builder.CloseElement();

        if (canEdit)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "d-flex gap-2");
            // The Add button also waits for sensorsLoaded, so OpenAdopt already knows which
            // features have sensors when it builds the rows.
            AddButton(builder, 28, "btn-accent", "Add to place",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdopt(d)), found.Count == 0 || !sensorsLoaded);
            // The label falls back to the device address when the model is unknown.
            AddIconButton(builder, 35, "bi-x-lg", "Remove " + (d.Model ?? d.Address) + " from the network",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => deviceToRemove = d));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderDevices(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(300, "<h5 class=\"section-title\">Devices</h5>");
        // While devices load, the headers come from DeviceColumns without sort buttons, plus the
        // actions header, over a 4-row, 7-column skeleton. The method returns before the real
        // table is built.
        if (!devicesLoaded)
        {
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "panel p-0 overflow-hidden mb-4");
            builder.AddAttribute(303, "aria-busy", "true");
            builder.OpenElement(304, "table");
            builder.AddAttribute(305, "class", "data-table responsive mb-0");
            builder.OpenElement(306, "thead");
            builder.OpenElement(307, "tr");
            foreach (var (_, title) in DeviceColumns)
            {
                builder.OpenElement(308, "th");
                builder.AddAttribute(309, "scope", "col");
                builder.AddContent(310, title);
                builder.CloseElement();
            }
            builder.AddMarkupContent(311, ActionsHeader);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(312, "tbody");
            AddSkeleton(builder, 313, 4, 7);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Only Active devices are shown here, sorted again on every render with the current column
        // and direction.
        var active = SortDevices(devices.Where(d => d.Status == DeviceStatus.Active).ToList());
        builder.OpenElement(320, "div");
        // The padding-free classes are applied only when there is a table; the empty message keeps
        // the panel's normal padding.
        builder.AddAttribute(321, "class", "panel mb-4 " + (active.Count == 0 ? "" : "p-0 overflow-hidden"));
        if (active.Count == 0)
        {
            builder.AddMarkupContent(322, "<div class=\"text-muted\" style=\"font-size:var(--fs-sm);\">No Zigbee devices added yet. Press <em>Pair devices</em> on a coordinator, put the device in pairing mode, then add it to a place.</div>");
        }
        else
        {
            builder.OpenElement(323, "table");
            builder.AddAttribute(324, "class", "data-table responsive mb-0");
            builder.OpenElement(325, "thead");
            builder.OpenElement(326, "tr");
            foreach (var (key, title) in DeviceColumns)
            {
                builder.OpenElement(327, "th");
                builder.AddAttribute(328, "scope", "col");
                builder.AddAttribute(329, "class", "th-sortable");
                // Blazor does not render an attribute whose value is null, so only the sorted
                // column carries aria-sort.
                builder.AddAttribute(330, "aria-sort", AriaSort(key));
                builder.OpenElement(331, "button");
                builder.AddAttribute(332, "type", "button");
                builder.AddAttribute(333, "class", "sort-btn");
                // Each lambda captures its own key because a foreach variable is new in every
                // iteration. Clicking a header sorts by that column.
                builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(key)));
                builder.AddContent(335, title);
                builder.AddContent(336, " ");
                // SortIcon returns a MarkupString, so its icon tag is inserted as markup rather
                // than escaped text.
                builder.AddContent(337, SortIcon(key));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(338, ActionsHeader);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(339, "tbody");
            foreach (var d in active)
                RenderDeviceRow(builder, d);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderDeviceRow(RenderTreeBuilder builder, Device d)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "Name");
        builder.AddContent(3, d.Name);
        // A device without sensor lines gets an empty sequence, and only its name is shown.
        foreach (var line in sensorsByDevice.GetValueOrDefault(d.Id) ?? [])
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "x-small");
            builder.AddMarkupContent(6, "<i class=\"bi bi-cpu me-1 text-muted\" aria-hidden=\"true\"></i>");
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", "/sensors/" + line.Id);
            builder.AddContent(9, line.Name);
            builder.CloseElement();
            builder.AddContent(10, " ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "text-muted");
            builder.AddContent(13, "· ");
            builder.AddContent(14, SensorMeta.FormatValue(line.Type, line.CurrentValue, line.Unit, SensorMeta.IsMeasuring(line.Type, line.HasLimits)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "data-label", "Model");
        builder.AddContent(17, d.Model ?? "—");
        builder.AddContent(18, " ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "text-muted x-small");
        builder.AddContent(21, d.PowerSource);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "td");
        builder.AddAttribute(23, "data-label", "Place");
        builder.AddContent(24, SiteName(d) ?? "—");
        builder.CloseElement();

        builder.OpenElement(25, "td");
        builder.AddAttribute(26, "data-label", "Battery");
        // The battery value is formatted with no decimals, so 87.6 becomes "88 %".
        builder.AddContent(27, d.Battery is { } battery ? $"{battery:0} %" : "—");
        builder.CloseElement();

        builder.OpenElement(28, "td");
        builder.AddAttribute(29, "data-label", "Link");
        builder.AddContent(30, d.LinkQuality?.ToString() ?? "—");
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddAttribute(32, "data-label", "Last seen");
        builder.AddContent(33, d.LastSeen is { } seen ? DisplayHelpers.TimestampShort(seen, Clock) : "—");
        builder.CloseElement();

        builder.OpenElement(34, "td");
        builder.AddAttribute(35, "data-label", "Actions");
        if (canEdit)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "d-flex gap-2 justify-content-end");
            // "Add more functions" appears once sensors are loaded and at least one suggested
            // feature still has no sensor; it opens the same adopt dialog.
            if (sensorsLoaded && RemainingFor(d).Count > 0)
            {
                AddIconButton(builder, 40, "bi-plus-square", "Add more functions of " + d.Name,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAdopt(d)));
            }
            AddIconButton(builder, 45, "bi-trash", "Remove " + d.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => deviceToRemove = d), danger: true);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderRelays(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "section-head");
        builder.AddMarkupContent(402, "<h5 class=\"section-title\">HTTP relays</h5>");
        if (canEdit)
        {
            builder.OpenElement(403, "button");
            builder.AddAttribute(404, "type", "button");
            builder.AddAttribute(405, "class", "btn-ghost");
            builder.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddRelay));
            builder.AddMarkupContent(407, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add relay");
            builder.CloseElement();
        }
        builder.CloseElement();

        // This follows the same four states as the coordinator section: skeleton, failure note,
        // empty text, or table.
        if (!relaysLoaded)
        {
            builder.OpenElement(410, "div");
            builder.AddAttribute(411, "class", "panel p-0 overflow-hidden mb-4");
            builder.AddAttribute(412, "aria-busy", "true");
            builder.OpenElement(413, "table");
            builder.AddAttribute(414, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(415, RelayHead);
            builder.OpenElement(416, "tbody");
            AddSkeleton(builder, 417, 2, 4);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (relays == null)
        {
            builder.AddMarkupContent(420, "<div class=\"panel text-muted small mb-4\" role=\"status\">The relays could not be loaded. They are tried again shortly.</div>");
        }
        else if (relays.Count == 0)
        {
            builder.AddMarkupContent(421, "<div class=\"panel text-muted mb-4\" style=\"font-size:var(--fs-sm);\">No HTTP relays yet. A relay is a Cyrerix Edge on a device network that makes the HTTP calls of outputs there, for devices this server cannot reach.</div>");
        }
        else
        {
            builder.OpenElement(430, "div");
            builder.AddAttribute(431, "class", "panel p-0 overflow-hidden mb-4");
            builder.OpenElement(432, "table");
            builder.AddAttribute(433, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(434, RelayHead);
            builder.OpenElement(435, "tbody");
            foreach (var r in relays)
                RenderRelayRow(builder, r);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderRelayRow(RenderTreeBuilder builder, HttpRelayInfo r)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "data-label", "Name");
        builder.AddContent(3, r.Name);
        builder.CloseElement();

        builder.OpenElement(4, "td");
        builder.AddAttribute(5, "data-label", "Status");
        // A disabled relay shows only "Disabled". A connected one shows a check. Otherwise the
        // last contact time is shown, or "Never connected" when there is none.
        if (!r.Enabled)
        {
            builder.AddMarkupContent(6, "<span class=\"text-muted\">Disabled</span>");
        }
        else if (r.Connected)
        {
            builder.AddMarkupContent(7, "<span><i class=\"bi bi-check-circle me-1\" style=\"color:var(--success);\" aria-hidden=\"true\"></i>Connected</span>");
        }
        else
        {
            builder.AddMarkupContent(8, "<span><i class=\"bi bi-plug me-1\" style=\"color:var(--warning);\" aria-hidden=\"true\"></i>Not connected</span>");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "text-muted x-small");
            builder.AddContent(11, r.LastSeen is { } seen ? "Last seen " + DisplayHelpers.TimestampShort(seen, Clock) : "Never connected");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(12, "td");
        builder.AddAttribute(13, "data-label", "Outputs");
        builder.AddContent(14, r.OutputCount);
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "data-label", "Actions");
        if (canEdit)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "d-flex gap-2 flex-wrap justify-content-end");
            // Unlike coordinators, every relay row offers secret rotation, since all relays run on
            // an edge.
            AddIconButton(builder, 20, "bi-key", "New edge secret for " + r.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RotateRelaySecret(r)));
            AddIconButton(builder, 25, r.Enabled ? "bi-pause-circle" : "bi-play-circle",
                (r.Enabled ? "Disable" : "Enable") + " " + r.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRelayEnabled(r, !r.Enabled)));
            AddIconButton(builder, 30, "bi-trash", "Delete relay " + r.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => relayToDelete = r), danger: true);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDialogs(RenderTreeBuilder builder)
    {
        // Each dialog renders while its state field is set. Each has its own block of ten sequence
        // numbers: AddModal uses seq to seq+4 and AddConfirm uses seq to seq+7, so 530 takes 530
        // to 537.
        if (addCoordinator)
        {
            AddModal(builder, 500, "Add a Zigbee coordinator",
                EventCallback.Factory.Create(this, () => addCoordinator = false), "520px", RenderAddCoordinatorBody);
        }
        if (portCoordinator is { } port)
        {
            AddModal(builder, 510, "Serial port of " + port.Name,
                EventCallback.Factory.Create(this, () => portCoordinator = null), "520px", RenderPortBody);
        }
        if (adopting is { } device)
        {
            AddModal(builder, 520, "Add " + (device.Model ?? "device") + " to a place",
                EventCallback.Factory.Create(this, () => adopting = null), "620px", RenderAdoptBody);
        }
        if (deviceToRemove is { } removed)
        {
            // RemoveDevice runs on confirm; cancel only clears deviceToRemove, which closes the
            // dialog.
            AddConfirm(builder, 530, "Remove " + removed.Name + "?", "Remove", RemoveDevice, () => deviceToRemove = null,
                "The device is asked to leave the Zigbee network. Its sensors stay with their history, but receive nothing more. To use it again, pair it again.");
        }
        if (coordinatorToDelete is { } deleted)
        {
            AddConfirm(builder, 540, "Delete coordinator " + deleted.Name + "?", "Delete", DeleteCoordinator, () => coordinatorToDelete = null,
                "Its devices are forgotten (their sensors stay with their history). The devices stay paired to the dongle's network.");
        }
        if (rotatedSecret is { } rotated)
        {
            // The tuple is captured into the lambda so the body renders the same token, secret and
            // relay flag that opened the modal.
            AddModal(builder, 550, "New edge secret",
                EventCallback.Factory.Create(this, () => rotatedSecret = null), "520px", body => RenderRotatedBody(body, rotated));
        }
        if (addRelay)
        {
            // Closing this dialog goes through CloseRelaySecret, so a secret already shown is
            // dropped along with the dialog.
            AddModal(builder, 560, "Add an HTTP relay",
                EventCallback.Factory.Create(this, CloseRelaySecret), "520px", RenderAddRelayBody);
        }
        if (relayToDelete is { } relay)
        {
            AddConfirm(builder, 570, "Delete relay " + relay.Name + "?", "Delete", DeleteRelay, () => relayToDelete = null,
                "Its edge is disconnected and can no longer connect. A relay that outputs still use cannot be deleted: change those outputs first.");
        }
    }

    private void RenderAddCoordinatorBody(RenderTreeBuilder builder)
    {
        // Once the edge coordinator exists, the dialog shows only its token and secret; Done calls
        // CloseSecret, which clears both and closes.
        if (newEdgeSecret != null)
        {
            builder.OpenComponent<EdgeCoordinatorSecret>(0);
            builder.AddComponentParameter(1, "Token", newEdgeToken);
            builder.AddComponentParameter(2, "Secret", newEdgeSecret);
            builder.CloseComponent();
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-footer");
            AddButton(builder, 5, "btn-accent", "Done", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSecret));
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.AddMarkupContent(12, "<label class=\"field-label\" for=\"gw-name\">Name</label>");
        AddTextInput(builder, 13, "gw-name", gwName, v => gwName = v, "e.g. Head office coordinator");
        builder.CloseElement();

        builder.OpenElement(20, "fieldset");
        builder.AddAttribute(21, "class", "mb-3");
        builder.AddMarkupContent(22, "<legend class=\"field-label\">Where is the dongle plugged in?</legend>");
        // The edge choice is always enabled. The server choice is enabled only for system
        // administrators, and CreateCoordinator checks that right again before using a server
        // port.
        AddHostRadio(builder, 23, "gw-edge", "d-flex align-items-center gap-2 mb-1", !gwServer, true,
            () => gwServer = false, "Into a Cyrerix Edge at the site");
        AddHostRadio(builder, 35, "gw-server", "d-flex align-items-center gap-2", gwServer, isSystemAdmin,
            () => gwServer = true, "Into this server " + (isSystemAdmin ? "" : "(system administrators only)"));
        builder.CloseElement();

        // The serial port field exists only while the server host is chosen; the edge path never
        // reads gwPort.
        if (gwServer)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "mb-3");
            builder.AddMarkupContent(52, "<label class=\"field-label\" for=\"gw-port\">Serial port</label>");
            AddTextInput(builder, 53, "gw-port", gwPort, v => gwPort = v, PortPlaceholder, mono: true);
            builder.AddMarkupContent(60, "<div class=\"field-help\">Prefer the stable /dev/serial/by-id/… path on Linux; the service user must be in the dialout group.</div>");
            builder.CloseElement();
        }

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "mb-3");
        builder.AddMarkupContent(72, "<label class=\"field-label\" for=\"gw-site\">Place <span class=\"text-muted fw-normal\">(optional)</span></label>");
        // Option value 0 stands for no place, and CreateCoordinator turns 0 into a null site.
        AddSiteSelect(builder, 73, "gw-site", gwSiteId, v => gwSiteId = v, "—");
        builder.CloseElement();

        AddFieldError(builder, 90, gwError);

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "modal-footer");
        AddButton(builder, 100, "btn-ghost", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => addCoordinator = false));
        // The submit button is disabled while busy, and CreateCoordinator ignores a call while
        // busy.
        AddButton(builder, 110, "btn-accent", "Add coordinator", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCoordinator), busy);
        builder.CloseElement();
    }

    private void RenderPortBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, "<label class=\"field-label\" for=\"gw-edit-port\">Serial port</label>");
        AddTextInput(builder, 3, "gw-edit-port", editPort, v => editPort = v, PortPlaceholder, mono: true);
        builder.AddMarkupContent(10, "<div class=\"field-help\">The coordinator restarts on the new port and keeps its network and devices. Prefer the stable /dev/serial/by-id/… path on Linux.</div>");
        builder.CloseElement();

        AddFieldError(builder, 20, portError);

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "modal-footer");
        AddButton(builder, 30, "btn-ghost", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => portCoordinator = null));
        AddButton(builder, 40, "btn-accent", "Save", EventCallback.Factory.Create<MouseEventArgs>(this, SavePort), busy);
        builder.CloseElement();
    }

    private void RenderAdoptBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-2 mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-12 col-md-6");
        builder.AddMarkupContent(4, "<label class=\"field-label\" for=\"ad-name\">Device name</label>");
        // The name and place inputs bind straight into adoptName and adoptSiteId. Adopt rejects a
        // place of 0, which is the "Choose…" option.
        AddTextInput(builder, 5, "ad-name", adoptName, v => adoptName = v);
        builder.CloseElement();
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-12 col-md-6");
        builder.AddMarkupContent(22, "<label class=\"field-label\" for=\"ad-site\">Place</label>");
        AddSiteSelect(builder, 23, "ad-site", adoptSiteId, v => adoptSiteId = v, "Choose…");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(40, "<div class=\"field-label mb-2\">Functions to add (one sensor each)</div>");
        // Each row writes straight into its own AdoptRow object. Unchecking a row disables its
        // name and type inputs, and Adopt sends only the checked rows.
        foreach (var row in adoptRows)
        {
            var key = row.Feature.Key;
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "d-flex flex-wrap gap-2 align-items-center mb-2");

            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "checkbox");
            builder.AddAttribute(45, "id", "ad-" + key);
            builder.AddAttribute(46, "aria-label", "Add " + key);
            // This is the manual form of two-way binding: the formatted value, a binder on change,
            // and SetUpdatesAttributeName naming the attribute the binder keeps in step.
            builder.AddAttribute(47, "checked", BindConverter.FormatValue(row.Include));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => row.Include = v, row.Include));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();

            builder.OpenElement(49, "code");
            builder.AddAttribute(50, "class", "x-small");
            builder.AddAttribute(51, "style", "min-width:6.5rem;");
            builder.AddContent(52, key);
            builder.CloseElement();

            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "class", "field-input");
            builder.AddAttribute(55, "style", "flex:1 1 12rem;");
            builder.AddAttribute(56, "aria-label", "Name for " + key);
            builder.AddAttribute(57, "disabled", !row.Include);
            builder.AddAttribute(58, "value", BindConverter.FormatValue(row.Name));
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => row.Name = v, row.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(60, "select");
            builder.AddAttribute(61, "class", "field-input");
            builder.AddAttribute(62, "style", "flex:0 1 13rem;");
            builder.AddAttribute(63, "aria-label", "Type for " + key);
            builder.AddAttribute(64, "disabled", !row.Include);
            builder.AddAttribute(65, "value", BindConverter.FormatValue(row.Type));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, (SensorType v) => row.Type = v, row.Type));
            builder.SetUpdatesAttributeName("value");
            // The type select offers only the row's Alternatives, each shown by its sensor name.
            foreach (var type in row.Alternatives)
            {
                builder.OpenElement(67, "option");
                builder.AddAttribute(68, "value", type);
                builder.AddContent(69, SensorMeta.GetName(type));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        AddFieldError(builder, 80, adoptError);

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "modal-footer");
        AddButton(builder, 90, "btn-ghost", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => adopting = null));
        AddButton(builder, 100, "btn-accent", "Add", EventCallback.Factory.Create<MouseEventArgs>(this, Adopt), busy);
        builder.CloseElement();
    }

    private void RenderRotatedBody(RenderTreeBuilder builder, (string Token, string Secret, bool HttpRelay) rotated)
    {
        // The same secret component serves coordinators and relays; HttpRelay tells it which of
        // the two the secret belongs to.
        builder.OpenComponent<EdgeCoordinatorSecret>(0);
        builder.AddComponentParameter(1, "Token", rotated.Token);
        builder.AddComponentParameter(2, "Secret", rotated.Secret);
        builder.AddComponentParameter(3, "HttpRelay", rotated.HttpRelay);
        builder.CloseComponent();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-footer");
        AddButton(builder, 6, "btn-accent", "Done", EventCallback.Factory.Create<MouseEventArgs>(this, () => rotatedSecret = null));
        builder.CloseElement();
    }

    private void RenderAddRelayBody(RenderTreeBuilder builder)
    {
        // After a relay is created the dialog shows its token and secret, always flagged as a
        // relay, until Done or close calls CloseRelaySecret.
        if (newRelaySecret != null)
        {
            builder.OpenComponent<EdgeCoordinatorSecret>(0);
            builder.AddComponentParameter(1, "Token", newRelayToken);
            builder.AddComponentParameter(2, "Secret", newRelaySecret);
            builder.AddComponentParameter(3, "HttpRelay", true);
            builder.CloseComponent();
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-footer");
            AddButton(builder, 6, "btn-accent", "Done", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRelaySecret));
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.AddMarkupContent(12, "<label class=\"field-label\" for=\"rl-name\">Name</label>");
        AddTextInput(builder, 13, "rl-name", relayName, v => relayName = v, "e.g. Warehouse network");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.AddMarkupContent(22, "<label class=\"field-label\" for=\"rl-site\">Place <span class=\"text-muted fw-normal\">(optional)</span></label>");
        AddSiteSelect(builder, 23, "rl-site", relaySiteId, v => relaySiteId = v, "—");
        builder.CloseElement();

        builder.AddMarkupContent(40, "<div class=\"field-help mb-3\">Run a Cyrerix Edge on the device network, then give it this relay's token and secret. Outputs choose the relay in their HTTP settings.</div>");

        AddFieldError(builder, 45, relayError);

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "modal-footer");
        // Cancel also goes through CloseRelaySecret, which simply closes the dialog when no secret
        // is shown.
        AddButton(builder, 55, "btn-ghost", "Cancel", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRelaySecret));
        AddButton(builder, 65, "btn-accent", "Add relay", EventCallback.Factory.Create<MouseEventArgs>(this, CreateRelay), busy);
        builder.CloseElement();
    }

    // ---------------------------------------------------------------- markup helpers

    private static void AddSkeleton(RenderTreeBuilder builder, int seq, int rows, int columns)
    {
        // This takes sequence numbers seq to seq+2.
        builder.OpenComponent<SkeletonRows>(seq);
        builder.AddComponentParameter(seq + 1, "Rows", rows);
        builder.AddComponentParameter(seq + 2, "Columns", columns);
        builder.CloseComponent();
    }

    private static void AddIconButton(RenderTreeBuilder builder, int seq, string icon, string label,
        EventCallback<MouseEventArgs> onClick, bool danger = false)
    {
        // This takes seq to seq+4, and callers space their icon buttons five apart. Danger is
        // added only when true; the unused seq+2 gap is allowed.
        builder.OpenComponent<IconButton>(seq);
        builder.AddComponentParameter(seq + 1, "Icon", icon);
        if (danger) builder.AddComponentParameter(seq + 2, "Danger", true);
        builder.AddComponentParameter(seq + 3, "Label", label);
        builder.AddComponentParameter(seq + 4, "OnClick", onClick);
        builder.CloseComponent();
    }

    private static void AddButton(RenderTreeBuilder builder, int seq, string cssClass, string text,
        EventCallback<MouseEventArgs> onClick, bool disabled = false)
    {
        // This takes seq to seq+5, so a caller needs six free numbers, as with 100 and 110 in the
        // add-coordinator footer. A false disabled value is not rendered as an attribute by
        // Blazor.
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        builder.AddAttribute(seq + 2, "class", cssClass);
        builder.AddAttribute(seq + 3, "disabled", disabled);
        builder.AddAttribute(seq + 4, "onclick", onClick);
        builder.AddContent(seq + 5, text);
        builder.CloseElement();
    }

    private static void AddFieldError(RenderTreeBuilder builder, int seq, string? error)
    {
        // A null error renders nothing. An empty string would still render an empty alert box.
        if (error == null) return;
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "field-error mb-3");
        builder.AddAttribute(seq + 2, "role", "alert");
        builder.AddContent(seq + 3, error);
        builder.CloseElement();
    }

    /// <summary>
    /// This takes seq to seq+6. The binder writes through set on the DOM change event, which fires
    /// on blur or Enter rather than on each keystroke.
    /// </summary>
    private void AddTextInput(RenderTreeBuilder builder, int seq, string id, string value, Action<string> set,
        string? placeholder = null, bool mono = false)
    {
        builder.OpenElement(seq, "input");
        builder.AddAttribute(seq + 1, "id", id);
        builder.AddAttribute(seq + 2, "class", "field-input");
        if (mono) builder.AddAttribute(seq + 3, "style", "font-family:var(--font-mono);");
        if (placeholder != null) builder.AddAttribute(seq + 4, "placeholder", placeholder);
        builder.AddAttribute(seq + 5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(seq + 6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// This takes seq to seq+10. The first option has value 0 and the caller's empty text. The
    /// places follow in the order the sites section returned them, and the list is empty until that
    /// section has loaded.
    /// </summary>
    private void AddSiteSelect(RenderTreeBuilder builder, int seq, string id, int value, Action<int> set, string emptyText)
    {
        builder.OpenElement(seq, "select");
        builder.AddAttribute(seq + 1, "id", id);
        builder.AddAttribute(seq + 2, "class", "field-input");
        builder.AddAttribute(seq + 3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(seq + 4, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(seq + 5, "option");
        builder.AddAttribute(seq + 6, "value", "0");
        builder.AddContent(seq + 7, emptyText);
        builder.CloseElement();
        foreach (var site in sites)
        {
            builder.OpenElement(seq + 8, "option");
            builder.AddAttribute(seq + 9, "value", site.Id);
            builder.AddContent(seq + 10, site.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Both host radios share the name gw-host, so the browser keeps only one checked. Which one is
    /// checked is recomputed from gwServer on every render, and onchange runs the given action.
    /// </summary>
    private void AddHostRadio(RenderTreeBuilder builder, int seq, string id, string cssClass, bool isChecked, bool enabled,
        Action select, string text)
    {
        builder.OpenElement(seq, "label");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "for", id);
        builder.OpenElement(seq + 3, "input");
        builder.AddAttribute(seq + 4, "id", id);
        builder.AddAttribute(seq + 5, "type", "radio");
        builder.AddAttribute(seq + 6, "name", "gw-host");
        builder.AddAttribute(seq + 7, "checked", isChecked);
        builder.AddAttribute(seq + 8, "disabled", !enabled);
        builder.AddAttribute(seq + 9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, select));
        builder.CloseElement();
        builder.AddContent(seq + 10, text);
        builder.CloseElement();
    }

    private void AddModal(RenderTreeBuilder builder, int seq, string title, EventCallback onClose, string maxWidth, RenderFragment body)
    {
        builder.OpenComponent<Modal>(seq);
        builder.AddComponentParameter(seq + 1, "Title", title);
        builder.AddComponentParameter(seq + 2, "OnClose", onClose);
        builder.AddComponentParameter(seq + 3, "MaxWidth", maxWidth);
        // The body goes in through AddAttribute because ChildContent is a RenderFragment.
        builder.AddAttribute(seq + 4, "ChildContent", body);
        builder.CloseComponent();
    }

    private void AddConfirm(RenderTreeBuilder builder, int seq, string title, string confirmText,
        Func<Task> onConfirm, Action onCancel, string text)
    {
        builder.OpenComponent<ConfirmDialog>(seq);
        builder.AddComponentParameter(seq + 1, "Title", title);
        builder.AddComponentParameter(seq + 2, "ConfirmText", confirmText);
        // Busy is read at render time, so the confirm button reflects the busy state of the render
        // that drew it.
        builder.AddComponentParameter(seq + 3, "Busy", busy);
        builder.AddComponentParameter(seq + 4, "OnConfirm", EventCallback.Factory.Create(this, onConfirm));
        builder.AddComponentParameter(seq + 5, "OnCancel", EventCallback.Factory.Create(this, onCancel));
        // The text goes into the child fragment's own builder, so seq+7 does not clash with the
        // outer numbers.
        builder.AddAttribute(seq + 6, "ChildContent", (RenderFragment)(content => content.AddContent(seq + 7, text)));
        builder.CloseComponent();
    }

    // ---------------------------------------------------------------- lifecycle

    protected override void OnInitialized()
    {
        // Each section result is applied inside InvokeAsync and followed by StateHasChanged, so
        // the fields change on the component's dispatcher and each section redraws as soon as it
        // lands. Errors go to UiErrors.Report.
        sections = new SectionLoader("Devices", Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only once. The first render has every loaded flag false, so the page opens
        // with skeletons.
        if (!firstRender) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant_id claim gives 0. The method then stops with no timer,
        // no subscription and no loads, and the page keeps its skeletons.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var id) ? id : 0;
        if (tenantId == 0) return;
        // Refreshes call LoadAsync with full left false, so places are read only by the first
        // load.
        _live = new LiveRefresh(() => LoadAsync(), ex => UiErrors.Report(ex, "Devices.Refresh"));
        // The first tick comes after SlowPoll. From then on ArmPoll sets each next due time after
        // a coordinators load.
        _poll = new System.Threading.Timer(_ => _live?.Request(), null, SlowPoll, System.Threading.Timeout.InfiniteTimeSpan);
        // The handler is removed again in Dispose.
        UpdateService.SensorUpdated += OnSensorUpdated;

        // The access check runs alongside the data load. Until it applies, canEdit and
        // isSystemAdmin stay false and the page is read-only.
        var accessTask = sections.Section("access", async () =>
        {
            var ed = await Access.CanEditAsync();
            var sa = await SystemAccess.IsSystemAdminAsync();
            return (ed, sa);
        }, r => { canEdit = r.ed; isSystemAdmin = r.sa; });
        await sections.WhenAll(accessTask, LoadAsync(full: true));
        sections.LogSummary("loaded", tenantId);
    }

    /// <summary>The coordinators and devices. <paramref name="full"/> also reloads the sites,
    /// which only the first load wants.</summary>
    private Task LoadAsync(bool full = false)
    {
        if (tenantId == 0) return Task.CompletedTask;
        // Begin is called before any section of this round is started.
        sections.Begin();
        // The tenant is copied once, so every call in this round uses the same id.
        var tid = tenantId;
        var work = new List<Task>
        {
            sections.Section("coordinators", () => Zigbee.CoordinatorsAsync(tid), c => coordinators = c,
                () => { coordinatorsLoaded = true; ArmPoll(); }),
            sections.Section("relays", () => Relays.ListAsync(tid), r => relays = r, () => relaysLoaded = true),
            sections.Section("devices", async () =>
            {
                var d = await Zigbee.DevicesAsync(tid);
                // Suggestions are computed with the fetch, so rendering only looks them up.
                // ToDictionary needs unique device ids and throws inside the section on a
                // duplicate.
                return (d, d.ToDictionary(d => d.Id, ZigbeeDeviceService.Suggestions));
            }, r => { devices = r.d; suggestions = r.Item2; }, () => devicesLoaded = true),
            sections.Section("device-sensors", () => DataService.GetDeviceSensorLinesAsync(tid), lines =>
            {
                // Lines without a feature are left out of sensorFeatures, so they never hide a
                // suggestion, though they still appear under their device.
                sensorsByDevice = lines.GroupBy(s => s.DeviceId).ToDictionary(g => g.Key, g => g.ToList());
                sensorFeatures = lines.Where(s => s.Feature != null).GroupBy(s => s.DeviceId)
                    .ToDictionary(g => g.Key, g => g.Select(s => s.Feature!).ToHashSet());
                // OnSensorUpdated uses this set to pick the updates worth a refresh.
                deviceSensorIds = lines.Select(s => s.Id).ToHashSet();
            }, () => sensorsLoaded = true)
        };
        // Places are loaded only on the full first load; later refreshes keep the first list.
        if (full) work.Add(sections.Section("sites", () => DataService.GetSiteNamesAsync(tid),
            s => { sites = s; siteNames = s.ToDictionary(x => x.Id, x => x.Name); }));
        return sections.WhenAll(work.ToArray());
    }

    /// <summary>Starts or stops accepting joins on a coordinator's network.</summary>

    // ---------------------------------------------------------------- network

    private async Task PermitJoin(int coordinatorId, int seconds)
    {
        // Without edit rights the method returns without reloading.
        if (!await Access.RequireEditAsync("Devices.PermitJoin")) return;
        // A non-null result is an error message for the user. A seconds value of 0 closes the
        // window and gives no notice.
        var error = await CoordinatorHost.PermitJoinAsync(coordinatorId, tenantId, seconds);
        if (error != null) UiErrors.Error(error);
        else if (seconds > 0) UiErrors.Notify("Pairing open for 2 minutes: put the device in pairing mode now");
        // Reloading shows or hides the countdown. Through the coordinators section it also
        // switches the poll between fast and slow.
        await LoadAsync();
    }

    private void OpenAddCoordinator()
    {
        // Every opening starts from an empty form on the edge host with no place. Clearing
        // newEdgeSecret makes sure the form, not an old secret, is shown.
        gwName = "";
        gwPort = "";
        gwSiteId = 0;
        gwError = null;
        gwServer = false;
        newEdgeSecret = null;
        addCoordinator = true;
    }

    /// <summary>For a coordinator on an edge this registers it and shows its secret; on this server
    /// it just creates a coordinator on a serial port.</summary>
    private async Task CreateCoordinator()
    {
        // busy is set before the first await, so a second click during the access check is
        // ignored.
        if (busy) return;
        busy = true;
        if (!await Access.RequireEditAsync("Devices.CreateCoordinator"))
        {
            // This return is outside the try, so busy has to be reset by hand here.
            busy = false;
            return;
        }
        gwError = null;
        try
        {
            // Place 0 from the select becomes null, meaning no place.
            var site = gwSiteId > 0 ? gwSiteId : (int?)null;
            if (gwServer)
            {
                // The right is checked again here because a disabled radio only limits the page,
                // not this method.
                if (!await SystemAccess.IsSystemAdminAsync())
                {
                    gwError = "Only system administrators may use this server's ports.";
                    // Returning inside the try still runs finally, which resets busy; the dialog
                    // stays open with the message.
                    return;
                }
                await Zigbee.CreateServerCoordinatorAsync(tenantId, gwName, gwPort, site);
                // The server path closes the dialog at once. The edge path leaves it open so the
                // new token and secret can be shown.
                addCoordinator = false;
                UiErrors.Notify("Coordinator added: it starts in a few seconds");
            }
            else
            {
                var (gw, secret) = await Zigbee.CreateEdgeCoordinatorAsync(tenantId, gwName, site);
                newEdgeToken = gw.Token.ToString();
                newEdgeSecret = secret;
            }
            // Both paths reload so the new coordinator appears in the table.
            await LoadAsync();
        }
        catch (ArgumentException ex) { gwError = ex.Message; }
        catch (UnauthorizedAccessException ex) { gwError = ex.Message; }
        finally { busy = false; }
    }

    private void OpenChangePort(Coordinator g)
    {
        portCoordinator = g;
        // A coordinator without a stored port starts the form with an empty string.
        editPort = g.SerialPort ?? "";
        portError = null;
    }

    /// <summary>Moves this server's coordinator to another port. The coordinator restarts there, keeping
    /// its network and every device on it.</summary>
    private async Task SavePort()
    {
        // A missing coordinator or missing edit rights end the method before busy is touched.
        if (portCoordinator is not { } g) return;
        if (!await Access.RequireEditAsync("Devices.ChangeCoordinatorPort")) return;
        portError = null;
        if (!await SystemAccess.IsSystemAdminAsync())
        {
            portError = "Only system administrators may use this server's ports.";
            return;
        }
        // The port is trimmed before comparing: " COM4 " against a stored "COM4" counts as
        // unchanged, and the dialog just closes without a service call.
        var port = editPort.Trim();
        if (port == g.SerialPort) { portCoordinator = null; return; }
        // busy is set only after the early returns, so none of them can leave it stuck on.
        busy = true;
        try
        {
            await Zigbee.SetSerialPortAsync(g.Id, tenantId, port);
            portCoordinator = null;
            UiErrors.Notify(g.Name + " restarts on " + port);
            await LoadAsync();
        }
        catch (ArgumentException ex) { portError = ex.Message; }
        catch (UnauthorizedAccessException ex) { portError = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Returns null when the device has no place or its place is not among the loaded names, for
    /// example before the sites section lands.
    /// </summary>
    private string? SiteName(Device d)
        => d.SiteId is { } id && siteNames.TryGetValue(id, out var n) ? n : null;

    /// <summary>
    /// Clicking the sorted column flips the direction, and a new column starts ascending. Name
    /// ascending, then Name gives descending, then Battery gives Battery ascending.
    /// </summary>
    private void SortBy(string col)
    {
        if (sortColumn == col) sortAscending = !sortAscending;
        else { sortColumn = col; sortAscending = true; }
    }

    private string? AriaSort(string col) => sortColumn != col ? null : (sortAscending ? "ascending" : "descending");

    private MarkupString SortIcon(string col)
    {
        if (sortColumn != col)
            return new MarkupString("<i class='bi bi-chevron-expand sort-icon sort-icon-inactive' aria-hidden='true'></i>");
        var icon = sortAscending ? "bi-chevron-up" : "bi-chevron-down";
        return new MarkupString($"<i class='bi {icon} sort-icon' aria-hidden='true'></i>");
    }

    private List<Device> SortDevices(List<Device> rows)
    {
        // Devices with a missing value always go last, whatever the direction, ordered by name and
        // id. The others sort by the key, with ties broken by name and then id, both ascending.
        // Batteries 80, none, 20 sort ascending as 20, 80, none, and descending as 80, 20, none.
        List<Device> Order<TKey>(Func<Device, TKey> key, Func<Device, bool> missing)
        {
            var present = rows.Where(d => !missing(d));
            var first = sortAscending ? present.OrderBy(key) : present.OrderByDescending(key);
            return first.ThenBy(d => d.Name).ThenBy(d => d.Id)
                .Concat(rows.Where(missing).OrderBy(d => d.Name).ThenBy(d => d.Id))
                .ToList();
        }
        return sortColumn switch
        {
            "Model" => Order<string>(d => d.Model ?? "", d => string.IsNullOrEmpty(d.Model)),
            "Place" => Order<string>(d => SiteName(d) ?? "", d => SiteName(d) == null),
            "Battery" => Order<double>(d => d.Battery ?? 0, d => d.Battery == null),
            "Link" => Order<int>(d => d.LinkQuality ?? 0, d => d.LinkQuality == null),
            "LastSeen" => Order<DateTime>(d => d.LastSeen ?? default, d => d.LastSeen == null),
            _ => Order<string>(d => d.Name, _ => false)
        };
    }

    private void CloseSecret()
    {
        // This clears the shown secret and closes the add dialog in one step; it is used by Done.
        newEdgeSecret = null;
        newEdgeToken = null;
        addCoordinator = false;
    }

    private async Task RotateSecret(Coordinator g)
    {
        if (!await Access.RequireEditAsync("Devices.RotateCoordinatorSecret")) return;
        try
        {
            // The token is taken from the coordinator already on the page, and only the secret
            // comes from the service. The page is not reloaded afterwards.
            var token = g.Token.ToString();
            var secret = await Zigbee.RotateEdgeSecretAsync(g.Id, tenantId);
            // false marks the secret as a coordinator's, not a relay's.
            rotatedSecret = (token, secret, false);
        }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
    }

    private void OpenAddRelay()
    {
        // Every opening starts with an empty form, no place, and no leftover secret or token.
        relayName = "";
        relaySiteId = 0;
        relayError = null;
        newRelaySecret = null;
        newRelayToken = null;
        addRelay = true;
    }

    private async Task CreateRelay()
    {
        // The busy guard and the access check follow the same order as CreateCoordinator,
        // including the manual reset on refusal.
        if (busy) return;
        busy = true;
        if (!await Access.RequireEditAsync("Devices.CreateRelay"))
        {
            busy = false;
            return;
        }
        relayError = null;
        try
        {
            // Place 0 is passed as null. On success the dialog stays open and switches to the
            // secret panel.
            var (gw, secret) = await Relays.CreateAsync(tenantId, relayName, relaySiteId > 0 ? relaySiteId : null);
            newRelayToken = gw.Token.ToString();
            newRelaySecret = secret;
            await LoadAsync();
        }
        catch (ArgumentException ex) { relayError = ex.Message; }
        catch (UnauthorizedAccessException ex) { relayError = ex.Message; }
        finally { busy = false; }
    }

    private void CloseRelaySecret()
    {
        newRelaySecret = null;
        newRelayToken = null;
        addRelay = false;
    }

    private async Task RotateRelaySecret(HttpRelayInfo r)
    {
        if (!await Access.RequireEditAsync("Devices.RotateRelaySecret")) return;
        try
        {
            // Unlike RotateSecret, the token comes from the record the service returns, and the
            // list is reloaded afterwards.
            var (gw, secret) = await Relays.RotateSecretAsync(r.Id, tenantId);
            rotatedSecret = (gw.Token.ToString(), secret, true);
            await LoadAsync();
        }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
    }

    private async Task SetRelayEnabled(HttpRelayInfo r, bool enabled)
    {
        if (!await Access.RequireEditAsync("Devices.SetRelayEnabled")) return;
        // An access error is shown as a notice, and the list reloads whether or not the change
        // worked.
        try { await Relays.SetEnabledAsync(r.Id, tenantId, enabled); }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
        await LoadAsync();
    }

    private async Task DeleteRelay()
    {
        // Nothing happens without a pending relay or edit rights.
        if (relayToDelete is not { } r) return;
        if (!await Access.RequireEditAsync("Devices.DeleteRelay")) return;
        busy = true;
        try
        {
            await Relays.DeleteAsync(r.Id, tenantId);
            UiErrors.Notify("Relay " + r.Name + " deleted");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
        {
            UiErrors.Error(ex.Message);
        }
        finally { busy = false; relayToDelete = null; }
        // The reload runs after the finally, whatever the outcome.
        await LoadAsync();
    }

    private async Task SetEnabled(Coordinator g, bool enabled)
    {
        if (!await Access.RequireEditAsync("Devices.SetCoordinatorEnabled")) return;
        // An access error is shown as a notice; the table reloads in every case so the button
        // reflects the stored state.
        try { await Zigbee.SetEnabledAsync(g.Id, tenantId, enabled); }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
        await LoadAsync();
    }

    private async Task DeleteCoordinator()
    {
        // Only UnauthorizedAccessException is caught below, and finally always closes the
        // confirmation.
        if (coordinatorToDelete is not { } g) return;
        if (!await Access.RequireEditAsync("Devices.DeleteCoordinator")) return;
        busy = true;
        try
        {
            await Zigbee.DeleteCoordinatorAsync(g.Id, tenantId);
            UiErrors.Notify("Coordinator " + g.Name + " deleted");
        }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
        finally { busy = false; coordinatorToDelete = null; }
        await LoadAsync();
    }

    // ------------------------------------------------- device review and adoption

    private void OpenAdopt(Device d)
    {
        // A device with no sensors gets an empty set, so every suggestion becomes a row.
        var have = sensorFeatures.GetValueOrDefault(d.Id) ?? [];
        adopting = d;
        adoptError = null;
        // An active device keeps its name. A waiting device starts with its model, or its name
        // when the model is unknown.
        adoptName = d.Status == DeviceStatus.Active ? d.Name : d.Model ?? d.Name;
        // The place defaults to the device's own, then the first loaded place, then 0. Adopt
        // rejects 0 with "Choose a place."
        adoptSiteId = d.SiteId ?? sites.FirstOrDefault()?.Id ?? 0;
        // Only features without a sensor become rows, each checked by default with the suggested
        // name, type and alternatives.
        adoptRows = SuggestionsOf(d)
            .Where(s => !have.Contains(s.Feature.Key))
            .Select(s => new AdoptRow { Feature = s.Feature, Name = s.Name, Type = s.Type, Alternatives = s.Alternatives })
            .ToList();
    }

    private async Task Adopt()
    {
        if (adopting is not { } d) return;
        if (!await Access.RequireEditAsync("Devices.Adopt")) return;

        adoptError = null;
        // A missing place is reported before busy is set, so the form stays editable.
        if (adoptSiteId <= 0)
        {
            adoptError = "Choose a place.";
            return;
        }
        busy = true;
        try
        {
            // Only checked rows are sent, each with the type and name the user chose.
            var features = adoptRows.Where(r => r.Include)
                .Select(r => new AdoptFeature(r.Feature, r.Type, r.Name)).ToList();
            var created = await Zigbee.AdoptAsync(tenantId, d.Id, adoptSiteId, adoptName, features);
            // The notice counts the sensors the service returned, not the rows sent.
            UiErrors.Notify($"{adoptName} added with {created.Count} sensor(s)");
            // The dialog closes only on success. Argument and access errors are shown inside it.
            adopting = null;
            await LoadAsync();
        }
        catch (ArgumentException ex) { adoptError = ex.Message; }
        catch (UnauthorizedAccessException ex) { adoptError = ex.Message; }
        finally { busy = false; }
    }

    private async Task RemoveDevice()
    {
        if (deviceToRemove is not { } d) return;
        if (!await Access.RequireEditAsync("Devices.Remove")) return;
        busy = true;
        try
        {
            // A non-null result is an error message. Exceptions are not caught here, but finally
            // still clears busy and closes the confirmation.
            var error = await Zigbee.RemoveAsync(d.Id, tenantId);
            if (error != null)
            {
                UiErrors.Error(error);
            }
            else UiErrors.Notify($"{d.Name} removed");
        }
        finally { busy = false; deviceToRemove = null; }
        // The reload runs after the outcome is reported, whatever it was.
        await LoadAsync();
    }

    /// <summary>One line of the adoption form.</summary>
    private sealed class AdoptRow
    {
        /// <summary>
        /// Feature and Alternatives are fixed when the row is built. Type, Name and Include are
        /// changed by the bound inputs. Include starts true, so every new row is adopted unless
        /// unchecked.
        /// </summary>
        public ZigbeeFeature Feature { get; init; }
        public SensorType Type { get; set; }
        public IReadOnlyList<SensorType> Alternatives { get; init; } = [];
        public bool Include { get; set; } = true;
        public string Name { get; set; } = "";
    }

    /// <summary>Renders the page interactively on the server.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// This nested attribute is applied to the component as
        /// [Devices.InteractiveServerRenderMode], which selects server interactivity.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    public void Dispose()
    {
        // The event is unsubscribed first so no new refresh is requested. The timer and
        // LiveRefresh may be null when no tenant was found, hence the null-conditional calls.
        UpdateService.SensorUpdated -= OnSensorUpdated;
        _poll?.Dispose();
        _live?.Dispose();
        sections.Dispose();
    }
}
