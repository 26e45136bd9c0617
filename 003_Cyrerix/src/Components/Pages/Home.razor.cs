/*
 * Renders the signed-in tenant's dashboard at the root route, or a getting-started panel when the
 * tenant has neither sites nor persons. After the first render it reads the tenant id from the
 * user's claims and subscribes to the sensor, person, incident, arming and reconnect events. It
 * then loads four independent sections (sites, persons, incidents, arming) through a
 * SectionLoader; each section writes its own fields and, where relevant, rebuilds the stat
 * summary. Live events for the same tenant only raise per-section dirty flags and ask LiveRefresh
 * to run RefreshLive, which clears each raised flag and reloads just those sections. Rendering is
 * built by hand in BuildRenderTree: per-section loaded flags choose between skeleton placeholders
 * and content, and a downtime banner appears once the startup heartbeat check has answered or a
 * one-second wait has passed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user. The tenant id comes from that user's claims, but it is read only
/// after the first render, so the first render always runs with tenantId still 0 and every section
/// unloaded.
/// </summary>
[Authorize]
[Route("/")]
[Home.InteractiveServerRenderModeAttribute]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework assigns injected properties before OnInitialized runs; the null! initializers
    /// only satisfy nullable analysis and are never read as null.
    /// </summary>
    [Inject] private ILogger<Home> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    /// <summary>
    /// Supplies StartupCheckCompleted, DowntimeGap and AcknowledgeDowntime, which together drive
    /// whether and when the downtime banner shows.
    /// </summary>
    [Inject] private HeartbeatService HeartbeatService { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// The four update services raise events that carry a tenant id; the handlers below ignore
    /// every event whose tenant differs from tenantId.
    /// </summary>
    [Inject] private ArmingUpdateService ArmingUpdates { get; set; } = null!;
    /// <summary>
    /// ForTenantAsync returns a snapshot whose Profiles values LoadArming groups into armedBySite.
    /// </summary>
    [Inject] private ArmingCache ArmingCacheSvc { get; set; } = null!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = null!;
    [Inject] private PersonUpdateService PersonUpdates { get; set; } = null!;
    [Inject] private SensorUpdateService UpdateService { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    /// <summary>
    /// Passed to the DisplayHelpers formatting calls so that timestamps are shown against the
    /// tenant's clock.
    /// </summary>
    [Inject] private TenantClock Clock { get; set; } = null!;
    /// <summary>
    /// Provides the site, person and dashboard-incident queries used by the section loaders, and
    /// the resolve call used by ResolveIncident.
    /// </summary>
    [Inject] private SensorDataService DataService { get; set; } = null!;
    /// <summary>
    /// The three loaded flags are set by each section's onDone callback and switch their parts of
    /// the page from skeleton to content. A section can count as loaded without its data having
    /// arrived; see the Ok flags below.
    /// </summary>
    private bool sitesLoaded;
    private bool personsLoaded;
    private bool incidentsLoaded;

    // Set only once the section's data actually arrived; a failed or
    // timed-out load leaves them false.
    private bool sitesOk;
    /// <summary>
    /// Both Ok flags gate ShowGettingStarted, so an empty default list left behind by a failed load
    /// is never mistaken for a tenant with no sites or people.
    /// </summary>
    private bool personsOk;

    /// <summary>
    /// Passed to GetDashboardIncidentsAsync as the number of recent incidents to fetch; the table
    /// renders whatever r.Recent contains.
    /// </summary>
    private const int RecentIncidentCount = 5;
    /// <summary>
    /// Cap handed to DashboardSensors.Pick. A site with more sensors than the cap shows the picked
    /// ones plus a "+N more sensors" link for the rest.
    /// </summary>
    private const int SensorsPerSite = DashboardSensors.MaxPerPlace;

    /// <summary>
    /// Rebuilt by RecomputeStats whenever sites, persons or incidents land, so the tiles reflect
    /// whichever of those sections has arrived so far.
    /// </summary>
    private DashboardStats stats = new();
    /// <summary>
    /// Sites and persons start empty so the foreach loops in RenderDashboard draw nothing until
    /// data arrives.
    /// </summary>
    private List<Site> sites = [];
    private List<Person> persons = [];

    /// <summary>
    /// Assigned in OnInitialized, which runs before any render or loader can touch it.
    /// </summary>
    private SectionLoader sections = null!;

    /// <summary>
    /// Maps a site id to its active incident count; a site with no key is treated as 0 in
    /// RenderSite. Replaced as a whole on each incidents load.
    /// </summary>
    private IReadOnlyDictionary<int, int> activeBySite = new Dictionary<int, int>();
    /// <summary>
    /// Same as activeBySite but keyed by person id, and read in RenderPerson.
    /// </summary>
    private IReadOnlyDictionary<int, int> activeByPerson = new Dictionary<int, int>();
    /// <summary>
    /// Maps a site id to its armed profiles, sorted by name. Sites with nothing armed have no key.
    /// Written only by LoadArming.
    /// </summary>
    private IReadOnlyDictionary<int, IReadOnlyList<CachedProfile>> armedBySite =
        new Dictionary<int, IReadOnlyList<CachedProfile>>();
    /// <summary>
    /// The newest incidents from the last incidents load, at most as many as the backend returned
    /// for RecentIncidentCount.
    /// </summary>
    private List<IncidentListEntry> recentIncidents = [];
    /// <summary>
    /// Stays null until the first incidents load succeeds; RecomputeStats and TotalActiveIncidents
    /// read it through ?. so a null here counts as no incidents.
    /// </summary>
    private DashboardIncidents? incidentData;

    /// <summary>
    /// Yields 0 both before incidents load and when none are active; the render code checks
    /// incidentsLoaded first to tell the two cases apart.
    /// </summary>
    private int TotalActiveIncidents => incidentData?.Counts.Total ?? 0;

    /// <summary>
    /// A static placeholder tile shared by every skeleton spot. It emits one markup frame at
    /// sequence 0 and is hidden from assistive technology; the surrounding status text announces
    /// the loading instead.
    /// </summary>
    private static readonly RenderFragment StatTileSkeleton = builder =>
        builder.AddMarkupContent(0,
            "<div class=\"col-6 col-xl-3\" aria-hidden=\"true\">" +
            "<div class=\"stat-card\" style=\"border:1.5px solid var(--border-light);\">" +
            "<div class=\"d-flex align-items-center gap-3\">" +
            "<span class=\"skeleton stat-icon-box\" style=\"border-radius:var(--radius);\"></span>" +
            "<div class=\"flex-grow-1\">" +
            "<span class=\"skeleton skeleton-text\" style=\"width:55%;\"></span>" +
            "<span class=\"skeleton\" style=\"width:30%; height:1.9rem; margin-top:0.35rem;\"></span>" +
            "</div></div></div></div>");

    /// <summary>
    /// Built once when the type initializes: a header bar followed by four copies of the half-width
    /// sensor placeholder from Enumerable.Repeat, laid out like a real site panel's two-column
    /// sensor grid.
    /// </summary>
    private static readonly string SitePanelSkeleton =
        "<div class=\"col-12 col-lg-6 d-flex\" aria-hidden=\"true\"><div class=\"panel w-100\">" +
        "<div class=\"d-flex align-items-center justify-content-between mb-3\">" +
        "<span class=\"skeleton skeleton-text\" style=\"width:40%;\"></span>" +
        "<span class=\"skeleton skeleton-text\" style=\"width:5rem;\"></span></div>" +
        "<div class=\"row g-2\">" +
        string.Concat(Enumerable.Repeat(
            "<div class=\"col-6\"><span class=\"skeleton\" style=\"height:3.4rem;\"></span></div>", 4)) +
        "</div></div></div>";

    /// <summary>
    /// RenderAboutBody iterates this array in order, turning each tuple into one icon, heading and
    /// text row of the About modal.
    /// </summary>
    private static readonly (string Icon, string Title, string Text)[] AboutFeatures =
    [
        ("bi-shield-lock-fill", "Complete Privacy. Your Data is Your Data.",
            "Cyrerix runs entirely on your own infrastructure. No data is sent to external servers, no analytics collected, no telemetry phoned home. Every event, sensor reading, GPS coordinate, and incident lives exclusively on hardware you control. There is no cloud middleman — and there never will be."),
        ("bi-eye", "Complete Transparency.",
            "Cyrerix is built to be understood, audited, and trusted. The rules engine, incident logic, and API are straightforward and inspectable. You know exactly what triggers an incident, how data flows through the system, and what is stored. No black boxes, no hidden processing."),
        ("bi-cpu", "100+ Sensor Types Out of the Box.",
            "From passive infrared motion and glass-break detectors to chemical gas sensors, structural strain gauges, license plate recognition cameras, and UPS battery monitors — Cyrerix supports the full breadth of physical security hardware across 11 categories. If a sensor can report a value, Cyrerix can monitor it."),
        ("bi-funnel", "Intelligent Alerting Without the Noise.",
            "Define rules per site or person with precise conditions: filter by sensor category or type, restrict activation to specific time windows, and combine multiple criteria. Incidents are raised automatically, assigned a severity, and tracked through resolution — giving you signal, not noise."),
        ("bi-person-walking", "Personal Safety at Scale.",
            "Field officers, lone workers, and at-risk individuals can submit GPS movement events, periodic keepalives, and one-touch panic alarms via the Ingest API. Cyrerix tracks their last known location, monitors for silence, and raises incidents the moment something needs attention."),
        ("bi-plug", "Open API. No Vendor Lock-In.",
            "The Ingest API is simple, token-based, and fully documented. Any device that can make an HTTP POST request can report to Cyrerix — embedded hardware, mobile apps, scripts, or custom firmware. You own the integration and can adapt it freely."),
    ];

    /// <summary>
    /// Stays 0 until OnAfterRenderAsync parses the claim. The loaders copy it into a local before
    /// starting, so each request uses the value current at call time.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// Toggled by the getting-started button and by CloseAbout; BuildRenderTree shows the About
    /// modal while it is true.
    /// </summary>
    private bool showAbout;

    // Coalesces live-refresh bursts.
    private LiveRefresh? _live;
    /// <summary>
    /// These flags are ints rather than bools so Interlocked.Exchange can set them from event
    /// handlers and test-and-clear them in RefreshLive atomically; 1 means the section needs
    /// reloading.
    /// </summary>
    private int _dirtySites;
    private int _dirtyPersons;
    private int _dirtyIncidents;
    private int _dirtyArming;

    /// <summary>True once no site or person exists yet — swaps the
    /// dashboard for the getting-started panel. Only once every relevant
    /// section has loaded; a section that errored or timed out keeps the
    /// dashboard up.</summary>
    private bool ShowGettingStarted =>
        sitesLoaded && personsLoaded && sitesOk && personsOk
        && sites.Count == 0 && persons.Count == 0;

    /// <summary>Hides the downtime banner once the user dismissed it.</summary>
    private bool _downtimeDismissed;

    /// <summary>True once the startup heartbeat check has answered (or the
    /// bounded wait below has expired), so the banner renders once instead
    /// of appearing and popping in.</summary>
    private bool _heartbeatChecked;

    /// <summary>
    /// Runs before the first render, so the loader exists by the time any section or refresh uses
    /// it.
    /// </summary>
    protected override void OnInitialized()
    {
        // Each section's apply step runs through InvokeAsync on the renderer's dispatcher and is
        // followed immediately by StateHasChanged, so every section repaints the moment its data
        // lands. Errors go to UiErrors with the context the loader supplies.
        sections = new SectionLoader("Home", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            (ex, ctx) => UiErrors.Report(ex, ctx));
        // If the heartbeat service finished its startup check earlier, the banner decision can
        // already be made on the first render, and WaitForHeartbeatAsync returns at once.
        _heartbeatChecked = HeartbeatService.StartupCheckCompleted.IsCompleted;
    }

    /// <summary>
    /// Setting the local flag hides the banner on the next render of this page; the service is told
    /// as well through AcknowledgeDowntime.
    /// </summary>
    private void DismissDowntime()
    {
        _downtimeDismissed = true;
        HeartbeatService.AcknowledgeDowntime();
    }

    /// <summary>
    /// Shared by the modal's OnClose, the header close button and the footer "Got it" button.
    /// </summary>
    private void CloseAbout() => showAbout = false;

    /// <summary>
    /// Resolves the incident on the server for the current tenant, passing "user" as the third
    /// argument, then reloads the incidents section. Any exception from either step is reported
    /// through UiErrors and is not rethrown to the renderer.
    /// </summary>
    private async Task ResolveIncident(IncidentListEntry inc)
    {
        try
        {
            await DataService.ResolveIncidentByIdAsync(inc.Id, tenantId, "user");
            UiErrors.Notify("Incident resolved");
            // Reloading the whole section instead of dropping the row locally keeps the active
            // counts, the per-site and per-person badges, the recent list and the stats in step
            // with the server.
            await LoadIncidents();
        }
        catch (Exception ex)
        {
            UiErrors.Report(ex, "Resolve incident");
        }
    }

    /// <summary>
    /// All setup waits for the first render because it needs the authentication state, and because
    /// the page should show its skeletons before any data is requested.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Returns on every render except the first. The tenantId test also skips setup when a
        // tenant has already been assigned.
        if (!firstRender || tenantId != 0) return;

        // Parses the "tenant_id" claim: "42" gives 42, while a missing or non-numeric claim gives
        // 0.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenantClaim = authState.User.FindFirst("tenant_id")?.Value;
        tenantId = int.TryParse(tenantClaim, out var parsedTenantId) ? parsedTenantId : 0;

        // Created before the subscriptions so that any handler calling _live?.Request() finds it.
        // RefreshLive is the work it runs, and its failures are reported as "Live refresh".
        _live = new LiveRefresh(RefreshLive,
            ex => UiErrors.Report(ex, "Live refresh"));

        // Subscribing only after tenantId is set means the tenant check in each handler compares
        // against the real id. Every subscription here is removed in Dispose.
        UpdateService.SensorUpdated += HandleSensorUpdated;
        PersonUpdates.PersonUpdated += HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
        ArmingUpdates.ArmingChanged += HandleArmingChanged;
        ReconnectNotifier.OnReconnected += HandleReconnect;

        // Startup downtime banner: waits (bounded) for the heartbeat check
        // so the banner appears once instead of popping in.
        var heartbeat = WaitForHeartbeatAsync();

        // Four independent sections: each renders as soon as its own
        // response arrives — one slow service never holds up the rest.
        sections.Begin();
        // The four loader calls run before WhenAll is awaited, so all four requests are in flight
        // at the same time.
        await sections.WhenAll(
            LoadSites(),
            LoadPersons(),
            LoadIncidents(),
            LoadArming());
        // The heartbeat wait was started before the loads, so its up-to-one-second delay overlaps
        // them instead of adding to them.
        sections.LogSummary("loaded", tenantId);

        // Every section is loaded (or timed out) by now; finish once the
        // startup heartbeat check has also answered.
        await heartbeat;
    }

    /// <summary>Waits up to a second for the startup heartbeat check to
    /// settle, then re-renders so <see cref="HeartbeatService.DowntimeGap"/>
    /// is evaluated against the result of that check.</summary>
    private async Task WaitForHeartbeatAsync()
    {
        // Nothing to wait for when OnInitialized already saw the startup check complete.
        if (_heartbeatChecked) return;
        // Continues on whichever finishes first, the startup check or a one-second delay. On
        // timeout the banner is still allowed, and DowntimeGap is read as it stands at each later
        // render.
        _ = await Task.WhenAny(
            HeartbeatService.StartupCheckCompleted,
            Task.Delay(TimeSpan.FromSeconds(1)));
        // Opens the banner condition in BuildRenderTree; from now on every render evaluates
        // DowntimeGap.
        _heartbeatChecked = true;
        // Re-renders through the dispatcher because the await may resume off it. The catch handles
        // the page having closed during the wait by logging at debug level instead of faulting the
        // first-render task.
        try { await InvokeAsync(StateHasChanged); }
        catch (ObjectDisposedException ex)
        {
            Log.LogDebug(ex, "Dashboard closed before the heartbeat check answered");
        }
    }

    // ── Section loaders ─────────────────────────
    private Task LoadSites()
    {
        // Copying the tenant id means a later change to the field cannot alter the id this fetch
        // was started with.
        var tid = tenantId;
        // The fetch returns the slim site list. The success callback stores it, marks sitesOk and
        // rebuilds stats; onDone sets sitesLoaded, which ends the site skeletons.
        return sections.Section("places",
            () => DataService.GetUserSitesSlimAsync(tid),
            s => { sites = s; sitesOk = true; RecomputeStats(); },
            onDone: () => sitesLoaded = true);
    }

    private Task LoadPersons()
    {
        // Same shape as LoadSites. personsOk is set only in the success callback, so
        // ShowGettingStarted never acts on a person list that failed to load.
        var tid = tenantId;
        return sections.Section("people",
            () => DataService.GetUserPersonsAsync(tid),
            p => { persons = p; personsOk = true; RecomputeStats(); },
            onDone: () => personsLoaded = true);
    }

    /// <summary>
    /// One request returns counts and recent incidents together. All the incident fields are
    /// replaced from that single response and stats are rebuilt, so the tiles, badges and table
    /// never mix two responses.
    /// </summary>
    private Task LoadIncidents()
    {
        var tid = tenantId;
        return sections.Section("incidents",
            () => DataService.GetDashboardIncidentsAsync(tid, RecentIncidentCount),
            r =>
            {
                incidentData = r;
                activeBySite = r.Counts.BySite;
                activeByPerson = r.Counts.ByPerson;
                recentIncidents = r.Recent;
                RecomputeStats();
            },
            onDone: () => incidentsLoaded = true);
    }

    /// <summary>
    /// Has no onDone and no loaded flag; until this section lands, site panels simply render
    /// without armed badges.
    /// </summary>
    private Task LoadArming()
    {
        var tid = tenantId;
        return sections.Section("arming",
            async () =>
            {
                // Only the Profiles values of the tenant snapshot are used here.
                var snap = await ArmingCacheSvc.ForTenantAsync(tid);
                // Armed profiles per site, ordered by name.
                return snap.Profiles.Values
                    .Where(p => p.IsArmed)
                    .GroupBy(p => p.SiteId)
                    .ToDictionary(g => g.Key,
                        g => (IReadOnlyList<CachedProfile>)g.OrderBy(p => p.Name,
                            StringComparer.CurrentCultureIgnoreCase).ToList());
            },
            a => armedBySite = a);
    }

    /// <summary>
    /// Called after the sites, persons or incidents section lands, so it can run with empty lists
    /// or null incident counts; stats only reaches its final values after all three have arrived.
    /// </summary>
    private void RecomputeStats() =>
        stats = DashboardStatsBuilder.Build(sites, persons,
            incidentData?.Counts, incidentData?.LastIncidentAt);

    /// <summary>Live-update handlers only mark sections dirty for this
    /// tenant; the coalesced refresh then reloads those sections.</summary>
    private void HandleReconnect()
    {
        Interlocked.Exchange(ref _dirtySites, 1);
        Interlocked.Exchange(ref _dirtyPersons, 1);
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        Interlocked.Exchange(ref _dirtyArming, 1);
        _live?.Request();
    }

    /// <summary>
    /// Loads only the sections whose dirty flags are raised; a refresh with no raised flags passes
    /// an empty set to WhenAll.
    /// </summary>
    private async Task RefreshLive()
    {
        var tasks = new List<Task>(4);
        // Re-armed before the first section starts so the epoch never
        // trails the requests this refresh carries.
        sections.Begin();
        // Exchange returns the old value and clears the flag in one step. An event that arrives
        // after the clear raises the flag again and calls Request, so its change is picked up by a
        // later refresh instead of being lost.
        if (Interlocked.Exchange(ref _dirtySites, 0) == 1) tasks.Add(LoadSites());
        if (Interlocked.Exchange(ref _dirtyPersons, 0) == 1) tasks.Add(LoadPersons());
        if (Interlocked.Exchange(ref _dirtyIncidents, 0) == 1) tasks.Add(LoadIncidents());
        if (Interlocked.Exchange(ref _dirtyArming, 0) == 1) tasks.Add(LoadArming());
        // The collection expression copies the list into an array for WhenAll.
        await sections.WhenAll([.. tasks]);
    }

    /// <summary>
    /// Sensors are nested inside sites (site.Sensors), so a sensor update marks the whole sites
    /// section dirty; sensorId is not used.
    /// </summary>
    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // Events for other tenants are dropped. Before setup the tenant id is 0, and the handlers
        // are not subscribed until then anyway.
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtySites, 1);
        _live?.Request();
        // Returns a completed task because the actual reload is deferred to RefreshLive.
        return Task.CompletedTask;
    }

    /// <summary>
    /// A person update marks the persons section dirty; personId is not used, and the whole list is
    /// reloaded.
    /// </summary>
    private Task HandlePersonUpdated(int tid, int personId)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtyPersons, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks incidents dirty, which reloads counts, the recent list and stats together.
    /// </summary>
    private Task HandleIncidentsChanged(int tid)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtyIncidents, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// siteId is ignored; the whole arming map is rebuilt from the tenant snapshot.
    /// </summary>
    private Task HandleArmingChanged(int tid, int siteId)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Interlocked.Exchange(ref _dirtyArming, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// An offline sensor shows the word "Offline" instead of its last formatted reading.
    /// </summary>
    private static string FormatValue(Sensor s) =>
        s.Status == SensorStatus.Offline ? "Offline" : s.FormatValue();

    /// <summary>
    /// Removes each subscription made in OnAfterRenderAsync so the services stop calling into this
    /// page. _live is null-checked because it exists only after the first render; sections always
    /// exists from OnInitialized.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= HandleSensorUpdated;
        PersonUpdates.PersonUpdated -= HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        ArmingUpdates.ArmingChanged -= HandleArmingChanged;
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        _live?.Dispose();
        sections.Dispose();
    }

    // ── Rendering ─────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Dashboard — Cyrerix")));
        builder.CloseComponent();

        // The banner needs three things: the heartbeat check settled, no dismissal on this page,
        // and a non-null DowntimeGap. The gap tuple holds the start and end of the downtime.
        if (_heartbeatChecked && !_downtimeDismissed && HeartbeatService.DowntimeGap is { } gap)
        {
            // Each optional block gets its own region, so the helper methods can number their
            // frames from 0 without clashing with this method's sequences.
            builder.OpenRegion(3);
            RenderDowntimeBanner(builder, gap.Item1, gap.Item2);
            builder.CloseRegion();
        }

        // The getting-started panel and the dashboard are mutually exclusive; they test the same
        // property with opposite results.
        if (ShowGettingStarted)
        {
            builder.OpenRegion(4);
            RenderGettingStarted(builder);
            builder.CloseRegion();
        }

        // The About modal is independent of both, and is opened from the getting-started panel's
        // button.
        if (showAbout)
        {
            builder.OpenRegion(5);
            RenderAbout(builder);
            builder.CloseRegion();
        }

        if (!ShowGettingStarted)
        {
            builder.OpenRegion(6);
            RenderDashboard(builder);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Only width and height vary; the fixed 32-unit viewBox scales the drawing. It is called with
    /// 38 for the welcome icon and 20 for the modal header.
    /// </summary>
    private static string LogoSvg(int size) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 32 32\" fill=\"none\" width=\"{size}\" height=\"{size}\">" +
        "<circle cx=\"16\" cy=\"16\" r=\"13\" stroke=\"currentColor\" stroke-width=\"2\"></circle>" +
        "<line x1=\"10\" y1=\"7\" x2=\"10\" y2=\"25\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\"></line>" +
        "<line x1=\"22\" y1=\"7\" x2=\"22\" y2=\"25\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\"></line>" +
        "<line x1=\"3\" y1=\"16\" x2=\"29\" y2=\"16\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></line>" +
        "<circle cx=\"16\" cy=\"16\" r=\"2\" fill=\"currentColor\"></circle></svg>";

    /// <summary>
    /// Shows the length of the gap as FormatDuration(to - from) and both endpoints formatted with
    /// the tenant clock; a gap from 10:00 to 10:45 passes a 45-minute span to FormatDuration.
    /// </summary>
    private void RenderDowntimeBanner(RenderTreeBuilder builder, DateTime from, DateTime to)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "system-alert-bar critical");
        builder.AddAttribute(2, "role", "alert");
        builder.AddMarkupContent(3, "<i class=\"bi bi-exclamation-triangle-fill alert-icon\" aria-hidden=\"true\"></i>");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<strong>Service downtime detected.</strong> Cyrerix was unavailable for about ");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, DisplayHelpers.FormatDuration(to - from));
        builder.CloseElement();
        builder.AddContent(8, " (");
        builder.OpenElement(9, "time");
        builder.AddContent(10, DisplayHelpers.Timestamp(from, Clock));
        builder.CloseElement();
        builder.AddContent(11, " to ");
        builder.OpenElement(12, "time");
        builder.AddContent(13, DisplayHelpers.Timestamp(to, Clock));
        builder.CloseElement();
        builder.AddContent(14, "). Sensor events during that period may be missing.");
        builder.CloseElement();
        builder.OpenComponent<IconButton>(15);
        builder.AddComponentParameter(16, "Icon", "bi-x-lg");
        builder.AddComponentParameter(17, "Label", "Dismiss downtime notice");
        builder.AddComponentParameter(18, "CssClass", "alert-dismiss");
        // The close button calls DismissDowntime, which hides the banner on the re-render that the
        // EventCallback triggers.
        builder.AddComponentParameter(19, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, DismissDowntime));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the welcome panel with two start cards. Each card sits in its own region (11 and 12)
    /// because RenderStartCard numbers its frames 0 to 14 on every call.
    /// </summary>
    private void RenderGettingStarted(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-width:820px; margin:2rem auto 0;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "panel text-center mb-4");
        builder.AddAttribute(4, "style",
            "border: 1px solid var(--border); " +
            "background: linear-gradient(160deg, var(--bg-panel) 0%, color-mix(in srgb, var(--accent) 4%, var(--bg-panel)) 50%, var(--bg-panel) 100%); " +
            "padding: 3rem 2rem 2.5rem; position: relative; overflow: hidden;");
        builder.AddMarkupContent(5,
            "<div aria-hidden=\"true\" style=\"position:absolute; top:-60px; left:50%; transform:translateX(-50%); " +
            "width:280px; height:280px; border-radius:50%; " +
            "background:radial-gradient(circle, color-mix(in srgb, var(--accent) 6%, transparent) 0%, transparent 70%); " +
            "pointer-events:none;\"></div>");
        builder.AddMarkupContent(6,
            "<div aria-hidden=\"true\" style=\"display:inline-flex; align-items:center; justify-content:center; " +
            "width:72px; height:72px; border-radius:16px; background:var(--brand); color:#fff; margin-bottom:1.5rem; " +
            "box-shadow: 0 0 32px color-mix(in srgb, var(--brand) 12%, transparent), var(--shadow-md);\">" +
            LogoSvg(38) + "</div>");
        builder.AddMarkupContent(7,
            "<h2 style=\"font-size:1.6rem; font-weight:700; color:var(--text-primary); margin-bottom:0.75rem;\">Welcome to Cyrerix</h2>");
        builder.AddMarkupContent(8,
            "<p style=\"font-size:var(--fs-base); color:var(--text-muted); max-width:520px; margin:0 auto 2.5rem; line-height:1.65;\">" +
            "Your command center for physical security and personal safety. " +
            "Connect sensors to your locations to detect intrusion, monitor environmental conditions, and respond to incidents in real time. " +
            "Add field personnel and lone workers to receive live GPS updates, keepalives, and panic alarms — all in one place.</p>");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "row g-3");
        builder.OpenRegion(11);
        // The last argument is the relative path NavigateTo receives when the card's button is
        // clicked.
        RenderStartCard(builder, "bi-building", "Monitor a Place",
            "Add a physical location — an office, warehouse, perimeter, or facility — and connect sensors to it. " +
            "Get real-time readings, automated alerts, and event history.",
            "bi-cpu", "Intrusion · Environmental · Life Safety · Video · and 100+ more types",
            "Add Your First Place", "places");
        builder.CloseRegion();
        builder.OpenRegion(12);
        RenderStartCard(builder, "bi-person-badge", "Protect a Person",
            "Track field officers, lone workers, or anyone in your care. " +
            "Receive live GPS movement, periodic keepalives, and one-touch panic alarms from a mobile device.",
            "bi-person-walking", "Movement · Keepalive · Panic Alarm · GPS location",
            "Add Your First Person", "people");
        builder.CloseRegion();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mt-3");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn-ghost w-100");
        builder.AddAttribute(18, "style", "justify-content:center; padding:0.6rem 1rem; font-size:var(--fs-base);");
        // The EventCallback re-renders after setting showAbout, which opens the About modal.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showAbout = true));
        builder.AddMarkupContent(20, "<i class=\"bi bi-info-circle me-2\" aria-hidden=\"true\"></i>Learn more about Cyrerix");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// All of its arguments come from the two literal calls in RenderGettingStarted. Icon, title,
    /// text, tags and action are placed into markup strings, while href is used only for
    /// navigation.
    /// </summary>
    private void RenderStartCard(RenderTreeBuilder builder, string icon, string title, string text,
        string tagIcon, string tags, string action, string href)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12 col-md-6");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-column align-items-center text-center h-100");
        builder.AddAttribute(4, "style",
            "background:var(--bg-raised); border:1px solid var(--border); border-radius:var(--radius-lg); " +
            "padding:1.75rem 1.5rem; gap:0.75rem;");
        builder.AddMarkupContent(5,
            "<div aria-hidden=\"true\" style=\"width:52px; height:52px; border-radius:12px; background:rgba(150,150,150,0.08); " +
            "border:1px solid var(--border); display:flex; align-items:center; justify-content:center; margin-bottom:0.25rem;\">" +
            $"<i class=\"bi {icon}\" style=\"font-size:1.5rem; color:var(--text-muted);\"></i></div>");
        builder.AddMarkupContent(6,
            $"<h3 style=\"font-size:1rem; font-weight:600; color:var(--text-primary); margin:0;\">{title}</h3>");
        builder.AddMarkupContent(7,
            $"<p style=\"font-size:var(--fs-sm); color:var(--text-muted); line-height:1.5; margin:0 0 0.5rem;\">{text}</p>");
        builder.AddMarkupContent(8,
            "<div style=\"font-size:var(--fs-xs); color:var(--text-faint); margin-bottom:auto;\">" +
            $"<i class=\"bi {tagIcon} me-1\" aria-hidden=\"true\"></i>{tags}</div>");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "btn-accent w-100");
        builder.AddAttribute(12, "style", "margin-top:1rem; justify-content:center;");
        // The lambda captures href, so each card's button navigates to its own section.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(href)));
        builder.AddMarkupContent(14, $"<i class=\"bi bi-plus-lg me-2\" aria-hidden=\"true\"></i>{action}");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Header and body are passed as RenderFragments through method-group conversions, so Modal
    /// renders them inside its own layout.
    /// </summary>
    private void RenderAbout(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Title", "About Cyrerix");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, CloseAbout));
        builder.AddComponentParameter(3, "MaxWidth", "580px");
        builder.AddComponentParameter(4, "Header", (RenderFragment)RenderAboutHeader);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderAboutBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// The visible title text is aria-hidden; the close button carries its own accessible label,
    /// "Close".
    /// </summary>
    private void RenderAboutHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-header");
        builder.AddMarkupContent(2,
            "<div class=\"d-flex align-items-center gap-3\">" +
            "<div aria-hidden=\"true\" style=\"width:36px; height:36px; border-radius:8px; background:var(--brand); color:#fff; " +
            "display:flex; align-items:center; justify-content:center; flex-shrink:0;\">" + LogoSvg(20) + "</div>" +
            "<span class=\"modal-title\" aria-hidden=\"true\">About Cyrerix</span></div>");
        builder.OpenComponent<IconButton>(3);
        builder.AddComponentParameter(4, "Icon", "bi-x-lg");
        builder.AddComponentParameter(5, "Label", "Close");
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAbout));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The feature loop reuses sequences 1 to 15 on each pass because every row has the same shape;
    /// the intro uses 0 and the trailing blocks use 16 and above.
    /// </summary>
    private void RenderAboutBody(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<p style=\"font-size:var(--fs-base); color:var(--text-muted); line-height:1.65; margin-bottom:1.5rem;\">" +
            "Cyrerix is a self-hosted security and safety monitoring platform that gives you complete situational awareness " +
            "over the places you protect and the people in your care — without compromising on privacy or control.</p>");

        // Deconstructs each tuple of AboutFeatures; the icon name is appended to the "bi " class.
        foreach (var (icon, title, text) in AboutFeatures)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex gap-3 mb-4");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "aria-hidden", "true");
            builder.AddAttribute(5, "style",
                "flex-shrink:0; width:36px; height:36px; border-radius:8px; background:var(--bg-raised); border:1px solid var(--border); " +
                "display:flex; align-items:center; justify-content:center;");
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", "bi " + icon);
            builder.AddAttribute(8, "style", "color:var(--accent-text); font-size:1rem;");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "h3");
            builder.AddAttribute(11, "style", "font-size:var(--fs-base); font-weight:600; color:var(--text-primary); margin:0 0 0.35rem;");
            builder.AddContent(12, title);
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "style", "font-size:var(--fs-sm); color:var(--text-muted); line-height:1.6;");
            builder.AddContent(15, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(16,
            "<div style=\"background:var(--bg-raised); border:1px solid var(--border); border-radius:var(--radius); padding:1rem 1.25rem; margin-top:0.5rem;\">" +
            "<h3 style=\"font-size:var(--fs-xs); font-weight:600; color:var(--text-muted); text-transform:uppercase; letter-spacing:0.05em; margin:0 0 0.5rem;\">The Cyrerix Commitment</h3>" +
            "<div style=\"font-size:var(--fs-sm); color:var(--text-muted); line-height:1.6;\">" +
            "We believe security software should be <strong style=\"color:var(--text-primary);\">private by design</strong>, " +
            "<strong style=\"color:var(--text-primary);\">transparent by default</strong>, and " +
            "<strong style=\"color:var(--text-primary);\">yours to control</strong>. " +
            "No subscriptions. No usage caps. No sending your incident data to a third party for \"AI insights\". " +
            "Just a reliable, auditable platform that does exactly what it says.</div></div>");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "modal-footer");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "btn-accent");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAbout));
        builder.AddContent(23, "Got it");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the title, the stat rows, the incident summary line, the recent-incidents panel and
    /// a grid of site and person panels. Each part checks its own loaded flag, so the parts fill in
    /// independently.
    /// </summary>
    private void RenderDashboard(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"mb-4\"><h4 class=\"page-title mb-1\">Dashboard Overview</h4>" +
            "<p class=\"text-muted mb-0\">Real-time monitoring across all your places and people</p></div>");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "row g-3 mb-3");
        // A null value removes the aria-busy attribute once sites have loaded.
        builder.AddAttribute(3, "aria-busy", sitesLoaded ? null : "true");
        // Four skeleton tiles stand in for the four site and sensor tiles drawn below.
        if (!sitesLoaded)
        {
            builder.AddMarkupContent(4, "<div class=\"visually-hidden\" role=\"status\">Loading dashboard…</div>");
            for (var i = 0; i < 4; i++)
                builder.AddContent(5, StatTileSkeleton);
        }
        else
        {
            // Each tile gets its own sequence (6 to 9), which StatTile uses as a region number.
            StatTile(builder, 6, "places", null, "bi-building", "Total Places", stats.TotalSites);
            StatTile(builder, 7, "sensors", null, "bi-cpu", "Total Sensors", stats.TotalSensors);
            StatTile(builder, 8, "sensors?status=Online", "success", "bi-check-circle", "Online", stats.OnlineSensors);
            StatTile(builder, 9, "sensors?status=Offline", "danger", "bi-x-circle", "Offline", stats.OfflineSensors);
        }
        builder.CloseElement();

        // The second row is drawn while persons or incidents are still loading, or when there are
        // persons or active incidents. For example, once both have loaded with 0 persons and 0
        // active incidents, only the spacer at sequence 19 is drawn.
        if (!personsLoaded || !incidentsLoaded || stats.TotalPersons > 0 || TotalActiveIncidents > 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row g-3 mb-4");
            builder.AddAttribute(12, "aria-busy", personsLoaded && incidentsLoaded ? null : "true");
            if (!personsLoaded)
            {
                builder.AddContent(13, StatTileSkeleton);
            }
            else if (stats.TotalPersons > 0)
            {
                StatTile(builder, 14, "people", null, "bi-person-badge", "People", stats.TotalPersons);
                // A panic-alarm tile takes precedence over the people-online tile; at most one of
                // the two appears, and neither when both counts are 0.
                if (stats.PersonsWithAlarm > 0)
                    StatTile(builder, 15, "people", "danger", "bi-exclamation-triangle-fill", "Panic Alarms", stats.PersonsWithAlarm);
                else if (stats.PersonsOnline > 0)
                    StatTile(builder, 16, "people", "success", "bi-person-check", "People Online", stats.PersonsOnline);
            }
            if (!incidentsLoaded)
                builder.AddContent(17, StatTileSkeleton);
            else if (TotalActiveIncidents > 0)
                StatTile(builder, 18, "incidents", "warning", "bi-shield-exclamation", "Active Incidents", TotalActiveIncidents);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(19, "<div class=\"mb-4\"></div>");
        }

        // The summary line shows a placeholder while incidents load. After that it shows an
        // incident-free duration when nothing is active and a last incident time exists, a "no
        // incidents" note when nothing is active and there is no such time, and nothing when
        // incidents are active.
        if (!incidentsLoaded)
        {
            builder.AddMarkupContent(20,
                "<div class=\"mb-3 px-1\" aria-hidden=\"true\"><span class=\"skeleton skeleton-text\" style=\"width:min(18rem, 70%);\"></span></div>");
        }
        else if (TotalActiveIncidents == 0 && stats.LastIncidentAt is { } lastIncident)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "d-flex align-items-center gap-2 mb-3 px-1");
            builder.AddAttribute(23, "style", "font-size:var(--fs-sm); color:var(--success);");
            builder.AddMarkupContent(24, "<i class=\"bi bi-shield-check\" aria-hidden=\"true\"></i>");
            builder.OpenElement(25, "span");
            builder.AddContent(26, "Incident-free for ");
            builder.OpenElement(27, "strong");
            // Measures the incident-free span from LastIncidentAt to DateTime.UtcNow, so it grows
            // with each re-render.
            builder.AddContent(28, DisplayHelpers.FormatDuration(DateTime.UtcNow - lastIncident));
            builder.CloseElement();
            builder.AddContent(29, " — last incident ");
            builder.AddContent(30, DisplayHelpers.FormatLastSeen(lastIncident, Clock));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (TotalActiveIncidents == 0)
        {
            builder.AddMarkupContent(31,
                "<div class=\"d-flex align-items-center gap-2 mb-3 px-1\" style=\"font-size:var(--fs-sm); color:var(--success);\">" +
                "<i class=\"bi bi-shield-check\" aria-hidden=\"true\"></i><span>No incidents recorded</span></div>");
        }

        // The recent table is skipped when the recent list is empty, even if some incidents are
        // active.
        if (incidentsLoaded && recentIncidents.Count > 0)
        {
            builder.OpenRegion(32);
            RenderRecentIncidents(builder);
            builder.CloseRegion();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "row g-3");
        builder.AddAttribute(35, "aria-busy", sitesLoaded && personsLoaded ? null : "true");
        // Two site-panel skeletons hold the space while sites load; the site loop below draws
        // nothing yet because the list is still empty.
        if (!sitesLoaded)
        {
            builder.AddMarkupContent(36, "<div class=\"visually-hidden\" role=\"status\">Loading places…</div>");
            for (var i = 0; i < 2; i++)
                builder.AddMarkupContent(37, SitePanelSkeleton);
        }
        // Site frames use sequences from 100 and person frames from 200 within this same element,
        // and their keys are distinct tuples, so the two kinds never collide.
        foreach (var site in sites)
            RenderSite(builder, site);
        if (!personsLoaded)
        {
            // A single person skeleton with its own status text stands in until the persons
            // section loads.
            builder.AddMarkupContent(200, "<div class=\"visually-hidden\" role=\"status\">Loading people…</div>");
            builder.AddMarkupContent(201,
                "<div class=\"col-12 col-lg-6 d-flex\" aria-hidden=\"true\"><div class=\"panel w-100\">" +
                "<div class=\"d-flex align-items-center gap-3\">" +
                "<span class=\"skeleton flex-shrink-0\" style=\"width:38px; height:38px; border-radius:50%;\"></span>" +
                "<span class=\"skeleton skeleton-text\" style=\"width:45%;\"></span></div></div></div>");
        }
        foreach (var person in persons)
            RenderPerson(builder, person);
        builder.CloseElement();
    }

    /// <summary>
    /// A null tone gives neutral grey styling. Otherwise the tone names a CSS variable; "danger",
    /// for example, gives a border of var(--danger), an icon box mixed to 12% of that colour, and a
    /// value in var(--danger).
    /// </summary>
    private void StatTile(RenderTreeBuilder builder, int sequence, string href, string? tone,
        string icon, string label, int value)
    {
        var border = tone == null ? "var(--border-light)" : $"var(--{tone})";
        var iconStyle = tone == null
            ? "background:rgba(150,150,150,0.1); color:var(--text-faint);"
            : $"background:color-mix(in srgb, var(--{tone}) 12%, transparent); color:var(--{tone});";
        var valueColor = tone == null ? "var(--text-muted)" : $"var(--{tone})";

        // Wrapping the tile in a region numbered by the caller lets every tile reuse inner
        // sequences 0 to 15.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-xl-3");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "card-btn stat-card");
        builder.AddAttribute(5, "style", $"border:1.5px solid {border};");
        // The whole tile is a button that navigates to href, for example "sensors?status=Offline"
        // for the offline tile.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(href)));
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex align-items-center gap-3");
        builder.AddMarkupContent(9,
            $"<div class=\"stat-icon-box\" style=\"{iconStyle}\" aria-hidden=\"true\"><i class=\"bi {icon}\"></i></div>");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, $"<div class=\"stat-label\">{label}</div>");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "stat-value");
        builder.AddAttribute(14, "style", $"color:{valueColor};");
        builder.AddContent(15, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The title and the visually hidden suffix give the bare number a meaning on hover and for
    /// screen readers. The method is static and shared by site and person panels, which pass
    /// different CSS classes.
    /// </summary>
    private static void ActiveIncidentBadge(RenderTreeBuilder builder, int count, string cssClass)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", $"{count} active incident(s)");
        builder.AddMarkupContent(3, "<i class=\"bi bi-shield-exclamation me-1\" aria-hidden=\"true\"></i>");
        builder.AddContent(4, count);
        builder.AddMarkupContent(5, "<span class=\"visually-hidden\"> active incidents</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// The header count is the tenant's total of active incidents, not the number of rows; it reads
    /// "1 Active Incident" for 1 and "3 Active Incidents" for 3.
    /// </summary>
    private void RenderRecentIncidents(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel p-0 overflow-hidden mb-4");
        builder.AddAttribute(2, "style", "border-color:color-mix(in srgb, var(--warning) 40%, transparent);");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-items-center justify-content-between px-3 py-2");
        builder.AddAttribute(5, "style",
            "border-bottom:1px solid var(--border); background:color-mix(in srgb, var(--warning) 6%, transparent);");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex align-items-center gap-2");
        builder.AddMarkupContent(8, "<i class=\"bi bi-shield-exclamation\" style=\"color:var(--warning);\" aria-hidden=\"true\"></i>");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "style", "font-size:var(--fs-sm); font-weight:600; color:var(--warning);");
        builder.AddContent(11, $"{TotalActiveIncidents} Active Incident{(TotalActiveIncidents != 1 ? "s" : "")}");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12,
            "<a href=\"/incidents\" class=\"text-muted x-small\" style=\"text-decoration:none;\">View all <span aria-hidden=\"true\">→</span></a>");
        builder.CloseElement();
        builder.OpenElement(13, "table");
        builder.AddAttribute(14, "class", "data-table responsive mb-0");
        builder.AddAttribute(15, "style", "font-size:var(--fs-sm);");
        builder.OpenElement(16, "tbody");
        foreach (var inc in recentIncidents)
        {
            builder.OpenElement(17, "tr");
            builder.AddAttribute(18, "style", $"border-left: 3px solid {DisplayHelpers.SeverityColor(inc.Severity)};");
            // Keying rows by incident id keeps each row's identity when the list changes after a
            // resolve or a live reload.
            builder.SetKey(inc.Id);
            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "style", "width:2rem; padding:0.5rem 0.5rem 0.5rem 0.75rem;");
            builder.AddMarkupContent(21, inc.IsPersonIncident
                ? "<i class=\"bi bi-person-badge\" style=\"color:var(--text-muted);\" role=\"img\" aria-label=\"Person\"></i>"
                : "<i class=\"bi bi-building\" style=\"color:var(--text-muted);\" role=\"img\" aria-label=\"Place\"></i>");
            builder.CloseElement();
            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "data-label", "Source");
            builder.OpenElement(24, "a");
            // Person incidents link to people/{SourceId} and site incidents to places/{SourceId}.
            builder.AddAttribute(25, "href", $"/{(inc.IsPersonIncident ? "people" : "places")}/{inc.SourceId}");
            builder.AddAttribute(26, "style", "color:var(--text-primary); text-decoration:none; font-weight:500;");
            builder.AddContent(27, inc.SourceName);
            builder.CloseElement();
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "text-muted");
            builder.AddAttribute(30, "style", "margin-left:0.5rem;");
            builder.AddContent(31, inc.RuleName);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "data-label", "Severity");
            builder.AddAttribute(34, "style", "width:7rem;");
            builder.OpenComponent<SeverityBadge>(35);
            // The cast to nullable matches the parameter type SeverityBadge expects.
            builder.AddComponentParameter(36, "Incident", (IncidentSeverity?)inc.Severity);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(37, "td");
            builder.AddAttribute(38, "data-label", "Triggered");
            builder.AddAttribute(39, "class", "text-muted");
            builder.AddAttribute(40, "style", "width:7rem;");
            builder.AddContent(41, DisplayHelpers.FormatLastSeen(inc.TriggeredAt, Clock));
            builder.CloseElement();
            builder.OpenElement(42, "td");
            builder.AddAttribute(43, "style", "width:1%; white-space:nowrap; text-align:right; padding-right:0.75rem;");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "d-flex gap-1 justify-content-end");
            builder.OpenComponent<IconButton>(46);
            builder.AddComponentParameter(47, "Icon", "bi-check-lg");
            builder.AddComponentParameter(48, "Label", $"Resolve incident {inc.RuleName} at {inc.SourceName}");
            builder.AddComponentParameter(49, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveIncident(inc)));
            builder.CloseComponent();
            builder.OpenComponent<DetailsLink>(50);
            builder.AddComponentParameter(51, "Href", $"/incidents/{inc.Id}");
            builder.AddComponentParameter(52, "Label", $"View incident {inc.RuleName} at {inc.SourceName}");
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
    /// Builds one clickable site panel: a name with an optional active-incident badge, the
    /// last-seen time, the total sensor count, armed profiles, up to SensorsPerSite sensor cards
    /// and a "more" link.
    /// </summary>
    private void RenderSite(RenderTreeBuilder builder, Site site)
    {
        // Pick returns the sensors to show and the number left out; hiddenCount drives the "+N
        // more" link below.
        var (shown, hiddenCount) = DashboardSensors.Pick(site.Sensors, SensorsPerSite);
        var active = activeBySite.TryGetValue(site.Id, out var siteCount) ? siteCount : 0;
        // A site whose lookup is missing or empty gets null, which skips the armed block and
        // changes the header margin.
        var armed = armedBySite.TryGetValue(site.Id, out var profiles) && profiles.Count > 0 ? profiles : null;

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "col-12 col-lg-6 d-flex");
        // The tuple key keeps site panels distinct from person panels that share the same grid.
        builder.SetKey(("site", site.Id));
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "panel panel-link w-100");
        // A warning border marks any site with at least one active incident.
        builder.AddAttribute(104, "style", active > 0 ? "border-color:var(--warning);" : "");
        builder.AddAttribute(105, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"places/{site.Id}")));
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class",
            "d-flex align-items-center justify-content-between gap-2 " + (armed == null ? "mb-3" : "mb-2"));
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(110, "style", "min-width:0;");
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "panel-title");
        builder.AddAttribute(113, "style", "min-width:0; overflow:hidden;");
        builder.OpenComponent<TruncatedName>(114);
        builder.AddComponentParameter(115, "Text", site.Name);
        builder.AddComponentParameter(116, "Href", $"/places/{site.Id}");
        builder.CloseComponent();
        builder.CloseElement();
        if (active > 0)
        {
            builder.OpenRegion(117);
            ActiveIncidentBadge(builder, active, "status-badge badge-yellow flex-shrink-0");
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "d-flex align-items-center gap-2 flex-shrink-0");
        if (site.LastSeen() is { } lastSeen)
        {
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "text-muted x-small");
            builder.AddMarkupContent(122, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(123, DisplayHelpers.FormatLastSeen(lastSeen, Clock));
            builder.CloseElement();
        }
        builder.OpenElement(124, "span");
        builder.AddAttribute(125, "class", "count-badge");
        // Counts every sensor at the site, not only the ones shown.
        builder.AddContent(126, site.Sensors.Count);
        builder.AddContent(127, " sensors");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (armed != null)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "mb-3");
            builder.AddAttribute(130, "style", "min-width:0;");
            builder.OpenComponent<ArmedBadge>(131);
            builder.AddComponentParameter(132, "Profiles", armed);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "row g-2");
        // Stops clicks in the sensor grid from bubbling to the panel, so a sensor card or the
        // "more" link does not also trigger the panel's navigation.
        builder.AddEventStopPropagationAttribute(135, "onclick", true);
        foreach (var sensor in shown)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "col-6");
            builder.SetKey(sensor.Id);
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "card-btn sensor-mini-card");
            // The lambda captures this pass's sensor, so each card navigates to its own sensor
            // page.
            builder.AddAttribute(141, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"sensors/{sensor.Id}")));
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "d-flex align-items-center gap-2 mb-1");
            builder.AddAttribute(144, "style", "min-width:0;");
            builder.OpenElement(145, "span");
            builder.AddAttribute(146, "class", "sensor-dot " + DisplayHelpers.SensorStatusDot(sensor.Status));
            builder.AddAttribute(147, "aria-hidden", "true");
            builder.CloseElement();
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "visually-hidden");
            // Screen readers hear the status as text, because the coloured dot is aria-hidden.
            builder.AddContent(150, sensor.Status.ToString());
            builder.CloseElement();
            builder.OpenComponent<TruncatedName>(151);
            builder.AddComponentParameter(152, "Text", sensor.Name);
            builder.AddComponentParameter(153, "Class", "sensor-name");
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "d-flex align-items-center justify-content-between");
            builder.OpenElement(156, "span");
            builder.AddAttribute(157, "class", "sensor-type-label");
            builder.AddContent(158, SensorMeta.GetName(sensor.Type));
            builder.CloseElement();
            builder.OpenElement(159, "span");
            // The class is chosen from type, value, status and limits; the empty string is passed
            // as-is to SensorValueClass.
            builder.AddAttribute(160, "class", "sensor-value-sm " +
                DisplayHelpers.SensorValueClass(sensor.Type, sensor.CurrentValue, sensor.Status, "", sensor.HasLimits));
            builder.AddContent(161, FormatValue(sensor));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (hiddenCount > 0)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "col-12 d-flex align-items-center justify-content-between gap-2");
            builder.OpenElement(167, "a");
            builder.AddAttribute(168, "href", $"/places/{site.Id}");
            builder.AddAttribute(169, "class", "text-muted x-small");
            // One hidden sensor gives "+1 more sensor" and three give "+3 more sensors". The
            // visually hidden " at {site}" text keeps each link distinct for screen readers.
            builder.AddContent(170, $"+{hiddenCount} more sensor{(hiddenCount != 1 ? "s" : "")}");
            builder.OpenElement(171, "span");
            builder.AddAttribute(172, "class", "visually-hidden");
            builder.AddContent(173, " at " + site.Name);
            builder.CloseElement();
            builder.AddContent(174, " ");
            builder.AddMarkupContent(175, "<span aria-hidden=\"true\">→</span>");
            builder.CloseElement();
            builder.OpenComponent<SensorStatusPills>(176);
            // The pills receive every sensor of the site, not just the hidden ones.
            builder.AddComponentParameter(177, "Sensors", site.Sensors);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The whole person card is one button that opens the person's page; it shows an incident
    /// badge, status, last contact time and, when known, the last coordinates.
    /// </summary>
    private void RenderPerson(RenderTreeBuilder builder, Person person)
    {
        var active = activeByPerson.TryGetValue(person.Id, out var personCount) ? personCount : 0;

        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "col-12 col-lg-6 d-flex");
        builder.SetKey(("person", person.Id));
        builder.OpenElement(212, "button");
        builder.AddAttribute(213, "type", "button");
        builder.AddAttribute(214, "class", "card-btn panel panel-link w-100");
        builder.AddAttribute(215, "style", active > 0 ? "border-color:var(--warning);" : "");
        builder.AddAttribute(216, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"people/{person.Id}")));
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "d-flex align-items-center gap-3");
        builder.AddMarkupContent(219,
            "<div aria-hidden=\"true\" style=\"width:38px; height:38px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border); " +
            "display:flex; align-items:center; justify-content:center; flex-shrink:0;\">" +
            "<i class=\"bi bi-person-fill\" style=\"font-size:1.1rem; color:var(--text-muted);\"></i></div>");
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "flex-grow-1");
        builder.OpenElement(222, "div");
        builder.AddAttribute(223, "class", "panel-title");
        builder.AddContent(224, person.Name);
        builder.CloseElement();
        // The description line is omitted when it is null or empty.
        if (!string.IsNullOrEmpty(person.Description))
        {
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "text-muted x-small");
            builder.AddContent(227, person.Description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "d-flex flex-column align-items-end gap-1");
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "d-flex align-items-center gap-1");
        if (active > 0)
        {
            builder.OpenRegion(232);
            ActiveIncidentBadge(builder, active, "status-badge badge-yellow");
            builder.CloseRegion();
        }
        builder.OpenComponent<StatusBadge>(233);
        builder.AddComponentParameter(234, "Person", (PersonStatus?)person.Status);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(235, "span");
        builder.AddAttribute(236, "class", "x-small text-muted");
        builder.AddMarkupContent(237, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
        builder.AddContent(238, DisplayHelpers.FormatLastContact(person, Clock));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Coordinates appear only when both latitude and longitude have values.
        if (person.LastLatitude is { } latitude && person.LastLongitude is { } longitude)
        {
            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "text-muted x-small mt-2");
            builder.AddAttribute(241, "style", "border-top:1px solid var(--border); padding-top:0.5rem;");
            builder.AddMarkupContent(242, "<i class=\"bi bi-geo-alt me-1\" aria-hidden=\"true\"></i>");
            // "F5" gives five decimals, so 51.5 prints as 51.50000; the decimal separator follows
            // the current culture.
            builder.AddContent(243, latitude.ToString("F5"));
            builder.AddContent(244, ", ");
            builder.AddContent(245, longitude.ToString("F5"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Exists so the page can carry its render mode as a class attribute; it always returns
    /// InteractiveServer.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
