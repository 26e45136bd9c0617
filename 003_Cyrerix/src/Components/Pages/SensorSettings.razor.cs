/*
 * Settings page for one sensor, open only under the "TenantEditor" policy. After the first render
 * it reads the tenant id from the user's "tenant_id" claim and loads the sensor through a
 * SectionLoader. It copies the sensor into edit fields, then loads devices and relays in parallel,
 * depending on the sensor type. Each save method first checks edit access, builds its part from
 * the edit fields, stores it through SensorDataService, updates the loaded sensor and sends a
 * notice. Camera changes are also pushed to a connected edge. Detection regions live either in
 * editRegions or in the ZoneMap component, and the map's regions are read back into the list
 * before the map is dropped or redrawn.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

[Authorize(Policy = "TenantEditor")]
public partial class SensorSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Sensor id from the route; every data call pairs it with tenantId.
    /// </summary>
    [Parameter] public int Id { get; set; }

    [Inject] ILogger<SensorSettings> Log { get; set; } = null!;
    [Inject] TenantClock Clock { get; set; } = null!;
    [Inject] IConfiguration Config { get; set; } = null!;
    [Inject] Microsoft.Extensions.Options.IOptions<Cyrerix.Services.Clips.ClipsOptions> ClipsOptions { get; set; } = null!;
    [Inject] Microsoft.Extensions.Options.IOptions<Services.Detection.DetectionOptions> DetectionOptions { get; set; } = null!;
    [Inject] Services.Detection.IDetectionStatus DetectionStatus { get; set; } = null!;
    [Inject] Services.Detection.IObjectDetector Detector { get; set; } = null!;
    [Inject] LatestSnapshotCache LatestSnapshots { get; set; } = null!;
    [Inject] SnapshotIngestService SnapshotIngest { get; set; } = null!;
    [Inject] Services.Devices.HttpRelayService RelayService { get; set; } = null!;
    [Inject] UiErrors UiErrors { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] BridgeConnectionManager BridgeManager { get; set; } = null!;
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] SensorDataService DataService { get; set; } = null!;
    [Inject] TenantAccess Access { get; set; } = null!;

    private const int MinEdgeProtocol = AppInfo.MinEdgeProtocol;
    private const int MaxRegions = DetectionSpec.MaxRegions;
    private const int MaxRegionPoints = DetectionSpec.MaxRegionPoints;

    /// <summary>
    /// Base lists for the select boxes; the matching Choices methods add the stored value, filter
    /// by the allowed range and sort.
    /// </summary>
    private static readonly int[] IntervalBase = [1, 2, 5, 10, 15, 30, 60, 120, 300];
    private static readonly int[] ScoreBase = [30, 40, 50, 60, 70, 80, 90];
    private static readonly int[] ClearBase = [10, 30, 60, 120, 300, 600, 1800, 3600];
    private static readonly int[] ClipPreBase = [0, 2, 5, 10, 15, 20, 30];
    private static readonly int[] ClipPostBase = [5, 10, 15, 20, 30, 45, 60, 90, 120];

    /// <summary>
    /// Null until loaded; still null after loading means the sensor was not found for this tenant.
    /// </summary>
    private Sensor? sensor;
    /// <summary>
    /// Zero means the claim has not been read yet; OnAfterRenderAsync loads only while it is zero.
    /// </summary>
    private int tenantId;
    private int editType;
    private bool editMonitorUptime;
    private int? editUptimeThreshold;
    private bool showValidation, generalSaved, uptimeSaved;
    private string? saveError, rtspError;
    /// <summary>
    /// regionPictureRequested is set before the fetch starts, so the fetch runs once;
    /// regionPictureLoaded is set when that section has finished.
    /// </summary>
    private bool sensorLoaded, devicesLoaded, regionPictureLoaded, regionPictureRequested;
    private bool detEnabled, detSaving;
    private DetectionRunOn detRunOn;
    private string? detError;
    private string? regionImageUrl;
    /// <summary>
    /// Set to null whenever the detection tab is left; MapActive is false until a map is present
    /// again.
    /// </summary>
    private ZoneMap? regionMap;
    private int regionMapVersion;
    /// <summary>
    /// Region waiting for delete confirmation; ConfirmDeleteRegionAsync uses it once and clears it.
    /// </summary>
    private int? deleteRegionIndex;
    private bool detClipEnabled;
    private double? editMin, editMax, editStep;
    private MqttPayloadFormat editMqttFormat;
    private bool editUseHttp;
    private string? outputError, deviceError;
    /// <summary>
    /// Zero or below means no device; -1 means SaveDevice must first create a device named
    /// newDeviceName.
    /// </summary>
    private int editDeviceId;
    /// <summary>
    /// Holds the plain secret only after GenerateEdgeSecret, for showing once.
    /// </summary>
    private string? edgeSecret, edgeSecretError;
    private bool hasEdgeSecret;
    private bool showRotateToken, rotatingToken;

    private string editName = "", editDescription = "", editRtspUrl = "", editSnapshotInterval = "", editArchiveInterval = "";
    private int detInterval = 5;
    private int detMinScorePct = 50;
    private int detClearAfter = 60;
    private HashSet<DetectionGroup> detGroups = new();
    private List<ZoneMap.NamedPolygon> editRegions = new();
    /// <summary>
    /// Empty map state; SelectTabAsync resets to this same value when the detection tab is left.
    /// </summary>
    private ZoneMap.MapState regionState = new(0, false, false, 0, false, -1);
    private int detClipPre = 5;
    private int detClipPost = 15;
    private string editSensitive = "", editOptions = "", editCommandTopic = "", editStateTopic = "";
    private HttpOutputProfile editHttp = new();
    /// <summary>
    /// Relay id with its display label; disabled relays carry a " (disabled)" suffix.
    /// </summary>
    private IReadOnlyList<(int Id, string Label)> relays = Array.Empty<(int, string)>();
    private List<Device> devices = new();
    private string newDeviceName = "";

    // Tabs appear only for visual sensors, whose detection form is long enough
    // to want its own page.
    private enum SettingsTab { General, Uptime, Detection }
    private SettingsTab tab = SettingsTab.General;

    private static readonly (SettingsTab Tab, string Label, string Icon)[] Tabs =
    [
        (SettingsTab.General, "General", "bi-info-circle"),
        (SettingsTab.Uptime, "Uptime monitoring", "bi-activity"),
        (SettingsTab.Detection, "Object detection", "bi-bounding-box")
    ];

    /// <summary>
    /// Only visual sensors get tabs; until the sensor is loaded this is false.
    /// </summary>
    private bool Tabbed => sensor != null && SensorMeta.IsVisual(sensor.Type);

    /// <summary>
    /// Without tabs every section is shown at once.
    /// </summary>
    private bool Shows(SettingsTab t) => !Tabbed || tab == t;

    /// <summary>
    /// Used as an element id, e.g. Detection gives "detection".
    /// </summary>
    private static string TabId(SettingsTab t) => t.ToString().ToLowerInvariant();

    /// <summary>
    /// The order matters: regions are read from the map while it still exists, then the map is
    /// dropped, then the tab changes, then the picture is loaded.
    /// </summary>
    private async Task SelectTabAsync(SettingsTab next)
    {
        // Reselecting the current tab must not tear down the map.
        if (next == tab)
        {
            return;
        }
        // Read back what was marked before the map is taken apart.
        if (tab == SettingsTab.Detection && MapActive)
        {
            // A null result leaves the stored regions unchanged.
            if (await regionMap!.GetRegionsAsync() is { } marked)
            {
                editRegions = marked;
            }
        }
        if (tab == SettingsTab.Detection)
        {
            // Clearing the reference makes MapActive false, so nothing calls a map that is no
            // longer shown.
            regionMap = null;
            regionState = new ZoneMap.MapState(0, false, false, 0, false, -1);
        }
        tab = next;
        // The picture is only loaded when somebody opens the tab that shows it.
        if (next == SettingsTab.Detection && detEnabled)
        {
            await EnsureRegionPictureAsync();
        }
    }

    /// <summary>
    /// Empty until the sensor is loaded; a sensor without a site shows "(no site)" but still links
    /// by SiteId.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => sensor == null
        ? new()
        : new()
        {
            new("Dashboard", "/"),
            new("Places", "/places"),
            new(sensor.Site?.Name ?? "(no site)", $"/places/{sensor.SiteId}"),
            new(sensor.Name, $"/sensors/{Id}"),
            new("Settings")
        };

    private SectionLoader sections = null!;

    protected override void OnInitialized()
    {
        // Each section result is applied on the renderer's context through InvokeAsync and
        // followed by a re-render; errors go to UiErrors.Report.
        sections = new SectionLoader("SensorSettings", Log,
            apply => InvokeAsync(() => { apply(); StateHasChanged(); }),
            UiErrors.Report);
    }

    /// <summary>
    /// Disposes the loader together with the page.
    /// </summary>
    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading runs once: only on the first render, and only while no tenant has been read.
        if (!firstRender || tenantId != 0)
        {
            return;
        }

        var state = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric claim leaves tenantId at 0.
        tenantId = int.TryParse(state.User.FindFirst("tenant_id")?.Value, out var t) ? t : 0;
        await Load();
    }

    async Task Load()
    {
        // Starts a load round before any section is registered.
        sections.Begin();

        // Mandatory: the sensor decides every other section; an error already
        // explained on screen, a missing one is the not-found state.
        int tenant = tenantId;
        // The apply step runs ApplySensor only for a sensor that was found; the last callback
        // marks the section finished in every case.
        await sections.Section("sensor",
            () => DataService.GetSensorWithSiteAsync(Id, tenant),
            s => { sensor = s; if (s != null) ApplySensor(s); },
            () => sensorLoaded = true);
        if (sensor == null)
        {
            return;
        }

        // Dependent of the sensor: which sections load depends on what the
        // sensor is. The sections run in parallel and each appears on its own.
        var work = new List<Task>();
        // Cameras get no device section.
        if (sensor.Type is not (SensorType.LiveCamera or SensorType.Camera))
        {
            work.Add(LoadDevicesAsync());
        }
        // Relays matter only for an output that belongs to no device.
        if (OutputCatalog.IsOutput(sensor.Type) && sensor.DeviceId == null)
        {
            work.Add(LoadRelaysAsync());
        }
        // Waits for all dependent sections; an empty list just completes.
        await sections.WhenAll(work.ToArray());
        sections.LogSummary("loaded", Id);
    }

    Task LoadRelaysAsync()
    {
        int tenant = tenantId;
        // A relay named Gate that is disabled gets the label "Gate (disabled)".
        return sections.Section("relays", async () => await RelayService.ListAsync(tenant), list => relays = list
            .Select(r => (r.Id, r.Enabled ? r.Name : r.Name + " (disabled)"))
            .ToList(), null);
    }

    Task LoadDevicesAsync()
    {
        int tenant = tenantId;
        return sections.Section("devices",
            () => DataService.GetDevicesAsync(tenant),
            d => devices = d,
            () => devicesLoaded = true);
    }

    /// <summary>
    /// Copies the stored sensor into the edit fields, so the form can be edited without touching
    /// the sensor until a save.
    /// </summary>
    void ApplySensor(Sensor sensor)
    {
        editName = sensor.Name;
        editDescription = sensor.Description ?? "";
        editType = (int)sensor.Type;
        editMonitorUptime = sensor.MonitorUptime;
        editUptimeThreshold = sensor.UptimeThresholdMinutes;
        editRtspUrl = sensor.RtspUrl ?? "";
        editSnapshotInterval = sensor.SnapshotIntervalSeconds?.ToString() ?? "";
        editArchiveInterval = sensor.SnapshotArchiveIntervalSeconds?.ToString() ?? "";
        // Whether a secret exists is all the page needs from the hash itself;
        // the hash is never sent out.
        hasEdgeSecret = sensor.EdgeSecretHash != null;

        // Parse may give null; every field below then falls back to an empty or default value.
        var spec = OutputSpec.Parse(sensor.OutputJson);
        // True becomes "true", false becomes "false" and a missing value becomes ""; SaveOutput
        // parses it back, and "" gives null.
        editSensitive = spec?.Sensitive?.ToString().ToLowerInvariant() ?? "";
        editMin = spec?.Min;
        editMax = spec?.Max;
        editStep = spec?.Step;
        // Options ["On","Off"] become "On, Off"; SaveOutput splits on commas again.
        editOptions = spec?.Options is { Count: > 0 } ? string.Join(", ", spec.Options) : "";
        editMqttFormat = spec?.Mqtt?.Format ?? MqttPayloadFormat.Cyrerix;
        editCommandTopic = spec?.Mqtt?.CommandTopic ?? "";
        editStateTopic = spec?.Mqtt?.StateTopic ?? "";
        editUseHttp = spec?.Http != null;
        // A JSON round trip gives editHttp its own object, so form edits do not change h.
        editHttp = spec?.Http is { } h
            ? System.Text.Json.JsonSerializer.Deserialize<HttpOutputProfile>(
                System.Text.Json.JsonSerializer.Serialize(h, RuleJson.Options), RuleJson.Options) ?? new HttpOutputProfile()
            : new HttpOutputProfile();
        editDeviceId = sensor.DeviceId ?? 0;
        ApplyDetection(sensor);
    }

    /// <summary>
    /// The map is in use only with detection on, a picture to draw on and a map component present.
    /// </summary>
    private bool MapActive => detEnabled && regionImageUrl != null && regionMap != null;
    private int ClipMaxSeconds => (int)ClipsOptions.Value.MaxClip.TotalSeconds;
    /// <summary>
    /// Falls back to 30 days when Retention:ClipDays is not configured.
    /// </summary>
    private int ClipRetentionDays => Config.GetValue("Retention:ClipDays", 30);

    void ApplyDetection(Sensor sensor)
    {
        // Non-visual sensors keep the detection field defaults.
        if (!SensorMeta.IsVisual(sensor.Type))
        {
            return;
        }
        var spec = DetectionSpec.Parse(sensor.DetectionJson);
        detEnabled = spec?.Enabled ?? false;
        detRunOn = spec?.RunOn ?? DetectionRunOn.Auto;
        // With no stored interval the default is at least 5 and at least the floor: a live camera
        // taking snapshots every 10 seconds gets 10.
        detInterval = spec?.IntervalSeconds
            ?? Math.Max(5, IntervalFloor(sensor.Type == SensorType.LiveCamera));
        // A stored 0.456 becomes 46, and no stored value gives 50.
        detMinScorePct = (int)Math.Round((spec?.MinScore ?? 0.5) * 100);
        detClearAfter = spec?.ClearAfterSeconds ?? 60;
        // Copies the groups, so toggling checkboxes does not change the parsed spec.
        detGroups = new HashSet<DetectionGroup>(spec?.Groups ?? DetectionSpec.DefaultGroups);
        // Each region's points are copied into a new list for editing.
        editRegions = (spec?.Regions ?? new()).Select(r => new ZoneMap.NamedPolygon(r.Name, r.Points.ToList())).ToList();
        var clip = spec?.Clip ?? new ClipSpec();
        detClipEnabled = clip.Enabled;
        detClipPre = clip.PreRollSeconds;
        detClipPost = clip.PostRollSeconds;
        // Moves stored pre and post roll onto values the select boxes can still offer.
        ClampClip();
    }

    // The picture is fetched the first time it is needed and then kept, so the
    // tab can be switched without a new fetch.
    async Task EnsureRegionPictureAsync()
    {
        if (sensor == null || regionPictureRequested)
        {
            return;
        }
        // The flag is set before the await, so a second call during the fetch returns early.
        regionPictureRequested = true;
        await LoadRegionPictureAsync();
    }

    async Task LoadRegionPictureAsync()
    {
        if (sensor == null)
        {
            return;
        }
        int sensorId = sensor.Id;
        // A live frame is reachable although no still was archived, and a
        // camera without any picture says so instead of offering an empty
        // drawing surface.
        bool isLive = sensor.Type == SensorType.LiveCamera;
        bool hasLiveFrame = isLive && LatestSnapshots.Get(sensorId) != null;
        // A live camera with a cached frame or an archived still gets the latest.jpg URL, with the
        // current ticks making each fetch a different URL. Other cameras get the archived image by
        // its id. Without any picture the URL is null.
        await sections.Section("region-picture",
            async () => isLive
                ? hasLiveFrame || await DataService.GetLatestCameraImageMetaAsync(sensorId) != null
                    ? $"/camera/{sensorId}/latest.jpg?v={DateTime.UtcNow.Ticks}"
                    : null
                : await DataService.GetLatestCameraImageMetaAsync(sensorId) is { } m
                    ? $"/camera/image/{m.Id}"
                    : null,
            url => { regionImageUrl = url; regionMapVersion++; },
            () => regionPictureLoaded = true);
    }

    // Before a picture change, read the map's marked regions back to the page
    // before the map is redrawn.
    async Task RefreshRegionPictureAsync()
    {
        // Reads the regions back before the new URL redraws the map.
        if (MapActive && await regionMap!.GetRegionsAsync() is { } marked)
        {
            editRegions = marked;
        }
        await LoadRegionPictureAsync();
    }

    // Turning detection off hides the map; its marked regions must be read
    // back first, and the picture fetched once, when first turned on.
    async Task OnDetEnabledChanged()
    {
        // detEnabled already holds the new value here, so MapActive would be false; the map and
        // picture are checked directly to read the regions back before the map is hidden.
        if (!detEnabled && regionImageUrl != null && regionMap != null
            && await regionMap.GetRegionsAsync() is { } marked)
        {
            editRegions = marked;
        }
        if (detEnabled)
        {
            await EnsureRegionPictureAsync();
        }
    }

    /// <summary>
    /// Keeps the map's latest reported names and corner counts.
    /// </summary>
    private void OnRegionMapState(ZoneMap.MapState state) => regionState = state;

    /// <summary>
    /// A picture that fails to display is dropped, so the map is no longer active.
    /// </summary>
    private void OnRegionPictureUnavailable() => regionImageUrl = null;

    /// <summary>
    /// Names come from the live map while it is active, otherwise from the stored list.
    /// </summary>
    private IReadOnlyList<string> RegionNames()
        => MapActive && regionState.Names is { } names ? names : editRegions.Select(r => r.Name).ToList();

    private string RegionPointText(int index)
    {
        // Uses the map's count when it has this index, else the stored region's, else 0.
        var points = MapActive && regionState.Points != null && index < regionState.Points.Length
            ? regionState.Points[index]
            : index < editRegions.Count ? editRegions[index].Points.Count : 0;
        // 1 gives "1 corner" and 3 gives "3 corners".
        return points == 1 ? "1 corner" : $"{points} corners";
    }

    private async Task RenameRegionAsync(int index, string? value)
    {
        // A null value is treated as an empty name.
        var name = (value ?? "").Trim();
        if (MapActive)
        {
            await regionMap!.RenameAsync(index, name);
        }
        else if (index >= 0 && index < editRegions.Count)
        {
            // The record is replaced with a copy that carries the new name.
            editRegions[index] = editRegions[index] with { Name = name };
        }
    }

    private async Task ConfirmDeleteRegionAsync()
    {
        if (deleteRegionIndex is not { } index)
        {
            return;
        }
        // Cleared before the delete, so the confirmation is used once.
        deleteRegionIndex = null;
        if (MapActive)
        {
            await regionMap!.DeletePolygonAsync(index);
        }
        else if (index >= 0 && index < editRegions.Count)
        {
            editRegions.RemoveAt(index);
        }
    }

    private void ToggleGroup(DetectionGroup group, ChangeEventArgs e)
    {
        // Only a checked box adds the group; any other value removes it.
        if (e.Value is true)
        {
            detGroups.Add(group);
        }
        else
        {
            detGroups.Remove(group);
        }
    }

    // A live camera cannot be analysed more often than it captures snapshots.
    private int IntervalFloor(bool isLive)
        => Math.Max(Math.Max(1, DetectionOptions.Value.MinIntervalSeconds),
            isLive ? sensor?.SnapshotIntervalSeconds ?? 1 : 1);

    // Nothing below the floor is offered, except the value already stored, so
    // the page always shows what is saved.
    private IEnumerable<int> IntervalChoices(bool isLive)
    {
        int floor = IntervalFloor(isLive);
        // With floor 15 and stored 5: base values from 15 up, plus 15 and 5, kept within the
        // spec's range, de-duplicated and sorted give 5, 15, 30, 60, 120, 300.
        return IntervalBase.Where(s => s >= floor).Append(floor).Append(detInterval).Where(s => s >= DetectionSpec.MinIntervalSeconds && s <= DetectionSpec.MaxIntervalSeconds).Distinct().Order();
    }

    // The stored value always survives, on the same grounds as above.
    private IEnumerable<int> ScoreChoices()
        => ScoreBase.Append(Math.Clamp(detMinScorePct, 5, 99)).Distinct().Order();

    private IEnumerable<int> ClearChoices()
        => ClearBase.Append(detClearAfter).Where(s => s >= DetectionSpec.MinClearAfterSeconds && s <= DetectionSpec.MaxClearAfterSeconds).Distinct().Order();

    private IEnumerable<int> ClipPreChoices()
        => ClipPreBase.Append(detClipPre).Where(s => s is >= 0 and <= ClipSpec.MaxPreRollSeconds && s + ClipSpec.MinPostRollSeconds <= ClipMaxSeconds).Distinct().Order();

    private IEnumerable<int> ClipPostChoices()
        => ClipPostBase.Append(detClipPost).Where(s => s is >= ClipSpec.MinPostRollSeconds and <= ClipSpec.MaxPostRollSeconds && detClipPre + s <= ClipMaxSeconds).Distinct().Order();

    // Keeps the two clip fields on values that can still be chosen once the
    // other has changed: their sum never exceeds the longest clip.
    private void ClampClip()
    {
        // Pre roll is clamped first because post roll choices depend on it. A value no longer
        // offered drops to the largest choice below it, or to the first choice if none is below.
        // With a 30-second limit and a 5-second shortest post roll, a pre roll of 30 becomes 20.
        var pre = ClipPreChoices().ToList();
        if (!pre.Contains(detClipPre))
        {
            detClipPre = pre.Where(s => s <= detClipPre).DefaultIfEmpty(pre.FirstOrDefault()).Max();
        }
        var post = ClipPostChoices().ToList();
        if (!post.Contains(detClipPost))
        {
            // An empty post list falls back to 5, while an empty pre list falls back to 0.
            detClipPost = post.Where(s => s <= detClipPost).DefaultIfEmpty(post.FirstOrDefault(5)).Max();
        }
    }

    /// <summary>
    /// Null when no edge is connected or the connected edge supports clips.
    /// </summary>
    private string? ClipEdgeNote()
    {
        var session = BridgeManager.TryGetSession(sensor!.Token);
        var edge = session?.Edge;
        if (edge == null || session!.EdgeHas("clips"))
        {
            return null;
        }
        return "This camera's edge (version " + edge.Version + ") cannot record clips yet; update it.";
    }

    /// <summary>
    /// The arms are checked in order: 1 gives "Every second", 30 gives "Every 30 seconds", 60 gives
    /// "Every minute", 120 gives "Every 2 minutes" and 90 gives "Every 90 seconds".
    /// </summary>
    private static string IntervalLabel(int seconds) => seconds switch
    {
        1 => "Every second",
        < 60 => $"Every {seconds} seconds",
        60 => "Every minute",
        _ when seconds % 60 == 0 => $"Every {seconds / 60} minutes",
        _ => $"Every {seconds} seconds"
    };

    /// <summary>
    /// 45 gives "45 seconds", 3600 gives "1 hour", 7200 gives "2 hours", 1800 gives "30 minutes"
    /// and 90 gives "90 seconds".
    /// </summary>
    private static string DurationLabel(int seconds) => seconds switch
    {
        < 60 => $"{seconds} seconds",
        60 => "1 minute",
        3600 => "1 hour",
        _ when seconds % 3600 == 0 => $"{seconds / 3600} hours",
        _ when seconds % 60 == 0 => $"{seconds / 60} minutes",
        _ => $"{seconds} seconds"
    };

    // The edge block on the detection tab: what the connected edge can do, or
    // what happens without one.
    private string EdgeCapabilityText()
    {
        // The session is looked up by the sensor's token.
        var session = BridgeManager.TryGetSession(sensor!.Token);
        var edge = session?.Edge;
        // With no edge the text depends on the run-on choice: Edge means nothing is analysed.
        if (edge == null)
        {
            return detRunOn == DetectionRunOn.Edge
                ? "No remote edge is connected, so nothing is analysed until an edge that can detect objects connects."
                : "No remote edge is connected: this server analyses the snapshots.";
        }
        // A live session's capability table is what is announced now; the
        // detection status is the fallback.
        bool capable = session!.EdgeHas("detection")
            || (DetectionStatus.ForSensor(sensor.Id)?.EdgeCapable ?? false);
        return capable
            ? $"The connected edge ({edge.Version}) can analyse snapshots itself, which spares this server's processor."
            : detRunOn == DetectionRunOn.Edge
                ? $"The connected edge ({edge.Version}) cannot detect objects (it is older, or its model did not load), so nothing is analysed. Choose Automatic to let this server do it."
                : $"The connected edge ({edge.Version}) cannot detect objects (it is older, or its model did not load), so this server analyses the snapshots.";
    }

    private string DetectorText()
    {
        if (!DetectionOptions.Value.Enabled)
        {
            return "Object detection is switched off on this server (setting Detection:Enabled).";
        }
        var status = DetectionStatus.Detector;
        if (!status.Loaded)
        {
            return string.IsNullOrEmpty(status.Error)
                ? "No detection model is loaded on this server, so it analyses nothing."
                : $"The detection model could not be loaded, so this server analyses nothing: {status.Error}";
        }
        // Loaded model shown as its id and provider, plus the average time when one has been
        // measured.
        var text = $"{status.ModelId} on {ProviderText(status.Provider)}";
        return status.AverageMs > 0 ? $"{text}, about {status.AverageMs:0} ms per picture" : text;
    }

    /// <summary>
    /// Null, empty or "cpu" mean the processor; unknown providers are shown as given, in their own
    /// case.
    /// </summary>
    private static string ProviderText(string? provider) => provider?.ToLowerInvariant() switch
    {
        null or "" or "cpu" => "the processor (CPU)",
        "cuda" => "an NVIDIA graphics card (CUDA)",
        "directml" or "dml" => "the graphics card (DirectML)",
        _ => provider ?? ""
    };

    /// <summary>
    /// Unknown values are shown as they are.
    /// </summary>
    private static string RunsOnText(string runsOn) => runsOn switch
    {
        "server" => "This server",
        "edge" => "The camera's edge",
        "off" => "Not running",
        _ => runsOn
    };

    // What actually happens, against what was asked.
    private string EffectiveIntervalText(Services.Detection.CameraDetectionStatus cam)
    {
        // The requested interval comes from the saved spec, not from the unsaved form.
        var requested = DetectionSpec.Parse(sensor?.DetectionJson)?.IntervalSeconds;
        double effective = cam.EffectiveIntervalSeconds;
        // Zero or less means nothing has been measured yet, so the saved interval is shown, or a
        // dash.
        if (effective <= 0)
        {
            return requested is { } r ? IntervalLabel(r) : "—";
        }
        // The stretch note appears only above 120% of the request: asked 5, measured 6.5 gives the
        // note, and measured 5.8 does not.
        return requested is { } asked && effective > asked * 1.2
            ? $"About every {effective:0.#} seconds (set to {asked}: stretched to keep detection within this server's processor limit)"
            : $"About every {effective:0.#} seconds";
    }

    private static string ObjectCountText(int n) => n switch
    {
        0 => "nothing found",
        1 => "1 object",
        _ => $"{n} objects"
    };

    private async Task SaveDetection()
    {
        // Without edit rights nothing is saved.
        if (!await Access.RequireEditAsync("SensorSettings.SaveDetection"))
            return;

        if (sensor == null)
        {
            return;
        }
        detError = null;
        detSaving = true;
        try
        {
            // The map keeps what was marked there between displaying and saving.
            var regions = MapActive && await regionMap!.GetRegionsAsync() is { } marked ? marked : editRegions;
            var spec = new DetectionSpec
            {
                Enabled = detEnabled,
                RunOn = detRunOn,
                IntervalSeconds = detInterval,
                Groups = DetectionGroups.Normalise(detGroups),
                MinScore = detMinScorePct / 100.0,
                ClearAfterSeconds = detClearAfter,
                Regions = regions.Select(r =>
                    new DetectionRegion { Name = r.Name.Trim(), Points = r.Points.ToList() }).ToList(),
                // Only a camera records clips.
                Clip = sensor.Type != SensorType.LiveCamera ? null : new ClipSpec
                {
                    Enabled = detClipEnabled,
                    PreRollSeconds = detClipPre,
                    PostRollSeconds = detClipPost
                }
            };
            // All validation messages are shown together and nothing is stored.
            var errors = spec.Validate();
            if (errors.Count > 0)
            {
                detError = string.Join(" ", errors);
                return;
            }

            await DataService.UpdateDetectionSpecAsync(sensor.Id, tenantId, spec);
            // The loaded sensor is updated after the store, so later reads of DetectionJson, such
            // as EffectiveIntervalText, see the saved spec.
            sensor.DetectionJson = spec.ToJson();
            // The stored list now matches what was saved, including regions taken from the map.
            editRegions = regions;
            // A connected edge gets the camera's configuration again at once.
            if (sensor.Type == SensorType.LiveCamera)
            {
                // A live camera's edge is sent its current RTSP URL and snapshot interval.
                await BridgeManager.PushCameraConfigAsync(sensor.Token, sensor.RtspUrl ?? "", sensor.SnapshotIntervalSeconds);
            }
            UiErrors.Notify("Detection settings saved");
        }
        catch (ArgumentException ex)
        {
            detError = ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            detError = ex.Message;
        }
        finally
        {
            // Runs on every path, including a validation failure, so the busy flag is cleared.
            detSaving = false;
        }
    }

    // The transport select binds one value; this maps editUseHttp to its two
    // choices.
    private string TransportChoice
    {
        // Maps the bool to the two select values; any value other than "http" means MQTT.
        get => editUseHttp ? "http" : "mqtt";
        set => editUseHttp = value == "http";
    }

    private async Task SaveOutput()
    {
        if (!await Access.RequireEditAsync("SensorSettings.SaveOutput"))
            return;

        outputError = null;
        // Checked only when both bounds are set: min 10 with max 10 is refused.
        if (editMin is { } min && editMax is { } max && min >= max)
        {
            outputError = "Min must be below max.";
            return;
        }

        // "On, off, ON" gives On and off: entries are trimmed, blanks removed and case-insensitive
        // duplicates keep the first.
        var options = editOptions
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (sensor!.Type == SensorType.SelectOutput && options.Count == 0)
        {
            outputError = "A select output needs at least one option.";
            return;
        }

        // The stored spec supplies the fields this form does not edit.
        var existing = OutputSpec.Parse(sensor.OutputJson);
        var spec = new OutputSpec
        {
            Sensitive = bool.TryParse(editSensitive, out var s) ? s : null,
            // Kept from the stored spec so saving here does not reset them.
            Commands = existing?.Commands,
            Min = editMin,
            Max = editMax,
            Step = editStep is > 0 ? editStep : null,
            Options = options.Count > 0 ? options : null,
            MinKelvin = existing?.MinKelvin,
            MaxKelvin = existing?.MaxKelvin,
            Mqtt = new MqttOutputProfile
            {
                Format = editMqttFormat,
                CommandTopic = string.IsNullOrWhiteSpace(editCommandTopic) ? null : editCommandTopic.Trim(),
                StateTopic = string.IsNullOrWhiteSpace(editStateTopic) ? null : editStateTopic.Trim()
            },
            // Only for a sensor that belongs to no device.
            Http = editUseHttp && sensor.DeviceId == null ? editHttp : null
        };
        try
        {
            await DataService.UpdateOutputSpecAsync(sensor.Id, tenantId, spec);
            sensor.OutputJson = spec.ToJson();
            UiErrors.Notify("Output settings saved");
        }
        catch (ArgumentException ex)
        {
            outputError = ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            outputError = ex.Message;
        }
    }

    private async Task SaveDevice()
    {
        if (!await Access.RequireEditAsync("SensorSettings.SaveDevice"))
            return;

        deviceError = null;
        try
        {
            // Zero and -1 both start as no device; -1 is replaced below by the id of the newly
            // created device.
            int? deviceId = editDeviceId <= 0 ? null : editDeviceId;
            if (editDeviceId == -1)
            {
                if (string.IsNullOrWhiteSpace(newDeviceName))
                {
                    deviceError = "Give the device a name.";
                    return;
                }
                var created = await DataService.CreateMqttDeviceAsync(tenantId, sensor!.SiteId, newDeviceName);
                // The device list is reloaded, so the new device appears and stays selected.
                devices = await DataService.GetDevicesAsync(tenantId);
                deviceId = created.Id;
                editDeviceId = created.Id;
                newDeviceName = "";
            }

            await DataService.AssignDeviceAsync(sensor!.Id, tenantId, deviceId);
            sensor.DeviceId = deviceId;
            // A null id detaches the sensor from its device.
            UiErrors.Notify(deviceId == null ? "Sensor detached from its device" : "Device saved");
        }
        catch (UnauthorizedAccessException ex)
        {
            deviceError = ex.Message;
        }
    }

    private async Task SaveGeneral()
    {
        if (!await Access.RequireEditAsync("SensorSettings.SaveGeneral"))
            return;

        // Turns on field validation display and clears earlier results before checking.
        showValidation = true;
        saveError = null;
        rtspError = null;
        generalSaved = false;

        // A blank name stops the save; the validation display flags it.
        if (string.IsNullOrWhiteSpace(editName))
        {
            return;
        }

        // The RTSP URL and snapshot intervals are only meaningful for a camera
        // sensor — ignore the fields for every other type.
        bool isCamera = sensor!.Type == SensorType.LiveCamera;
        string? rtspUrl = null;
        int? intervalSecs = null;
        int? archiveSecs = null;
        if (isCamera)
        {
            // An RTSP URL that fails normalisation stops the save and shows its message next to
            // the field.
            try { rtspUrl = SensorDataService.NormalizeRtspUrl(editRtspUrl); }
            catch (ArgumentException ex) { rtspError = ex.Message; return; }
            // "0", an empty field or text that is not a number all give null.
            intervalSecs = int.TryParse(editSnapshotInterval, out var iv) && iv >= 1 ? iv : null;
            // 0 archives every captured frame; an empty field falls back to the default.
            archiveSecs = int.TryParse(editArchiveInterval, out var ai) && ai >= 0 ? ai : null;
        }

        try
        {
            sensor.Name = editName.Trim();
            sensor.Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
            // The type chosen in the form is written together with the other fields.
            sensor.Type = (SensorType)editType;
            if (isCamera)
            {
                sensor.RtspUrl = rtspUrl;
                sensor.SnapshotIntervalSeconds = intervalSecs;
                sensor.SnapshotArchiveIntervalSeconds = archiveSecs;
            }

            await DataService.UpdateSensorAsync(sensor);
            if (isCamera)
            {
                // The snapshot ingest service gets the new archive interval.
                SnapshotIngest.SetArchiveInterval(sensor.Id, archiveSecs);
                // Push the new config to a connected edge immediately.
                await BridgeManager.PushCameraConfigAsync(sensor.Token, rtspUrl ?? "", intervalSecs);
            }
            generalSaved = true;
            UiErrors.Notify("Sensor " + sensor.Name + " saved");
        }
        catch (Exception ex)
        {
            saveError = "Save failed: " + ex.Message;
        }
    }

    private async Task SaveUptime()
    {
        if (!await Access.RequireEditAsync("SensorSettings.SaveUptime"))
            return;

        // Cleared first, so a failed save does not still show as saved.
        uptimeSaved = false;
        try
        {
            sensor!.MonitorUptime = editMonitorUptime;
            // Turning monitoring off also clears the threshold.
            sensor.UptimeThresholdMinutes = !editMonitorUptime ? null : editUptimeThreshold;
            await DataService.UpdateSensorAsync(sensor);
            uptimeSaved = true;
            UiErrors.Notify("Uptime monitoring saved");
        }
        catch (Exception ex)
        {
            // Reported rather than shown in the form's error line, which only the General tab has.
            UiErrors.Report(ex, "Save uptime monitoring");
        }
    }

    // The new secret is shown once; only its hash is stored.
    async Task GenerateEdgeSecret()
    {
        if (!await Access.RequireEditAsync("SensorSettings.GenerateEdgeSecret"))
            return;

        edgeSecretError = null;
        try
        {
            // The returned plain secret is kept only in edgeSecret for display.
            edgeSecret = await DataService.RotateEdgeSecretAsync(Id, tenantId);
            hasEdgeSecret = true;
            // A connected edge gets the new configuration at once.
            if (sensor != null)
            {
                // The edge is sent the current RTSP URL and snapshot interval again.
                await BridgeManager.PushCameraConfigAsync(sensor.Token, sensor.RtspUrl ?? "", sensor.SnapshotIntervalSeconds);
            }
            UiErrors.Notify("New edge secret generated");
        }
        catch (UnauthorizedAccessException ex)
        {
            edgeSecretError = ex.Message;
        }
    }

    private async Task RotateTokenAsync()
    {
        // A refused check also closes the confirmation.
        if (!await Access.RequireEditAsync("SensorSettings.RotateToken"))
        {
            showRotateToken = false;
            return;
        }

        if (sensor == null)
        {
            return;
        }
        rotatingToken = true;
        try
        {
            var target = sensor;
            // The new token replaces the old one on the loaded sensor, so the page shows it.
            target.Token = await DataService.RotateSensorTokenAsync(Id, tenantId);
            UiErrors.Notify("New token generated: set the device up with it");
        }
        catch (UnauthorizedAccessException ex)
        {
            UiErrors.Error(ex.Message);
        }
        finally
        {
            rotatingToken = false;
            // Closes the confirmation whatever the outcome.
            showRotateToken = false;
        }
    }

    private async Task CopyToken(string text)
    {
        // Writes the text through the browser's clipboard API by JS interop.
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }
}
