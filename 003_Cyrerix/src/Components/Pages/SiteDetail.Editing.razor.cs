/*
 * Handles the editing side of a site's detail page: saving new or edited sensors and outputs from
 * the modal, deleting sensors and rules, keyboard row navigation, status-aware value text and
 * refresh after a reconnect. Each mutating method first asks Access for edit rights, then calls
 * DataService and reloads the site or the rules so the page shows what the server now holds.
 * Sensor deletion takes two steps: ConfirmDeleteSensor records the target and DoDeleteSensor acts
 * on it. Dispose unhooks the sensor, arming and reconnect events and releases the timers and
 * sections.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;
using System.Net.Http.Json;
using System.Text.Json;

namespace Cyrerix.Components.Pages;

public partial class SiteDetail : IDisposable
{
    [Inject] private ILogger<SiteDetail> Log { get; set; } = default!;
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = default!;
    [Inject] private TenantAccess Access { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private ArmingUpdateService ArmingUpdates { get; set; } = default!;
    [Inject] private ArmingCache ArmingCacheSvc { get; set; } = default!;
    [Inject] private ZoneService ZoneSvc { get; set; } = default!;

    /// <summary>
    /// Every create, update, delete and reload call in this partial goes through this service.
    /// </summary>
    [Inject] private SensorDataService DataService { get; set; } = default!;

    /// <summary>
    /// Add/edit sensor modal fields; SaveSensor does nothing further unless sName has a non-blank
    /// value.
    /// </summary>
    private string sName = "", sDescription = "";
    private SensorType sType = SensorType.Light;
    private int sModalStep = 1;
    /// <summary>
    /// Written to the sensor only while uptime monitoring is on; otherwise the sensor stores null.
    /// </summary>
    private int sUptimeThresholdMinutes = 5;

    // Site details being edited.

    private string editSiteName = "", editSiteDescription = "";

    // Stats + playback history, fetched per sensor.
    private Dictionary<int, List<ReadingBucket>> sensorHistory = new();
    private Dictionary<int, List<HourCount>> cameraHistory = new();
    private static readonly TimeSpan StatsMaxAge = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HistoryMaxAge = TimeSpan.FromSeconds(50);
    private List<CameraImageMeta> _playbackImages = new();            // frames of the expanded camera
    private string activeTab = "Sensors";
    private List<AlarmPanel> sitePanels = new();
    // "Add panel" modal fields.
    private string pName = "", pAccountCode = "", pDescription = "";
    // Zones panel
    private List<Zone> zones = new();
    // The Rules panel — rule table and incident history.
    private List<Rule> rules = new();
    // "Add zone" modal fields.
    private string zName = "", zDescription = "";
    private List<Incident> incidents = new();
    private string eventSortColumn = "Timestamp";
    // One sort model per table.
    private readonly TableSort ruleSort = new("Rule");
    private readonly TableSort panelSort = new("Name");
    private readonly TableSort zoneSort = new("Zone");

    /// <summary>
    /// Each entry pairs a sort key with its display label, so a key like "AccountCode" can be shown
    /// as "Account Code".
    /// </summary>
    private static readonly (string Key, string Label)[] RuleColumns = { ("Rule", "Rule"), ("Status", "Status") };
    private static readonly (string Key, string Label)[] ZoneColumns = { ("Zone", "Zone"), ("Inside", "Inside"), ("Sensors", "Sensors"), ("Boundary", "Boundary") };
    private static readonly (string Key, string Label)[] PanelColumns = { ("Name", "Name"), ("AccountCode", "Account Code"), ("Status", "Status"), ("LastSeen", "Last Seen"), ("Zones", "Zones") };

    private List<CachedProfile> siteProfiles = new();          // arming profiles
    private bool _playbackShowBoxes = true; // show detection boxes on the expanded image

    /// <summary>
    /// Copied, trimmed, into sHttpProfile.Url when an HTTP output is saved.
    /// </summary>
    private string sHttpUrl = "";
    private string sHttpPreset = "";
    // The HTTP profile Save validates and writes.
    private HttpOutputProfile sHttpProfile = new();

    /// <summary>
    /// Chooses edit or create by whether editSensor already has a database id, then reloads the
    /// site. HTTP outputs instead go on to their settings page.
    /// </summary>
    private async Task SaveSensor()
    {
        if (!await Access.RequireEditAsync($"{nameof(SiteDetail)}.{nameof(SaveSensor)}")) return;
        // Set before the name check so a blank name still turns validation messages on.
        showValidation = true;
        sensorError = null;

        if (string.IsNullOrWhiteSpace(sName)) return;

        try
        {
            // A null editSensor makes the comparison false, as does an Id of 0, so both take the
            // create path.
            var isEdit = editSensor?.Id > 0;
            if (isEdit)
            {
                // Edit path: update while preserving any hardware config object.
                editSensor!.Name = sName;
                // Whitespace-only descriptions become null; "  lobby " is stored as "lobby".
                editSensor.Description = sDescription.Trim() == "" ? null : sDescription.Trim();
                editSensor.Type = sType;
                editSensor.MonitorUptime = sMonitorUptime;
                editSensor.UptimeThresholdMinutes = sMonitorUptime ? sUptimeThresholdMinutes : null;
                // Zone id 0 stands for no zone and is stored as null.
                editSensor.ZoneId = sZoneId == 0 ? null : sZoneId;
                await DataService.UpdateSensorAsync(editSensor);
            }
            else
            {
                var defaultUnit = SensorMeta.GetDefaultUnit(sType);
                // HTTP outputs are validated before anything is created, so an invalid setup never
                // leaves a half-made sensor.
                if (sOutputMode && sHttp)
                {
                    sHttpProfile.Url = sHttpUrl.Trim();
                    // A State block whose URL is blank is dropped instead of being validated.
                    if (sHttpProfile.State is { } st && string.IsNullOrWhiteSpace(st.Url)) sHttpProfile.State = null;
                    var problems = Cyrerix.Services.Devices.OutputHttpTemplate.Validate(sHttpProfile, OutputCatalog.DefaultCommands(sType)).ToList();
                    if (problems.Count > 0)
                    {
                        // All problems are joined into one message, and the return keeps the modal
                        // open with its entered values.
                        sensorError = string.Join(" ", problems); // stay on the setup step
                        return;
                    }
                }
                var created = await DataService.CreateSensorAsync(new Sensor
                {
                    Name = sName,
                    Description = sDescription.Trim() == "" ? null : sDescription.Trim(),
                    Type = sType,
                    SiteId = Id,
                    Unit = defaultUnit,
                    MonitorUptime = sMonitorUptime,
                    UptimeThresholdMinutes = sMonitorUptime ? sUptimeThresholdMinutes : null,
                    ZoneId = sZoneId == 0 ? null : sZoneId
                }, tenantId);
                // The spec needs created.Id, so it can only be written after creation; navigating
                // away skips the site reload below.
                if (sOutputMode && sHttp)
                {
                    // HTTP outputs are finished on their settings page; the spec
                    // carries the chosen setup.
                    await DataService.UpdateOutputSpecAsync(created.Id, tenantId, new OutputSpec { Http = sHttpProfile });
                    CloseSensorModal();
                    UiErrors.Notify("Output created: check its settings");
                    Nav.NavigateTo($"/sensors/{created.Id}/settings");
                    return;
                }
            }

            var kind = sOutputMode ? "Output" : "Sensor";
            // Reloaded so the sensor list reflects the saved or created sensor.
            site = await DataService.GetSiteAsync(Id, tenantId);
            CloseSensorModal();
            UiErrors.Notify(isEdit ? $"{kind} saved" : $"{kind} created");
        }
        catch (Exception ex)
        {
            // Failures keep the modal open and show the exception message in the sensor error
            // area.
            sensorError = "Failed to save: " + ex.Message;
        }
    }

    private void ConfirmDeleteSensor(Sensor s) => deleteSensorTarget = s;

    private async Task DoDeleteSensor()
    {
        if (!await Access.RequireEditAsync($"{nameof(SiteDetail)}.{nameof(DoDeleteSensor)}")) return;
        // Without a recorded target there is nothing to delete.
        if (deleteSensorTarget == null) return;
        try
        {
            // Name and kind are captured first because the target is cleared before the
            // notification is built.
            var sensorName = deleteSensorTarget.Name;
            var kind = OutputCatalog.IsOutput(deleteSensorTarget.Type) ? "Output" : "Sensor";
            await DataService.DeleteSensorAsync(deleteSensorTarget.Id, tenantId);
            deleteSensorTarget = null;
            site = await DataService.GetSiteAsync(Id, tenantId);
            UiErrors.Notify($"{kind} {sensorName} deleted");
        }
        catch (Exception ex)
        {
            sensorError = "Delete failed: " + ex.Message;
            // The target is cleared on failure too, so a retry needs a fresh confirmation.
            deleteSensorTarget = null;
        }
    }

    private async Task DoDeleteRule()
    {
        if (!await Access.RequireEditAsync($"{nameof(SiteDetail)}.{nameof(DoDeleteRule)}")) return;
        if (deleteRuleTarget == null) return;
        var ruleName = deleteRuleTarget.Name;
        await DataService.DeleteRuleAsync(deleteRuleTarget.Id, tenantId);
        deleteRuleTarget = null;
        // Reloads both rules and incidents after the delete.
        await LoadRulesAndIncidents();
        UiErrors.Notify($"Rule {ruleName} deleted");
    }

    /// <summary>
    /// Lets keyboard users open a row's link with Enter or Space, matching a click.
    /// </summary>
    private void RowKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e, string href)
    {
        if (e.Key == "Enter" || e.Key == " ")
            Nav.NavigateTo(href);
    }
    private string FormatValue(Sensor s)
    {
        // Offline and Warning statuses replace the reading, since a stale value would mislead.
        if (s.Status == SensorStatus.Offline) return "Offline";
        if (s.Status == SensorStatus.Warning) return "Warning";
        return s.FormatValue();
    }

    // Reconnect recovery: re-pull the loaders against the fresh circuit so a
    // network blip or backgrounded tab resyncs without navigating.
    private async void HandleReconnect()
    {
        // The handler is async void, so this catch is what stops a failed reload from escaping;
        // errors are reported through UiErrors instead.
        try { await LoadSiteData(false); }
        catch (Exception ex) { UiErrors.Report(ex, "Refresh after reconnect"); }
    }

    /// <summary>
    /// Unsubscribing keeps the shared services from calling into this page after it is gone; the
    /// null checks cover timers that were never started.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        ArmingUpdates.ArmingChanged -= HandleArmingChanged;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _slideTimer?.Dispose();
        _live?.Dispose();
        sections.Dispose();
        _playTimer?.Dispose();
    }
}
