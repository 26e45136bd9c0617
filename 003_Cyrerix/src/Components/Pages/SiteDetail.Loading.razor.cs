/*
 * Loads and shows one site's detail page as a Blazor component. After the first render,
 * OnAfterRenderAsync reads the tenant claim and edit rights. LoadSiteData then fetches the site
 * itself before starting the stats, history, rules/incidents, zones and arming loads together
 * through one shared SectionLoader. Each load writes its result into component fields through
 * callbacks, and those fields drive computed views such as PlainSensors, OutputGroups and
 * ArmedProfiles, plus the hand-built SensorCard fragment. Once the first load is done, a
 * live-refresh object, a one-minute timer and three service event subscriptions are wired up.
 * Update is the single route by which any state change is applied and re-rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Components.Pages;

public partial class SiteDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Site id passed to every DataService, ZoneSvc and arming-cache lookup in the loaders below.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>Optional ?tab=zones|outputs|arming deep link.</summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>
    /// Builds a fresh list on every access by filtering siteProfiles to armed entries; with nothing
    /// armed it is an empty list rather than null.
    /// </summary>
    private IReadOnlyList<Services.Arming.CachedProfile> ArmedProfiles =>
        siteProfiles.Where(p => p.IsArmed).ToList();

    /// <summary>
    /// Stays empty until the site section has loaded; the final crumb is built from the site name
    /// alone.
    /// </summary>
    private List<Models.BreadcrumbItem> Crumbs => site != null
        ? [
            new Models.BreadcrumbItem("Dashboard", "/"),
            new Models.BreadcrumbItem("Places", "/places"),
            new Models.BreadcrumbItem(site.Name),
        ]
        : [];

    // Sensors that are not outputs.
    private IEnumerable<Models.Sensor> PlainSensors =>
        site?.Sensors.Where(s => !Models.OutputCatalog.IsOutput(s.Type)) ?? [];
    // Outputs, grouped by zone once the zones are loaded.
    private IEnumerable<Models.Sensor> OutputSensors =>
        site?.Sensors.Where(s => Models.OutputCatalog.IsOutput(s.Type)) ?? [];
    /// <summary>
    /// Before zones load, an empty zone list is passed so outputs can still be grouped; the
    /// null-forgiving zones! relies on zones being set whenever zonesLoaded is true.
    /// </summary>
    private List<Services.OutputGroup> OutputGroups(List<Models.Sensor> outputs) =>
        Services.OutputGrouping.Group(outputs, zonesLoaded ? zones! : []);

    /// <summary>
    /// Template taking a sensor and writing its card straight into the render tree. The sequence
    /// numbers 882 to 982 are fixed literals because Blazor's diff matches frames across renders by
    /// them, so each one must stay unique and constant at its call site.
    /// </summary>
    private RenderFragment<Models.Sensor> SensorCard => sensor => builder =>
    {
        builder.OpenElement(882, "div");
        builder.AddAttribute(883, "class", "col-12");

        builder.OpenElement(884, "div");
        builder.AddAttribute(885, "class", "panel sensor-card");
        // Clicking anywhere on the card opens the sensor's detail page.
        builder.AddAttribute(886, "onclick", EventCallback.Factory.Create(this, () => Nav.NavigateTo($"/sensors/{sensor.Id}")));

        builder.OpenElement(887, "div");
        builder.AddAttribute(888, "class", "d-flex align-items-center justify-content-between mb-3");
        builder.OpenElement(889, "div");
        builder.AddAttribute(890, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(891, "style", "min-width:0;");
        builder.OpenElement(892, "div");
        builder.AddAttribute(893, "class", "sensor-type-icon");
        builder.OpenElement(894, "i");
        builder.AddAttribute(895, "class", $"bi {Models.SensorMeta.GetCategoryIcon(sensor.Type)}");
        builder.AddAttribute(896, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(897, "\r\n                            ");
        builder.OpenElement(898, "div");
        builder.AddAttribute(899, "style", "min-width:0;");
        builder.OpenElement(900, "h5");
        builder.AddAttribute(901, "class", "panel-title mb-0 text-truncate");
        builder.AddAttribute(902, "style", "font-size:0.95rem;");
        builder.OpenComponent<Components.Shared.TruncatedName>(903);
        builder.AddComponentParameter(904, "Text", sensor.Name);
        builder.AddComponentParameter(905, "Href", $"/sensors/{sensor.Id}");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(906, "\r\n                                ");
        builder.OpenElement(907, "small");
        builder.AddAttribute(908, "class", "text-muted");
        builder.AddContent(909, sensor.Type.ToString());
        builder.AddContent(910, string.IsNullOrEmpty(sensor.Description) ? "" : $" · {sensor.Description}");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(911, "\r\n                        ");
        builder.OpenElement(912, "div");
        builder.AddAttribute(913, "class", "d-flex align-items-center gap-2 flex-shrink-0");
        // Stops clicks on the toggle, badge and edit/delete buttons from bubbling up to the card's
        // navigation handler.
        builder.AddEventStopPropagationAttribute(914, "onclick", true);
        // The quick toggle appears only for output types and only once a non-zero tenant id has
        // been parsed from the claim.
        if (Models.OutputCatalog.IsOutput(sensor.Type) && tenantId != 0)
        {
            builder.OpenComponent<Components.Shared.DeviceQuickToggle>(915);
            builder.AddComponentParameter(916, "Sensor", sensor);
            builder.AddComponentParameter(917, "TenantId", tenantId);
            builder.AddComponentParameter(918, "CanEdit", canEdit);
            builder.CloseComponent();
        }
        builder.OpenComponent<Components.Shared.StatusBadge>(919);
        builder.AddComponentParameter(920, "Sensor", (Models.SensorStatus?)sensor.Status);
        builder.CloseComponent();
        if (canEdit)
        {
            builder.OpenComponent<Components.Shared.IconButton>(921);
            builder.AddComponentParameter(922, "Icon", "bi-pencil");
            builder.AddComponentParameter(923, "Label", $"Edit sensor {sensor.Name}");
            builder.AddComponentParameter(924, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSensorModal(sensor)));
            builder.AddComponentParameter(925, "StopPropagation", true);
            builder.CloseComponent();
            builder.AddMarkupContent(926, "\r\n                                ");
            builder.OpenComponent<Components.Shared.IconButton>(927);
            builder.AddComponentParameter(928, "Icon", "bi-trash");
            builder.AddComponentParameter(929, "Label", $"Delete sensor {sensor.Name}");
            builder.AddComponentParameter(930, "Danger", true);
            builder.AddComponentParameter(931, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeleteSensor(sensor)));
            builder.AddComponentParameter(932, "StopPropagation", true);
            builder.CloseComponent();
        }
        builder.CloseElement(); // d-flex gap-2 (icons group)
        builder.CloseElement(); // header

        var cameraHours = cameraHistory.GetValueOrDefault(sensor.Id, []);
        // Visual sensors count as chartable only when they have hourly camera counts. Any other
        // sensor qualifies with a reading bucket or just a current value. Example: a sensor with
        // no buckets but CurrentValue 21.5 takes the chart branch, then shows 'No events in last
        // 24h' there, because hasHistory ignores CurrentValue.
        bool hasChart = Models.SensorMeta.IsVisual(sensor.Type)
            ? cameraHours.Any()
            : sensorHistory.GetValueOrDefault(sensor.Id, []).Any() || sensor.CurrentValue != null;

        // Skeleton stands in only while the history load is still in flight; a card with nothing
        // to chart thereafter keeps the quiet 'Awaiting first reading' empty state.
        if (!historyLoaded)
        {
            builder.AddMarkupContent(933, "<div class=\"d-flex gap-4 align-items-center\" role=\"status\" aria-label=\"Loading readings\" style=\"border-top:1px solid var(--border); padding-top:1rem;\"><span class=\"skeleton\" style=\"flex:1 1 auto; height:70px;\"></span>\r\n                            <span class=\"skeleton\" style=\"flex:0 0 170px; height:48px;\"></span></div>");
        }
        else if (!hasChart)
        {
            builder.AddMarkupContent(934, "<div class=\"text-center py-4 mt-2\" style=\"border-top:1px solid var(--border);\"><i class=\"bi bi-bar-chart\" aria-hidden=\"true\" style=\"font-size:1.8rem; color:var(--text-faint); display:block; margin-bottom:0.5rem;\"></i>\r\n                            <div style=\"font-size:var(--fs-sm); color:var(--text-muted); font-weight:500;\">Awaiting first reading</div>\r\n                            <p class=\"x-small text-muted mb-0 mt-1\">Data will appear once this sensor starts reporting.</p></div>");
        }
        else
        {
            // Two-column row: the value/snapshot column is declared first but order:2 places it to
            // the right of the chart.
            builder.OpenElement(935, "div");
            builder.AddAttribute(936, "class", "d-flex gap-4 align-items-stretch");

            builder.OpenElement(937, "div");
            builder.AddAttribute(938, "style", "flex:0 0 170px; order:2; display:flex; flex-direction:column; justify-content:center; align-items:flex-end; text-align:right;");
            if (Models.SensorMeta.IsVisual(sensor.Type))
            {
                builder.OpenElement(939, "button");
                builder.AddAttribute(940, "type", "button");
                builder.AddAttribute(941, "class", "card-btn");
                builder.AddAttribute(942, "style", "width:170px; border-radius:6px; overflow:hidden; height:130px;");
                builder.AddAttribute(943, "aria-label", $"Open playback for {sensor.Name}");
                builder.AddAttribute(944, "title", "Open playback");
                // Its own stopPropagation keeps the playback click from also triggering the card's
                // navigation.
                builder.AddAttribute(945, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCameraPlayback(sensor.Id)));
                builder.AddEventStopPropagationAttribute(946, "onclick", true);
                // Live cameras get the refreshing snapshot component; every other visual type gets
                // a static CameraSnapshot of the same size.
                if (sensor.Type == Models.SensorType.LiveCamera)
                {
                    // Live cameras refresh to the newest keyframe.
                    builder.OpenComponent<Components.Shared.LiveSnapshotImage>(947);
                    builder.AddComponentParameter(948, "SensorId", sensor.Id);
                    builder.AddComponentParameter(949, "MinRefreshSeconds", 2);
                    builder.AddComponentParameter(950, "Style", "width:170px; height:130px; object-fit:cover; display:block;");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Components.Shared.CameraSnapshot>(951);
                    builder.AddComponentParameter(952, "SensorId", sensor.Id);
                    builder.AddComponentParameter(953, "Style", "width:170px; height:130px; object-fit:cover; display:block;");
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(954, "div");
                builder.AddAttribute(955, "style", "font-family:var(--font-mono); font-size:2.2rem; font-weight:700; line-height:1.1; color:var(--text-primary);");
                // The CSS class for the big value comes from DisplayHelpers, using the sensor's
                // type, value, status and limits.
                builder.AddAttribute(956, "class", Models.DisplayHelpers.SensorValueClass(sensor.Type, sensor.CurrentValue, sensor.Status, "", sensor.HasLimits));
                builder.AddContent(957, FormatValue(sensor));
                builder.CloseElement();
                builder.AddMarkupContent(958, "\r\n                                    ");
                builder.OpenElement(959, "div");
                builder.AddAttribute(960, "class", "text-muted x-small mt-2");
                builder.AddAttribute(961, "style", "font-family:var(--font-mono);");
                builder.AddMarkupContent(962, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
                builder.OpenElement(963, "time");
                builder.AddContent(964, Models.DisplayHelpers.Timestamp(sensor.LastSeen, Clock));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(965, "\r\n\r\n                            ");
            builder.OpenElement(966, "div");
            builder.AddAttribute(967, "class", "sensor-history");
            builder.AddAttribute(968, "style", "flex:1 1 auto; min-width:0; display:flex; flex-direction:column; justify-content:center;");
            var hours = cameraHistory.GetValueOrDefault(sensor.Id, []);
            // Visual sensors get hourly event counts from the camera history instead.
            bool hasHistory = Models.SensorMeta.IsVisual(sensor.Type) ? hours.Any() : sensorHistory.GetValueOrDefault(sensor.Id, []).Any();
            if (hasHistory)
            {
                var sid = sensor.Id; // capture stable int
                builder.OpenComponent<Components.Shared.SensorHistoryChart>(969);
                // Keying by sensor id lets Blazor keep each sensor's chart instance matched to
                // that sensor across re-renders, even if the cards reorder.
                builder.SetKey(sid);
                builder.AddComponentParameter(970, "Type", sensor.Type);
                builder.AddComponentParameter(971, "Unit", sensor.Unit);
                builder.AddComponentParameter(972, "HasLimits", sensor.HasLimits);
                builder.AddComponentParameter(973, "Name", sensor.Name);
                // GetValueOrDefault without a fallback passes null when an id is missing, so a
                // non-visual sensor gets null Hours and a visual one may get null Readings.
                builder.AddComponentParameter(974, "Readings", sensorHistory.GetValueOrDefault(sid));
                builder.AddComponentParameter(975, "Hours", cameraHistory.GetValueOrDefault(sid));
                // Snapshot loading only for visual sensors.
                builder.AddComponentParameter(976, "LoadSnapshots", Models.SensorMeta.IsVisual(sensor.Type)
                    ? (Func<DateTime, Task<List<Models.SnapshotTick>>>)(h => DataService.GetCameraSnapshotsAsync(sid, tenantId, h)) : null);
                builder.CloseComponent();
                // Keyframe time beside the chart of a visual sensor.
                if (Models.SensorMeta.IsVisual(sensor.Type))
                {
                    builder.OpenElement(977, "div");
                    builder.AddAttribute(978, "class", "text-muted x-small mt-1");
                    builder.AddMarkupContent(979, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
                    builder.OpenElement(980, "time");
                    builder.AddContent(981, Models.DisplayHelpers.Timestamp(sensor.LastSeen, Clock));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(982, "<div class=\"text-center\" style=\"opacity:0.7;\"><i class=\"bi bi-graph-up\" aria-hidden=\"true\" style=\"font-size:1.3rem; color:var(--text-faint); display:block; margin-bottom:0.35rem;\"></i>\r\n                                        <div style=\"font-size:var(--fs-xs); color:var(--text-muted);\">No events in last 24h</div></div>");
            }
            builder.CloseElement();

            builder.CloseElement(); // flex row
        }

        builder.CloseElement();
        builder.CloseElement();
    };


    /// <summary>
    /// Runs before the first render, so sections exists before OnAfterRenderAsync calls
    /// LoadSiteData. The event list shares the same loader and Update callback.
    /// </summary>
    protected override void OnInitialized()
    {
        sections = new Services.SectionLoader("SiteDetail", Log, Update, UiErrors.Report);

        siteEvents = new Services.ScrollingList<Models.NormalizedEvent>(
            sections, "events", siteEventPageSize, e => e.Id, Update, 5);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Load once per component instance, after the first render.
        if (!firstRender || tenantId != 0) return;

        // OnAfterRenderAsync does not run during static prerendering, so auth and data calls
        // happen only on an interactive render.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric claim leaves tenantId at 0, e.g. "17" gives 17. With 0, quick
        // toggles stay hidden and tenant 0 is passed to the data calls.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;
        canEdit = await Access.CanEditAsync();

        await LoadSiteData(true);

        // Created only after the first load; the timer callback uses _live?. so it tolerates a
        // null _live.
        _live = new Services.LiveRefresh(
            () => RefreshLive(),
            ex => UiErrors.Report(ex, "Live refresh"));
        // First fires one minute after creation and then every minute after that. Timer callbacks
        // run on a thread-pool thread, so this one only requests a refresh and never touches
        // component state directly.
        _slideTimer = new System.Threading.Timer(
            _ => _live?.Request(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // Subscriptions are made last, after the first load has finished and _live exists.
        UpdateService.SensorUpdated += HandleSensorUpdated;
        ArmingUpdates.ArmingChanged += HandleArmingChanged;
        ReconnectNotifier.OnReconnected += HandleReconnect;
    }


    /// <summary>
    /// Handed to SectionLoader and ScrollingList as their state-change callback. The change and
    /// StateHasChanged run in the same dispatcher turn, so the render always sees the finished
    /// change.
    /// </summary>
    private async Task Update(Action change)
    {
        // InvokeAsync marshals onto the circuit's sync context before the change is applied.
        await InvokeAsync(() =>
        {
            change();
            StateHasChanged();
        });
    }

    /// <summary>Each section loads independently, so one failing section does not blank
    /// the whole page.</summary>
    private async Task LoadSiteData(bool first = false)
    {
        // Begin is called before any Section call. The site section is awaited on its own before
        // the remaining sections start.
        sections.Begin();
        await sections.Section("site",
            () => DataService.GetSiteAsync(Id, tenantId),
            s => site = s);

        // Deep links to specific tabs (?tab=arming/Arming, ?tab=zones/Zones, ?tab=outputs/Outputs)
        // — set on the first load only, so a reload never yanks the user off their current tab.
        if (first && string.Equals(TabQuery, "zones", StringComparison.OrdinalIgnoreCase)) activeTab = "Zones";
        if (first && string.Equals(TabQuery, "outputs", StringComparison.OrdinalIgnoreCase)) activeTab = "Outputs";
        // A missing or unrecognised tab value leaves activeTab unchanged.
        if (first && string.Equals(TabQuery, "arming", StringComparison.OrdinalIgnoreCase)) activeTab = "Arming";

        // All five loader tasks are created before anything is awaited, so they run side by side;
        // LogSummary runs only after every one has completed.
        await sections.WhenAll(LoadStats(), LoadHistory(), LoadRulesAndIncidents(), LoadZones(), LoadArming());
        sections.LogSummary("loaded", Id);
    }

    /// <summary>
    /// The load timestamp is recorded in the same callback that stores the stats, so it marks
    /// successful data rather than merely an attempt.
    /// </summary>
    private Task LoadStats() =>
        sections.Section("stats", () => DataService.GetSiteEventStatsAsync(Id),
            s => { eventStats = s; _statsLoadedUtc = DateTime.UtcNow; });

    /// <summary>
    /// Before the arming panel reference is set, this returns a completed task and does nothing.
    /// </summary>
    private Task ShowArmingCreate() =>
        armingPanel?.ShowCreate() ?? Task.CompletedTask;

    /// <summary>
    /// ToList materialises this site's profiles from the tenant snapshot, so ArmedProfiles filters
    /// a fixed list rather than re-querying the snapshot.
    /// </summary>
    private Task LoadArming() => sections.Section("arming", async () =>
    {
        var snap = await ArmingCacheSvc.ForTenantAsync(tenantId);
        return snap.ForSite(Id).ToList();
    }, list => siteProfiles = list);

    /// <summary>
    /// The third callback sets zonesLoaded, which OutputGroups checks before it uses zones.
    /// </summary>
    private Task LoadZones() => sections.Section("zones", () => ZoneSvc.GetZonesAsync(Id, tenantId),
        list => zones = list,
        () => zonesLoaded = true);
    private Task LoadHistory() => sections.Section("history", async () =>
    {
        // The camera query is started before the bucket query is awaited, so the two run at the
        // same time.
        var cameraTask = DataService.GetSiteCameraHourlyCountsAsync(Id);
        var buckets = await DataService.GetSiteReadingBucketsLast24hAsync(Id);

        Dictionary<int, List<Models.HourCount>> cameras;
        // Only the listed exception types are downgraded to a warning with an empty camera map, so
        // reading history still shows. Other errors, and any bucket-query failure, propagate to
        // the history section.
        try { cameras = await cameraTask; }
        catch (System.Exception ex) when (ex is LiteDB.LiteException or System.IO.IOException or System.ObjectDisposedException or System.InvalidOperationException)
        {
            Log.LogWarning(ex, "Camera history of place {SiteId} unavailable", Id);
            cameras = new();
        }
        return (buckets, cameras);
    }, h => { sensorHistory = h.buckets; cameraHistory = h.cameras; _historyLoadedUtc = DateTime.UtcNow; },
       () => historyLoaded = true);
}
