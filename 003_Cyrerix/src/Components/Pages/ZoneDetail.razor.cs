/*
 * Shows one zone of a site: it loads the site header, the site's zone list and the zone's sensors,
 * lets editors change the zone's name, description, parent and boundary or delete it, and keeps
 * sensor values current. Loading starts on the first render, once the tenant id and edit right are
 * read, and runs again when ZoneId changes after that. Every query goes through SectionLoader,
 * which applies each result on the render thread and reports each failure on its own. Rebuild
 * derives the form fields, polygons, children, parent choices, context zones and breadcrumbs from
 * zone and allZones. Sensor events trigger a LiveRefresh request, which reloads the sensors alone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

[Authorize]
[Route("/places/{SiteId:int}/zones/{ZoneId:int}")]
public partial class ZoneDetail : IDisposable
{
    [Parameter] public int SiteId { get; set; }
    [Parameter] public int ZoneId { get; set; }

    [Inject] private ILogger<ZoneDetail> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private ZoneService Zones { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    private Site? site;
    private Zone? zone;
    private List<Zone> allZones = [];
    private List<Zone> children = [];
    private List<Sensor> zoneSensors = [];
    private LiveRefresh? _live;
    private bool disposed;
    private string? parentName;
    /// <summary>
    /// Pairs come from ZoneService.Flatten, each zone with its depth in the tree.
    /// </summary>
    private List<(Zone Zone, int Depth)> parentChoices = [];
    private ZoneMap? map;
    private List<IReadOnlyList<ZoneService.GeoPoint>> polygons = [];
    private List<ZoneMap.ContextZone> context = [];
    private List<BreadcrumbItem> Crumbs = [];
    private int tenantId;
    private bool canEdit;
    private bool loaded;
    private bool sensorsLoaded;
    private SectionLoader sections = null!;

    /// <summary>Sensors of the zone, without outputs.</summary>
    private List<Sensor> PlainSensors => [.. zoneSensors.Where(s => !OutputCatalog.IsOutput(s.Type))];

    /// <summary>Outputs of the zone, for <see cref="OutputBulkControl"/>.</summary>
    private List<Sensor> ZoneOutputs => [.. zoneSensors.Where(s => OutputCatalog.IsOutput(s.Type))];

    // === Details form ===
    private string editName = "";
    private string editDescription = "";
    private int editParentId;
    private bool saving;
    private bool confirmDelete;
    private bool showValidation;
    private string? detailsError;
    private string? boundaryError;

    /// <summary>
    /// Reset to this value whenever a different zone is loaded. SaveDetails reads its Dirty flag to
    /// decide whether the map may be rebuilt.
    /// </summary>
    private ZoneMap.MapState state = new(0, false, false, 0, false);

    /// <summary>
    /// Id of the zone whose data is on the page. It stays 0 until the first load, so
    /// OnParametersSetAsync cannot load before the tenant id is known.
    /// </summary>
    private int loadedZoneId;

    /// <summary>Bumped when the geometry changes from outside the map, so it is rebuilt.</summary>
    private int mapVersion;

    protected override void OnInitialized()
    {
        // Each load step reports its own failure, so a single broken query cannot blank the whole page.
        // Section results are marshalled to the render thread.
        sections = new SectionLoader("ZoneDetail", Log, action => InvokeAsync(() =>
        {
            action();
            StateHasChanged();
        }), UiErrors.Report);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once. Later zone changes on the same page instance are handled by
        // OnParametersSetAsync.
        if (!firstRender)
        {
            return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant_id claim gives 0. For example, "12" gives 12.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;
        canEdit = await Access.CanEditAsync();
        await Load();
        // The page may be disposed during the awaits above. Subscribing after that would leave a
        // handler on UpdateService that Dispose has already tried to remove.
        if (disposed) return;

        // Sensor updates request a coalesced refresh, so live values keep updating without a reload.
        _live = new LiveRefresh(RefreshSensors, ex => UiErrors.Report(ex, "Live refresh"));

        UpdateService.SensorUpdated += HandleSensorUpdated;
        StateHasChanged();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Example: moving from zone 5 to zone 7 keeps the page instance. loadedZoneId is 5 and
        // ZoneId is 7, so the page loads again. Before the first load, loadedZoneId is 0 and
        // nothing happens.
        if (tenantId != 0 && loadedZoneId != 0 && loadedZoneId != ZoneId)
        {
            await Load();
        }
    }

    private async Task Load()
    {
        // Map state and loaded flags reset only when the zone changes. Reloading the same zone
        // keeps them.
        if (loadedZoneId != ZoneId)
        {
            state = new ZoneMap.MapState(0, false, false, 0, false);
            loaded = sensorsLoaded = false;
        }

        loadedZoneId = ZoneId;

        // Parameters are copied before any await, so every query in this load uses the same ids
        // even if the parameters change midway.
        var siteId = SiteId;
        var zoneId = ZoneId;
        var tid = tenantId;

        sections.Begin();

        // Sensors are loaded first and independently; the boundary editor does not need them.
        var sensors = sections.Section("sensors",
            () => DataService.GetZoneSensorsAsync(siteId, zoneId, tid),
            list => zoneSensors = list, () => sensorsLoaded = true);

        // Site and zones load in parallel while the sensors section, started above, is still
        // running. loaded is set before the sensors are awaited, so the page can render without
        // them.
        await sections.WhenAll(
            sections.Section("site", () => DataService.GetSiteHeaderAsync(siteId, tid), s => site = s),
            LoadZones());

        // If either query failed, or the zone id is not in the site's list, Rebuild is skipped and
        // the earlier derived fields stay.
        if (site is not null && zone is not null)
        {
            Rebuild();
        }

        loaded = true;
        await sensors;
        sections.LogSummary("loaded", zoneId);
    }

    private Task LoadZones()
    {
        var siteId = SiteId;
        var tid = tenantId;
        return sections.Section("zones", () => Zones.GetZonesAsync(siteId, tid),
            z =>
            {
                allZones = z;
                // zone is null when the id is not among the site's zones.
                zone = z.FirstOrDefault(x => x.Id == ZoneId);
            });
    }

    /// <summary>Reloads the zone list. Returns false when the zone no longer exists.</summary>
    private async Task<bool> ReloadZones()
    {
        // ok is set only inside the result handler. When that handler does not run, callers skip
        // their follow-up steps.
        var ok = false;
        var siteId = SiteId;
        var tid = tenantId;
        await sections.Section("zones", () => Zones.GetZonesAsync(siteId, tid), z =>
        {
            allZones = z;
            zone = z.FirstOrDefault(x => x.Id == ZoneId);
            if (site is not null && zone is not null)
            {
                Rebuild();
            }
            ok = true;
        });
        return ok;
    }

    private void Rebuild()
    {
        // Both callers check site and zone for null first.
        var z = zone!;
        var s = site!;
        editName = z.Name;
        editDescription = z.Description ?? "";
        // 0 means "no parent" in the form. SaveDetails turns it back into null.
        editParentId = z.ParentZoneId ?? 0;
        showValidation = false;
        detailsError = boundaryError = null;

        polygons = [.. ZoneService.ParseBoundary(z.BoundaryJson).Select(r => (IReadOnlyList<ZoneService.GeoPoint>)r)];

        children = [.. allZones.Where(c => c.ParentZoneId == z.Id).OrderBy(c => c.Name)];
        parentName = allZones.FirstOrDefault(p => p.Id == z.ParentZoneId)?.Name;

        // A zone cannot be put inside itself or one of its own sub-zones.
        var excluded = ZoneService.DescendantIds(allZones, z.Id);
        // Zones returned by DescendantIds are left out of the parent choices.
        parentChoices = ZoneService.Flatten(allZones.Where(a => !excluded.Contains(a.Id)).ToList(), false);

        // Other zones of the place, drawn as context so an overlap with a neighbour is visible before saving.
        context = [.. allZones.Where(o => o.Id != z.Id && !string.IsNullOrEmpty(o.BoundaryJson))
            .Select(o => new ZoneMap.ContextZone(o.Name,
                o.Id == z.ParentZoneId ? "parent" : o.ParentZoneId == z.Id ? "child" : "other",
                [.. ZoneService.ParseBoundary(o.BoundaryJson).Select(r => (IReadOnlyList<ZoneService.GeoPoint>)r)]))
            .Where(c => c.Polygons.Count > 0)];

        // Breadcrumb: place, then the ancestors down to this zone.
        var crumbs = new List<BreadcrumbItem>
        {
            new("Dashboard", "/"),
            new("Places", "/places"),
            new(s.Name, $"/places/{SiteId}?tab=zones"),
        };
        // The loop climbs ParentZoneId links and inserts each parent at the front, so the path
        // runs from the topmost ancestor down. Example: C under B under A gives A, B, then C. It
        // stops at a missing parent, after 50 steps, or when the chain leads back to this zone, so
        // a cyclic link cannot loop forever.
        var path = new List<Zone>();
        var cur = z;
        while (cur.ParentZoneId is int pid)
        {
            var parent = allZones.FirstOrDefault(a => a.Id == pid);
            if (parent is null || path.Count >= 50 || parent.Id == z.Id)
            {
                break;
            }
            path.Insert(0, parent);
            cur = parent;
        }
        crumbs.AddRange(path.Select(a => new BreadcrumbItem(a.Name, $"/places/{SiteId}/zones/{a.Id}")));
        // The current zone is the last crumb and has no link.
        crumbs.Add(new BreadcrumbItem(z.Name, null));
        Crumbs = crumbs;
    }

    // === Map events ===

    private async Task OnMapState(ZoneMap.MapState s)
    {
        state = s;
        // The re-render goes through InvokeAsync, as the section results do.
        await InvokeAsync(StateHasChanged);
    }

    // === Boundary ===

    private async Task SaveBoundary()
    {
        // map is null until the component reference is set.
        if (map is null || !await Access.RequireEditAsync("ZoneDetail.SaveBoundary"))
        {
            return;
        }

        saving = true;
        boundaryError = null;
        try
        {
            var polys = await map.GetPolygonsAsync();
            await Zones.SetBoundaryAsync(tenantId, ZoneId, [.. polys.Select(r => (IReadOnlyList<ZoneService.GeoPoint>)r)]);
            if (!await ReloadZones())
            {
                // The reload handler did not run. The map is left as drawn, and finally still
                // clears saving.
                return;
            }
            await map.SetPolygonsAsync(polygons);
            UiErrors.Notify("Boundary saved");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
        {
            boundaryError = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>Puts the saved boundary back, dropping unsaved changes.</summary>
    private async Task DiscardBoundary()
    {
        if (map is null)
        {
            return;
        }
        // polygons holds the boundary parsed at the last Rebuild, so this restores the saved
        // shape.
        await map.SetPolygonsAsync(polygons);
        boundaryError = null;
    }

    // === Details ===

    private async Task SaveDetails()
    {
        if (!await Access.RequireEditAsync("ZoneDetail.SaveDetails"))
        {
            return;
        }

        // showValidation is set before the name check, so a blank name shows its message.
        showValidation = true;
        detailsError = null;
        if (string.IsNullOrWhiteSpace(editName))
        {
            return;
        }

        saving = true;
        try
        {
            // A reparent changes which other zones the boundary must be checked against, so the map has to be
            // rebuilt from the saved data rather than only restyled.
            var oldParent = zone!.ParentZoneId;
            await Zones.UpdateZoneAsync(tenantId, ZoneId, editName, editParentId == 0 ? null : editParentId, editDescription);
            // Example: old parent 4 and editParentId 0 give null, which counts as changed.
            var parentChanged = oldParent != (editParentId == 0 ? null : editParentId);
            if (!await ReloadZones())
            {
                return;
            }
            // When the map holds unsaved edits, mapVersion is not bumped, so a rebuild does not
            // throw those edits away.
            if (parentChanged && !state.Dirty)
            {
                mapVersion++;
            }
            UiErrors.Notify("Zone saved");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
        {
            detailsError = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    private async Task DoDelete()
    {
        if (!await Access.RequireEditAsync("ZoneDetail.DoDelete"))
        {
            return;
        }

        // The name is captured before the delete for the notice.
        var name = zone?.Name;
        try
        {
            await Zones.DeleteZoneAsync(tenantId, ZoneId);
            UiErrors.Notify($"Zone {name} deleted");
            Nav.NavigateTo($"/places/{SiteId}?tab=zones");
        }
        catch (UnauthorizedAccessException ex)
        {
            // This closes the confirmation and shows the error in the details area. Other
            // exceptions propagate.
            confirmDelete = false;
            detailsError = ex.Message;
        }
    }

    // === Live updates ===

    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // A coalesced request rather than a reload in the event handler. See LiveRefresh.
        if (tid == tenantId && zoneSensors.Any(s => s.Id == sensorId))
        {
            // _live is null until first-render setup finishes, so earlier events are ignored.
            _live?.Request();
        }
        return Task.CompletedTask;
    }

    private Task RefreshSensors()
    {
        // Only the sensors section reloads, using the current parameters.
        sections.Begin();
        return sections.Section("sensors", () => DataService.GetZoneSensorsAsync(SiteId, ZoneId, tenantId),
            list => zoneSensors = list);
    }

    public void Dispose()
    {
        // OnAfterRenderAsync reads this flag after loading, so it does not subscribe on a disposed
        // page.
        disposed = true;
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        _live?.Dispose();
        sections.Dispose();
    }
}
