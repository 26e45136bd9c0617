/*
 * Code-behind for the places page: it lists the tenant's sites, filters them by name, opens a
 * modal to create or edit one, and deletes one after a confirmation step. On the first render it
 * reads the tenant from the user's claims, subscribes to sensor, incident, arming and reconnect
 * events, and loads access, sites, incidents and arming through a shared SectionLoader. Each event
 * sets a dirty flag and asks LiveRefresh to run RefreshLive, which reloads only the flagged
 * sections. Dispose detaches the handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;

namespace Cyrerix.Components.Pages;

[Authorize]
public partial class Sites : IDisposable
{
    [Inject] private ILogger<Sites> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ArmingUpdateService ArmingUpdates { get; set; } = null!;
    [Inject] private ArmingCache ArmingCacheSvc { get; set; } = null!;

    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = null!;

    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;

    [Inject] private TenantAccess Access { get; set; } = null!;

    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Inject] private TenantClock Clock { get; set; } = null!;

    [Inject] private SensorDataService DataService { get; set; } = null!;

    private List<SiteSummary> sites = new();
    private string nameFilter = "";
    /// <summary>
    /// Replaced wholesale by LoadIncidents with the breakdown's BySite map; armedBySite below is
    /// likewise swapped for a freshly built dictionary rather than edited.
    /// </summary>
    private IReadOnlyDictionary<int, int> activeIncidents = new Dictionary<int, int>();
    private IReadOnlyDictionary<int, IReadOnlyList<CachedProfile>> armedBySite =
        new Dictionary<int, IReadOnlyList<CachedProfile>>();

    private bool loaded;
    private bool sitesOk;
    private int tenantId;
    private bool showModal;
    private string formName = "";
    private string formDescription = "";
    private bool showValidation;
    private SiteSummary? editSite;
    private SiteSummary? deleteTarget;
    private bool isDeleting;
    private string? saveError;
    private string? initError;
    private bool canEdit;

    /// <summary>
    /// An empty filter returns the whole list; otherwise a site matches when its Name contains the
    /// filter ignoring case, so "lab" matches "Main Lab".
    /// </summary>
    private IEnumerable<SiteSummary> FilteredSites =>
        string.IsNullOrEmpty(nameFilter)
            ? sites
            : sites.Where(s => s.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase));

    private List<BreadcrumbItem> Crumbs => new()
    {
        new BreadcrumbItem("Dashboard", "/"),
        new BreadcrumbItem("Places", null),
    };

    private LiveRefresh? _live;
    private SectionLoader sections = null!;

    /// <summary>
    /// Dirty flags holding 0 or 1. Event handlers set them and RefreshLive clears them, always
    /// through Interlocked so a set and a clear cannot interleave.
    /// </summary>
    private int _dirtySites, _dirtyIncidents, _dirtyArming;

    protected override void OnInitialized()
    {
        // Every update the loader applies runs through InvokeAsync and is followed by
        // StateHasChanged, so section results land on the component's dispatcher and trigger a
        // re-render.
        sections = new SectionLoader("Sites", Log,
            action => InvokeAsync(() => { action(); StateHasChanged(); }),
            UiErrors.Report);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once: only on the first render and only while no tenant is resolved, so
        // subscriptions and loads are not repeated.
        if (!firstRender || tenantId != 0) return;
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var claimValue = authState.User.FindFirst("tenant_id")?.Value;
            // A missing or non-numeric claim yields 0, which is treated as having no tenant; for
            // example "abc" gives 0.
            tenantId = int.TryParse(claimValue, out var parsed) ? parsed : 0;
            if (tenantId == 0)
            {
                // A signed-in user without a usable tenant claim is sent to the login page with a
                // full reload and a return path to /places. An anonymous user gets an error
                // message instead.
                if (authState.User.Identity?.IsAuthenticated == true)
                    Nav.NavigateTo("/Account/Login?returnUrl=/places", forceLoad: true);
                else
                    initError = "Not authenticated. Please sign in.";
                StateHasChanged();
                return;
            }

            // LiveRefresh is created only after a tenant is known. Until then _live is null, and
            // the handlers' _live?.Request() calls do nothing.
            _live = new LiveRefresh(RefreshLive,
                ex => UiErrors.Report(ex, "Live refresh"));
            UpdateService.SensorUpdated += HandleSensorUpdated;
            IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
            ArmingUpdates.ArmingChanged += HandleArmingChanged;
            ReconnectNotifier.OnReconnected += HandleReconnect;

            sections.Begin();
            // The four sections start together, and the summary is logged only after all of them
            // finish.
            await sections.WhenAll(LoadAccess(), LoadSites(), LoadIncidents(), LoadArming());
            sections.LogSummary("loaded", tenantId);
        }
        catch (Exception ex)
        {
            UiErrors.Report(ex, "Sites.Load");
            initError = "Failed to load: " + ex.Message;
            loaded = true;
        }

        StateHasChanged();
    }

    // canEdit defaults to false, so the row's edit/delete icons stay hidden until this
    // resolves truthy — it never flips a whole page card in or out.
    private Task LoadAccess()
        => sections.Section("access", () => Access.CanEditAsync(), v => canEdit = v);

    private Task LoadSites()
    {
        // The tenant id is copied into a local so the fetch lambda uses the value current when the
        // load was started.
        var tid = tenantId;
        return sections.Section(
            "sites",
            () => DataService.GetSiteSummariesAsync(tid),
            s => { sites = s; sitesOk = true; },
            () =>
            {
                loaded = true;
                // If the sites fetch did not set sitesOk, the page shows a generic error, unless
                // an earlier error is already displayed.
                if (!sitesOk && initError == null)
                    initError = "Places could not be loaded.";
            });
    }

    private Task LoadIncidents()
    {
        var tid = tenantId;
        return sections.Section(
            "incidents",
            () => DataService.GetOngoingIncidentBreakdownAsync(tid),
            c => activeIncidents = c.BySite);
    }

    private Task LoadArming()
    {
        var tid = tenantId;
        return sections.Section(
            "arming",
            async () =>
            {
                var snap = await ArmingCacheSvc.ForTenantAsync(tid);
                // Keeps only armed profiles, groups them by SiteId and sorts each group by name
                // ignoring case. Sites with no armed profile get no key. Example: armed "beta" and
                // "Alpha" on site 3, plus unarmed "Gamma" on site 4, give {3: [Alpha, beta]}.
                return snap.Profiles.Values
                    .Where(p => p.IsArmed)
                    .GroupBy(p => p.SiteId)
                    .ToDictionary(
                        g => g.Key,
                        g => (IReadOnlyList<CachedProfile>)g.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
            },
            map => armedBySite = map);
    }

    private async Task RefreshLive()
    {
        var jobs = new List<Task>(3);
        sections.Begin();
        // Exchange reads and clears each flag in one step. An event arriving after the clear sets
        // the flag again and is handled by the next refresh. With no flags set, WhenAll receives
        // an empty array.
        if (Interlocked.Exchange(ref _dirtySites, 0) == 1) jobs.Add(LoadSites());
        if (Interlocked.Exchange(ref _dirtyIncidents, 0) == 1) jobs.Add(LoadIncidents());
        if (Interlocked.Exchange(ref _dirtyArming, 0) == 1) jobs.Add(LoadArming());
        await sections.WhenAll(jobs.ToArray());
    }

    private void ShowSiteModal(SiteSummary? site)
    {
        // Without edit rights the request to open the modal is ignored.
        if (!canEdit) return;
        editSite = site;
        formName = site?.Name ?? "";
        formDescription = site?.Description ?? "";
        showValidation = false;
        saveError = null;
        showModal = true;
    }

    private void CloseModal()
    {
        showModal = false;
        editSite = null;
        showValidation = false;
        saveError = null;
    }

    private async Task SaveSite()
    {
        // The edit right is checked again here, apart from the hidden icons, before anything is
        // validated or written.
        if (!await Access.RequireEditAsync("Sites.SaveSite")) return;
        showValidation = true;
        saveError = null;
        if (string.IsNullOrWhiteSpace(formName)) return;

        // The duplicate check runs against the currently loaded list, comparing the trimmed name
        // ignoring case. The site being edited is excluded; a new site uses id 0.
        var duplicate = sites.FirstOrDefault(s =>
            string.Equals(s.Name, formName.Trim(), StringComparison.OrdinalIgnoreCase) &&
            s.Id != (editSite?.Id ?? 0));
        if (duplicate != null)
        {
            saveError = "A site with this name already exists.";
            return;
        }

        try
        {
            // A null editSite makes the comparison false, so the save is treated as a create.
            var isEdit = editSite?.Id > 0;
            if (isEdit)
            {
                // Tenant-scoped fetch: a cross-tenant target reads as "no longer
                // exists" rather than being editable.
                var target = await DataService.GetSiteRowAsync(editSite!.Id, tenantId);
                if (target == null)
                {
                    saveError = "This place no longer exists.";
                    await LoadSites();
                    return;
                }

                target.Name = formName;
                target.Description = formDescription;
                await DataService.UpdateSiteAsync(target);
            }
            else
            {
                await DataService.CreateSiteAsync(new Site
                {
                    Name = formName, Description = formDescription, TenantId = tenantId,
                });
            }

            // The list is reloaded before the modal closes. If any call throws, the modal stays
            // open showing saveError.
            await LoadSites();
            CloseModal();
            UiErrors.Notify(isEdit ? "Place saved" : "Place created");
        }
        catch (Exception ex)
        {
            saveError = "Failed to save: " + ex.Message;
        }
    }

    private void HandleReconnect()
    {
        // A reconnect flags all three sections, so the next refresh reloads everything.
        Interlocked.Exchange(ref _dirtySites, 1);
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        Interlocked.Exchange(ref _dirtyArming, 1);
        _live?.Request();
    }

    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // Events for other tenants are ignored; the two handlers below follow the same rule.
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtySites, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    private Task HandleIncidentsChanged(int tid)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    private Task HandleArmingChanged(int tid, int siteId)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtyArming, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Handlers are detached so the services stop calling into this page; _live is null if no
        // tenant was ever resolved.
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        ArmingUpdates.ArmingChanged -= HandleArmingChanged;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _live?.Dispose();
        sections.Dispose();
    }

    private void ConfirmDelete(SiteSummary site) => deleteTarget = site;

    private async Task DoDelete()
    {
        if (!await Access.RequireEditAsync("Sites.DoDelete")) return;
        // Without a confirmed target nothing happens.
        if (deleteTarget == null) return;

        isDeleting = true;
        // The name is captured now because the finally block clears deleteTarget before the
        // notification is shown.
        var deletedName = deleteTarget.Name;
        var deleted = false;
        try
        {
            // Tenant-scoped: only this tenant's own site deletes. Id comes from the
            // listing the dialog opened from, never a name lookup.
            await DataService.DeleteSiteAsync(deleteTarget.Id, tenantId);
            initError = null;
            deleted = true;
        }
        catch (Exception ex)
        {
            initError = "Could not delete place: " + ex.Message;
        }
        finally
        {
            deleteTarget = null;
            isDeleting = false;
        }

        // The list reloads whether or not the delete succeeded. A failure is shown through
        // initError, and the toast appears only on success.
        await LoadSites();
        if (deleted)
            UiErrors.Notify($"Place {deletedName} deleted");
    }
}
