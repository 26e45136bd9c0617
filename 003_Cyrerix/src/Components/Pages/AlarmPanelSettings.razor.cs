/*
 * Settings page for one alarm panel, restricted to tenant editors. After the first render it reads
 * the tenant claim and loads the panel. Only if the panel exists does it load zones, sites and
 * sensors together, through a SectionLoader that applies each result on the renderer. Edits are
 * kept in separate form fields and a working zone list, and are copied onto the panel or sent as
 * zone upserts only on save. Each write action first checks edit access.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

[Authorize(Policy = "TenantEditor")]

public partial class AlarmPanelSettings : IDisposable
{
    [Parameter]
    public int Id { get; set; }

    [Inject]
    private ILogger<AlarmPanelSettings> Log { get; set; } = null!;

    [Inject]
    private UiErrors UiErrors { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Inject]
    private SensorDataService DataService { get; set; } = null!;

    [Inject]
    private TenantAccess Access { get; set; } = null!;

    // --- Data ---

    private AlarmPanel? panel;

    private List<NamedId> sites = [];
    private IReadOnlyList<NamedId> allSensors = [];

    // --- Load state (per section) ---

    private int tenantId;
    /// <summary>
    /// Per-section flags that are set once each section finishes, so the markup can show each part
    /// as it becomes ready.
    /// </summary>
    private bool panelLoaded;
    private bool zonesLoaded;
    private bool sitesLoaded;
    private bool sensorsLoaded;

    // --- Load cancellation + logging ---

    private SectionLoader sections = null!;

    // --- Form fields (General) ---

    private string editName = "";
    private string editAccountCode = "";
    private string editDescription = "";
    private string editSiteId = "";
    private string editEncryptionKey = "";

    // --- Zones editing ---

    private List<AlarmPanelZone> editZones = [];
    /// <summary>
    /// Ids of stored zones the user confirmed for removal; they are sent with the next zone save.
    /// </summary>
    private readonly List<int> removedZoneIds = [];
    private AlarmPanelZone? zoneToRemove;

    // --- Ingest token rotation ---

    private bool showRotateToken;
    private bool rotatingToken;

    /// <summary>Whether the zone rows and the sensor list have finished loading.</summary>
    private bool ZonesReady => zonesLoaded && sensorsLoaded;

    // --- Action states ---

    private bool showValidation;
    private bool generalSaved;
    private bool zonesSaved;
    private string? saveError;
    private string? zonesError;

    private async Task RotateTokenAsync()
    {
        // If edit access is refused, the rotate dialog is closed rather than left open.
        if (!await Access.RequireEditAsync("AlarmPanelSettings.RotateToken"))
        {
            showRotateToken = false;
            return;
        }

        if (panel == null) return;

        rotatingToken = true;
        try
        {
            // Only the token on the loaded panel object is replaced. The finally block resets the
            // busy flag and closes the dialog whatever the outcome, including exceptions other
            // than the one caught here.
            panel.Token = await DataService.RotateAlarmPanelTokenAsync(Id, tenantId);
            UiErrors.Notify("New token generated: set the sender up with it");
        }
        catch (UnauthorizedAccessException ex)
        {
            UiErrors.Error(ex.Message);
        }
        finally
        {
            rotatingToken = false;
            showRotateToken = false;
        }
    }

    // --- Breadcrumb ---

    private List<BreadcrumbItem> Crumbs => panel == null ? [] :
    [
        new("Dashboard", "/"),
        new("Alarm Panels", "/alarm-panels"),
        new(panel.Name, $"/alarm-panels/{Id}"),
        new("Settings", null)
    ];

    // --- Lifecycle ---

    protected override void OnInitialized()
    {
        // Each section result handler runs through InvokeAsync and is followed by StateHasChanged,
        // so results that finish off the render context still update the page. Errors go to
        // UiErrors.Report.
        sections = new SectionLoader("AlarmPanelSettings", Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);
    }

    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading happens once: only on the first render, and only while no tenant has been
        // resolved.
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant_id claim leaves tenantId at 0. For example, "abc" gives
        // 0.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;
        await Load();
    }

    // --- Loading ---

    private async Task Load()
    {
        sections.Begin();
        // The tenant is copied to a local so every section lambda uses the value from the start of
        // this load.
        var tenant = tenantId;

        // The panel itself must land first: the form values come from it and the other sections only load when it exists.
        await sections.Section("panel", () => DataService.GetTenantAlarmPanelAsync(Id, tenant), p =>
        {
            panel = p;
            if (p == null) return;
            editName = p.Name;
            editAccountCode = p.AccountCode;
            editEncryptionKey = p.EncryptionKey ?? "";
            editDescription = p.Description ?? "";
            editSiteId = p.SiteId?.ToString() ?? "";
        }, () => panelLoaded = true);

        // When no panel is found, the zones, sites and sensors sections never run, so their flags
        // stay false and ZonesReady stays false.
        if (panel == null) return;

        // The three sections start together, and the summary is logged only after all of them
        // finish.
        await sections.WhenAll(
            sections.Section("zones", () => DataService.GetPanelZoneRowsAsync(Id, tenant),
                z => editZones = z, () => zonesLoaded = true),
            sections.Section("sites", () => DataService.GetSiteNamesAsync(tenant),
                s => sites = s, () => sitesLoaded = true),
            sections.Section("sensors", () => DataService.GetSensorNamesAsync(tenant),
                s => allSensors = s, () => sensorsLoaded = true));
        sections.LogSummary("loaded", Id);
    }

    // --- General ---

    private async Task SaveGeneral()
    {
        if (!await Access.RequireEditAsync("AlarmPanelSettings.SaveGeneral")) return;

        // Validation display is switched on before the required-field check, so blank fields show
        // their messages. A blank name or account code stops the save.
        showValidation = true;
        saveError = null;
        generalSaved = false;
        if (string.IsNullOrWhiteSpace(editName) || string.IsNullOrWhiteSpace(editAccountCode)) return;

        try
        {
            // The panel object is changed in place before the update call.
            panel!.Name = editName.Trim();
            // Account codes are trimmed and upper-cased, so " ab12 " becomes "AB12".
            panel.AccountCode = editAccountCode.Trim().ToUpperInvariant();
            panel.EncryptionKey = string.IsNullOrWhiteSpace(editEncryptionKey) ? null : editEncryptionKey.Trim();
            panel.Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
            // An empty or non-numeric site choice clears the site. "7" gives 7, and "" gives null.
            panel.SiteId = int.TryParse(editSiteId, out var sid) ? sid : null;
            await DataService.UpdateAlarmPanelAsync(panel);
            generalSaved = true;
            UiErrors.Notify("Panel saved");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation messages are shown as they are. Any other exception
            // gets a "Save failed" prefix.
            saveError = ex.Message;
        }
        catch (Exception ex)
        {
            saveError = "Save failed: " + ex.Message;
        }
    }

    // --- Zones ---

    private async Task SaveZones()
    {
        if (!await Access.RequireEditAsync("AlarmPanelSettings.SaveZones")) return;

        zonesSaved = false;
        zonesError = null;
        try
        {
            // Every row, including newly added ones, is stamped with this panel's id before the
            // upsert.
            foreach (var z in editZones) z.PanelId = Id;

            await DataService.UpsertPanelZonesAsync(Id, editZones, tenantId, removedZoneIds);
            // The removal list is cleared only after a successful save, so a failed save keeps the
            // pending deletions.
            removedZoneIds.Clear();
            zonesSaved = true;
            UiErrors.Notify("Zones saved");
        }
        catch (Exception ex)
        {
            zonesError = "Save failed: " + ex.Message;
        }
    }

    private void AddZoneRow()
    {
        // The next number is one above the current maximum, and gaps are not reused. Zones 1, 2
        // and 5 give 6, and an empty list gives 1.
        var nextNum = editZones.Any() ? editZones.Max(z => z.ZoneNumber) + 1 : 1;
        editZones.Add(new AlarmPanelZone { ZoneNumber = nextNum });
    }

    private void RemoveZoneRow(AlarmPanelZone z)
    {
        // Zones already stored are removed on save, after a confirmation.
        if (z.Id > 0) { zoneToRemove = z; return; }
        // Rows never stored (Id 0 or below) are dropped at once without confirmation.
        editZones.Remove(z);
    }

    private void DoRemoveZone()
    {
        if (zoneToRemove != null)
        {
            editZones.Remove(zoneToRemove);
            // Stored rows leave the visible list now, but are deleted only by the next SaveZones.
            if (zoneToRemove.Id > 0) removedZoneIds.Add(zoneToRemove.Id);
        }

        zoneToRemove = null;
    }

    /// <summary>
    /// Blank names show as "zone 3". A named zone shows as "Front door (zone 3)".
    /// </summary>
    private static string ZoneDisplayName(AlarmPanelZone z) =>
        string.IsNullOrWhiteSpace(z.ZoneName) ? $"zone {z.ZoneNumber}" : $"{z.ZoneName} (zone {z.ZoneNumber})";

    /// <summary>
    /// Only the form field changes; the new code is persisted by SaveGeneral.
    /// </summary>
    private void RegenerateAccountCode() => editAccountCode = SensorDataService.GenerateAccountCode();

    private void GenerateEncryptionKey() => editEncryptionKey = SiaDc09.GenerateKey();

    // --- Clipboard ---

    private async Task CopyToClipboard(string text) =>
        await JS.InvokeVoidAsync("clipCopy", text);
}
