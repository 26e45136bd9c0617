/*
 * Shows one person's detail page as an interactive server component with hand-written render-tree
 * code. After the first interactive render it reads the tenant from the user's claims and
 * subscribes to person, incident and reconnect signals. It then loads data in stages through a
 * shared SectionLoader: the person first, then the pulse sensor alongside the incidents, then
 * readings and counts in parallel. Each stage writes into fields and sets a loaded flag that
 * switches skeletons to content. Update signals only set int flags and ask LiveRefresh for a pass,
 * and RefreshLive reloads just the flagged sections. Edits, pulse settings, token rotation and
 * deletion are each checked again through TenantAccess before they reach SensorDataService.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using static Cyrerix.Models.DisplayHelpers;

namespace Cyrerix.Components.Pages;

/// <summary>
/// The int route constraint means only numeric ids reach this component; any other path under
/// /people does not match this route.
/// </summary>
[Authorize]
[Route("/people/{Id:int}")]
[PersonDetail.InteractiveServerRenderMode]
public class PersonDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Null both before the first load and when the lookup found nothing; personLoaded tells these
    /// two cases apart for rendering and breadcrumbs.
    /// </summary>
    private Person? person;
    /// <summary>
    /// Each loaded flag is set by the last callback of its SectionLoader section. Rendering shows a
    /// skeleton for that section until its flag turns true.
    /// </summary>
    private bool personLoaded;
    private bool sensorLoaded;
    private bool readingsLoaded;
    private bool countsLoaded;
    private bool incidentsLoaded;
    /// <summary>
    /// Holds three counters from GetSensorReadingCountsAsync; only total is read, to decide whether
    /// the events table shows the "Showing X of Y" footer.
    /// </summary>
    private (int person, int tracker, int total) counts;
    private EventStats? eventStats;
    private int tenantId;
    /// <summary>
    /// Null when the person has no pulse sensor; readings and counts then load as empty or zero
    /// instead of querying.
    /// </summary>
    private SensorDataService.PersonPulseSensor? pulseSensor;
    /// <summary>
    /// Assigned in OnInitialized, which runs before any other member here uses it, hence the
    /// default! initializer.
    /// </summary>
    private SectionLoader sections = default!;
    /// <summary>
    /// These are int rather than bool because Interlocked.Exchange in RefreshLive needs an int to
    /// read and clear the flag in one atomic step. The value 1 means a refresh is pending.
    /// </summary>
    private int _livePerson;
    private int _liveIncidents;
    /// <summary>
    /// Counts incidents with IsRead false in the last incidents load. It picks the Incidents tab
    /// badge value and its accent style, and decides whether SwitchTab marks them read.
    /// </summary>
    private int unreadIncidentCount;
    private bool showEditModal;
    private bool showValidation;
    private bool showDeleteConfirm;
    private string? editError;
    /// <summary>
    /// Set once after the first render from TenantAccess and used only to show or enable editing
    /// controls. Each edit action re-checks with RequireEditAsync.
    /// </summary>
    private bool canEdit;
    /// <summary>
    /// Null until the first interactive render creates it, so the signal handlers and Dispose use
    /// the null-conditional operator.
    /// </summary>
    private LiveRefresh? _live;
    private bool showRotateToken;
    private bool rotatingToken;
    private List<SensorReading> readings = [];

    /// <summary>
    /// Bound from the route. The loaders copy it into a local before starting async work, so each
    /// fetch uses the value from when it started.
    /// </summary>
    [Parameter] public int Id { get; set; }

    [Inject] private ILogger<PersonDetail> Log { get; set; } = default!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = default!;
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = default!;

    /// <summary>
    /// Maps a reading Id to its normalized event id. Readings without an entry render as plain rows
    /// with no link and no tabindex.
    /// </summary>
    private Dictionary<int, int> readingNormalizedIds = [];
    private bool showLocation = true;
    /// <summary>
    /// Compared against the tab labels in RenderTabBar and BuildRenderTree; a value that matches no
    /// label renders no tab body.
    /// </summary>
    private string activeTab = "Events";

    private List<Incident> personIncidents = [];
    private List<IncidentListEntry> _incidentEntries = [];

    // Edit modal
    private string editName = "";
    private string editDescription = "";

    private List<PersonMap.MapPoint> _mapPoints = [];
    /// <summary>
    /// Replaces _mapPoints only when the new points differ element by element. When readings reload
    /// with the same positions, PersonMap receives the same list instance as before.
    /// </summary>
    private void UpdateMapPoints()
    {
        var _new = PersonMap.PointsFrom(readings);
        if (!_new.SequenceEqual(_mapPoints)) _mapPoints = _new;
    }

    /// <summary>
    /// Prefers the pulse sensor's token and falls back to the person's own token when no sensor
    /// exists. The null-forgiving operator relies on callers only rendering it when person is
    /// loaded.
    /// </summary>
    private Guid PulseToken => pulseSensor?.Token ?? person!.Token;

    /// <summary>
    /// The last crumb shows the person's name once loaded, "Not Found" after a load that returned
    /// null, and "Person" while still loading.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => person != null
        ? new() { new("Dashboard", "/"), new("People", "/people"), new(person.Name) }
        : new() { new("Dashboard", "/"), new("People", "/people"), new(personLoaded ? "Not Found" : "Person") };

    /// <summary>
    /// The SectionLoader gets a dispatcher that runs each action on the component's synchronization
    /// context via InvokeAsync and then re-renders. It also gets an error sink that routes section
    /// failures to UiErrors together with the section name.
    /// </summary>
    protected override void OnInitialized()
        => sections = new SectionLoader(nameof(PersonDetail), Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            (ex, w) => UiErrors.Report(ex, w));

    /// <summary>
    /// Runs only on the first render. With interactive server rendering, OnAfterRenderAsync does
    /// not run during prerendering, so the data and the subscriptions are set up only on the live
    /// circuit.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tid = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric tenant_id claim gives 0, and that value is passed on to every
        // tenant-scoped query below.
        tenantId = int.TryParse(tid, out var t) ? t : 0;
        canEdit = await Access.CanEditAsync();

        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));
        // Subscribing before LoadAll means a signal that arrives during the first load still sets
        // a flag and requests a follow-up refresh.
        PersonUpdateService.PersonUpdated += HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged += HandleIncidentsChanged;
        ReconnectNotifier.OnReconnected += HandleReconnect;

        await LoadAll();
    }

    /// <summary>
    /// The first callback fetches, the second stores the result in person, and the third marks the
    /// section loaded. Id and tenantId are captured as locals so that a later parameter change
    /// cannot alter a fetch already in flight.
    /// </summary>
    private Task LoadPerson()
    {
        var id = Id;
        var tid = tenantId;
        return sections.Section("person",
            () => DataService.GetPersonAsync(id, tid), p => person = p, () => personLoaded = true);
    }

    /// <summary>
    /// Begin starts a new load pass on the shared loader. If the person comes back null, the method
    /// stops, and the not-found branch of the render never reads the other sections.
    /// </summary>
    private async Task LoadAll()
    {
        sections.Begin();
        await LoadPerson();
        if (person == null) return;

        // Readings and counts need the person's pulse sensor, so it loads before
        // them; incidents start right away and the rest then runs in parallel.
        var id = Id;
        var tid = tenantId;
        // Started without awaiting, so the incidents query overlaps with the sensor lookup. It is
        // awaited later together with readings and counts.
        var incidents = LoadIncidents();
        await sections.Section("tracker",
            () => DataService.GetPersonPulseSensorAsync(id, tid),
            s => pulseSensor = s, () => sensorLoaded = true);
        // Readings and counts are created only after the sensor section has finished, because both
        // read pulseSensor when they are called.
        await sections.WhenAll(LoadReadings(), LoadCounts(), incidents);
        sections.LogSummary("loaded", id);
    }

    /// <summary>
    /// Takes the sensor id when called. Without a sensor it yields an empty readings list and an
    /// empty id map, and the loaded flag is still set. Page 1 with size 50 limits the table and the
    /// map to the first 50 readings returned.
    /// </summary>
    private Task LoadReadings()
    {
        var sensorId = pulseSensor?.Id;
        return sections.Section("events", async () => sensorId is { } sid
                ? await DataService.GetSensorReadingsPageAsync(sid, 1, 50)
                : ([], []),
            r => { readings = r.Readings; readingNormalizedIds = r.NormalizedIds; UpdateMapPoints(); },
            () => readingsLoaded = true);
    }

    /// <summary>
    /// With a sensor, the count query and the stats query run one after the other inside one
    /// section. Without a sensor, zero counts and an all-zero EventStats are applied, so the
    /// overview and footer render as empty.
    /// </summary>
    private Task LoadCounts()
    {
        var sensorId = pulseSensor?.Id;
        return sections.Section("counts",
            async () => sensorId is { } sid
                ? (count: await DataService.GetSensorReadingCountsAsync(sid), stats: await DataService.GetSensorEventStatsAsync(sid))
                : (count: (person: 0, tracker: 0, total: 0), stats: new EventStats(0, 0, 0, 0, 0, 0)),
            c => { counts = c.count; eventStats = c.stats; },
            () => countsLoaded = true);
    }

    /// <summary>
    /// Fetches up to 100 incidents. It derives the unread count and builds list entries labelled
    /// with the person's name, or an empty label if person is not loaded at that moment.
    /// </summary>
    private Task LoadIncidents()
    {
        var id = Id;
        var tid = tenantId;
        return sections.Section("incidents",
            () => DataService.GetPersonIncidentsAsync(id, 100, tid),
            list =>
            {
                personIncidents = list;
                unreadIncidentCount = list.Count(i => !i.IsRead);
                // During RefreshLive this runs in parallel with LoadPerson, so the name used here
                // can be the value from before that person reload finishes.
                _incidentEntries = list.Select(i => IncidentListEntry.From(i, person?.Name ?? "")).ToList();
            },
            () => incidentsLoaded = true);
    }

    /// <summary>
    /// The tab switches at once. Opening Incidents while unread ones exist marks them read, then
    /// reloads them so the unread count and badge update. For example, 5 incidents with 2 unread
    /// show badge "2" before and "5" after.
    /// </summary>
    private async Task SwitchTab(string tab)
    {
        activeTab = tab;

        if (tab == "Incidents" && unreadIncidentCount > 0)
        {
            await DataService.MarkPersonIncidentsReadAsync(Id);
            await LoadIncidents();
        }
    }

    /// <summary>
    /// Called after a toggle or threshold binder has already written the new value into person. A
    /// failed edit check therefore reloads the person to drop that local change rather than leaving
    /// it on screen.
    /// </summary>
    private async Task SavePulseSettings()
    {
        if (!await Access.RequireEditAsync("PersonDetail.SavePulseSettings"))
        {
            await LoadPerson();
            return;
        }
        if (person == null) return;
        // Normalizes dependent settings before saving. For example, PulseEnabled false with
        // MonitorUptime true and a threshold of 15 is saved as MonitorUptime false and threshold
        // null.
        if (!person.PulseEnabled)
        {
            person.MonitorUptime = false;
            person.UptimeThresholdMinutes = null;
        }
        if (!person.MonitorUptime) person.UptimeThresholdMinutes = null;

        await DataService.UpdatePersonAsync(person);
        UiErrors.Notify("Pulse settings saved");
    }

    // Clickable-row keyboard handling: Enter/Space activate the row.
    private static void RowKey(KeyboardEventArgs e, Action go)
    {
        // Space arrives as the key value " ", so both checks are needed to activate a focused row
        // like a click.
        if (e.Key == "Enter" || e.Key == " ") go();
    }

    // Live propagation across open tabs/users in the same workspace: another
    // session's edit refreshes this page in place.
    private Task HandlePersonUpdated(int tid, int personId)
    {
        if (tid != tenantId || personId != Id) return Task.CompletedTask;
        Volatile.Write(ref _livePerson, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reacts to any incident change in the tenant, not just this person's, because the signal
    /// carries only the tenant id.
    /// </summary>
    private Task HandleIncidentsChanged(int tid)
    {
        if (tid != tenantId) return Task.CompletedTask;
        Volatile.Write(ref _liveIncidents, 1);
        _live?.Request();
        return Task.CompletedTask;
    }

    // Coalesced refresh of exactly what an update signal touched.
    private async Task RefreshLive()
    {
        var refreshPerson = Interlocked.Exchange(ref _livePerson, 0) == 1;
        var refreshIncidents = Interlocked.Exchange(ref _liveIncidents, 0) == 1;
        sections.Begin();

        var work = new List<Task>();
        // A person update reloads readings and counts against the pulseSensor already held; the
        // sensor itself is not fetched again here.
        if (refreshPerson)
        {
            work.Add(LoadPerson());
            work.Add(LoadReadings());
            work.Add(LoadCounts());
        }
        if (refreshIncidents) work.Add(LoadIncidents());

        // If neither flag was set, the array is empty and no section reloads.
        await sections.WhenAll(work.ToArray());
    }

    // Reconnect recovery: live signals sent while the circuit was down are lost,
    // reload the whole page (async void, must not throw).
    private async void HandleReconnect()
    {
        try { await LoadAll(); }
        catch (Exception ex) { UiErrors.Report(ex, "Refresh after reconnect"); }
    }

    /// <summary>
    /// Removes every handler this component added, so the services' events no longer call into it.
    /// Removing a handler that was never added has no effect, which covers disposal before the
    /// first render finished.
    /// </summary>
    public void Dispose()
    {
        PersonUpdateService.PersonUpdated -= HandlePersonUpdated;
        IncidentUpdates.IncidentsChanged -= HandleIncidentsChanged;
        _live?.Dispose();
        ReconnectNotifier.OnReconnected -= HandleReconnect;
        sections.Dispose();
    }

    /// <summary>
    /// Ignored for users without edit rights. It resets validation and error state so a previous
    /// failed attempt does not show again.
    /// </summary>
    private void ShowEditModal()
    {
        if (!canEdit) return;
        editName = person?.Name ?? "";
        editDescription = person?.Description ?? "";
        showValidation = false;
        editError = null;
        showEditModal = true;
    }

    private void CloseEditModal()
    {
        showEditModal = false;
        showValidation = false;
        editError = null;
    }

    /// <summary>
    /// showValidation is set before the blank-name check so the modal shows "Name is required"
    /// after a save with an empty name. The name is trimmed, and a blank description is stored as
    /// null. A thrown exception keeps the modal open and shows its message.
    /// </summary>
    private async Task SaveEdit()
    {
        if (!await Access.RequireEditAsync("PersonDetail.SaveEdit")) return;
        showValidation = true;
        editError = null;
        if (string.IsNullOrWhiteSpace(editName)) return;
        try
        {
            person!.Name = editName.Trim();
            person.Description = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
            await DataService.UpdatePersonAsync(person);
            CloseEditModal();
            UiErrors.Notify("Person updated");
        }
        catch (Exception ex) { editError = $"Failed to save: {ex.Message}"; }
    }

    /// <summary>
    /// After rotating, both the person and the pulse sensor are fetched again, so PulseToken and
    /// the QR code show the new token. If the refetched person is null, the old token is kept. The
    /// finally block closes the dialog and clears the busy state whether or not rotation succeeded.
    /// </summary>
    private async Task RotateTokenAsync()
    {
        if (!await Access.RequireEditAsync("PersonDetail.RotateToken")) { showRotateToken = false; return; }
        if (person == null) return;
        rotatingToken = true;
        try
        {
            await DataService.RotatePersonTokenAsync(Id, tenantId);
            var fresh = await DataService.GetPersonAsync(Id, tenantId);
            person.Token = fresh?.Token ?? person.Token;
            pulseSensor = await DataService.GetPersonPulseSensorAsync(Id, tenantId);
            UiErrors.Notify("New Pulse token generated: pair the app again");
        }
        catch (UnauthorizedAccessException ex) { UiErrors.Error(ex.Message); }
        finally { rotatingToken = false; showRotateToken = false; }
    }

    private bool isDeleting;
    /// <summary>
    /// isDeleting drives the dialog's Busy state. If DeletePersonAsync throws, finally still clears
    /// it, the exception leaves the method, and the notification and navigation are skipped.
    /// </summary>
    private async Task DoDelete()
    {
        if (!await Access.RequireEditAsync("PersonDetail.DoDelete")) return;
        isDeleting = true;
        try { await DataService.DeletePersonAsync(Id, tenantId); }
        finally { isDeleting = false; }
        UiErrors.Notify("Person deleted");
        // Navigating without forceLoad stays inside the current circuit instead of reloading the
        // browser page.
        Nav.NavigateTo("/people", forceLoad: false);
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PersonUpdateService PersonUpdateService { get; set; } = default!;
    [Inject] private IWebHostEnvironment HostEnvironment { get; set; } = default!;
    [Inject] private IConfiguration Configuration { get; set; } = default!;
    [Inject] private TenantAccess Access { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private SensorDataService DataService { get; set; } = default!;

    /// <summary>
    /// Builds the pulse activation URL from the configured public address. If PublicUrl.Build
    /// returns null, the relative path is resolved against the app's base URI. The token is a Guid,
    /// so it needs no escaping in the query string.
    /// </summary>
    private string GetPulseQrSvg(Guid token)
    {
        var url = PublicUrl.Build(Configuration, HostEnvironment, Nav, $"pulse?token={token}")
            ?? Nav.ToAbsoluteUri($"pulse?token={token}").ToString();
        using var generator = new QRCoder.QRCodeGenerator();
        // Error-correction level M lets a QR code be read with roughly 15 percent of it damaged;
        // GetGraphic(4) draws each module four pixels wide.
        using var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCoder.SvgQRCode(data);
        return qr.GetGraphic(4);
    }

    /// <summary>
    /// Maps an event type to a Bootstrap Icons class; types without a case get a plain dot.
    /// </summary>
    private string EventTypeIcon(PersonEventType t) => t switch
    {
        PersonEventType.Movement => "bi-person-walking",
        PersonEventType.PanicAlarm => "bi-exclamation-triangle-fill",
        PersonEventType.Keepalive => "bi-heart-pulse",
        _ => "bi-dot"
    };

    /// <summary>
    /// Returns inline CSS appended to the cell style; types without a case add nothing.
    /// </summary>
    private string EventTypeColor(PersonEventType t) => t switch
    {
        PersonEventType.PanicAlarm => "color:var(--danger);",
        PersonEventType.Keepalive => "color:var(--success);",
        _ => ""
    };

    /// <summary>
    /// The path has no leading slash, so NavigationManager resolves it against the app's base URI.
    /// A null id does nothing, which lets rows without a normalized event keep their handlers
    /// harmlessly.
    /// </summary>
    private void NavigateToNormalizedEvent(int? nid)
    {
        if (nid is not null)
            Nav.NavigateTo($"events/n/{nid.Value}", forceLoad: false);
    }

    /// <summary>
    /// A single static instance is reused for every parse; property names in the stored JSON are
    /// matched regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions DeviceInfoJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Malformed JSON gives null, so the device section is simply not rendered.
    /// </summary>
    private static PulseDeviceInfo? ParseDeviceInfo(string json)
    {
        try { return JsonSerializer.Deserialize<PulseDeviceInfo>(json, DeviceInfoJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Creates a change handler that converts the browser value to T with the given culture, writes
    /// it through set, and then saves. The current value is passed so the binder can format it.
    /// </summary>
    private EventCallback<ChangeEventArgs> BindAndSave<T>(Action<T> set, T current, CultureInfo? culture = null)
        => EventCallback.Factory.CreateBinder<T>(this, async value => { set(value); await SavePulseSettings(); }, current, culture);

    /// <summary>
    /// Renders one of three states: a skeleton while the person is loading, a not-found panel when
    /// the load returned null, and the full page otherwise. Sequence numbers are fixed literals per
    /// source position, which lets the diff match elements between renders; the ranges differ per
    /// branch and per helper so no two positions share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Person — Cyrerix")));
        builder.CloseComponent();

        if (!personLoaded)
        {
            RenderCrumbs(builder, 3);
            builder.AddMarkupContent(5, "\n");
            builder.AddMarkupContent(6,
                "<div role=\"status\" aria-busy=\"true\"><span class=\"visually-hidden\">Loading…</span>\n" +
                "<div class=\"d-flex align-items-center gap-3 mb-4\" aria-hidden=\"true\"><span class=\"skeleton\" style=\"width:42px; height:42px; border-radius:50%;\"></span>\n" +
                "<div class=\"flex-grow-1\"><span class=\"skeleton\" style=\"width:30%; height:1.5rem; margin-bottom:0.5rem;\"></span>\n" +
                "<span class=\"skeleton skeleton-text\" style=\"width:20%;\"></span></div></div>\n" +
                "<div class=\"row g-3 mb-4\" aria-hidden=\"true\"><div class=\"col-12 col-lg-7\"><span class=\"skeleton\" style=\"width:100%; height:6rem;\"></span></div>\n" +
                "<div class=\"col-12 col-lg-5\"><span class=\"skeleton\" style=\"width:100%; height:6rem;\"></span></div></div></div>");
        }
        else if (person == null)
        {
            RenderCrumbs(builder, 7);
            builder.AddMarkupContent(9, "\n");
            builder.AddMarkupContent(10,
                "<div class=\"panel text-center py-5\"><i class=\"bi bi-person-x\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\n" +
                "<h4 class=\"panel-title mb-1\">Person not found</h4>\n" +
                "<p class=\"text-muted small mb-3\">This person may have been deleted or you don't have access.</p>\n" +
                "<a href=\"/people\" class=\"btn-accent\" style=\"text-decoration:none;\">Back to People</a></div>");
        }
        else
        {
            var p = person;
            RenderCrumbs(builder, 11);
            RenderHeader(builder, p);

            builder.OpenComponent<EventOverview>(48);
            // Stats stays null until counts have loaded, which keeps the overview on its own empty
            // or loading display.
            builder.AddComponentParameter(49, "Stats", countsLoaded ? eventStats : null);
            builder.AddComponentParameter(50, "EmptyHint", "Events will appear once this person starts reporting.");
            builder.CloseComponent();

            RenderLocationPanel(builder, p);
            RenderTabBar(builder);

            if (activeTab == "Events") RenderEventsTab(builder);
            if (activeTab == "Map") RenderMapTab(builder);
            if (activeTab == "Pulse") RenderPulseTab(builder, p);
            if (activeTab == "Rules")
            {
                builder.AddMarkupContent(314,
                    "<div class=\"panel text-center py-5\"><i class=\"bi bi-funnel\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\n" +
                    "<div class=\"panel-title mb-1\">Rules are managed tenant-wide</div>\n" +
                    "<p class=\"text-muted small mb-3\">Use the visual rule builder to create conditions that target person events from this or all persons.</p>\n" +
                    "<a href=\"/rules\" class=\"btn-accent\" style=\"text-decoration:none; display:inline-flex; align-items:center;\"><i class=\"bi bi-funnel me-1\" aria-hidden=\"true\"></i>Manage Rules\n</a></div>");
            }
            if (activeTab == "Incidents")
            {
                builder.OpenComponent<IncidentsTable>(315);
                builder.AddComponentParameter(316, "Items", (IReadOnlyList<IncidentListEntry>)_incidentEntries);
                builder.AddComponentParameter(317, "TenantId", tenantId);
                builder.AddComponentParameter(318, "ShowSource", false);
                builder.AddComponentParameter(319, "IsLoading", !incidentsLoaded);
                builder.AddComponentParameter(320, "EmptyTitle", "No incidents yet");
                builder.AddComponentParameter(321, "EmptyText", "Incidents appear here when this person's events match a rule.");
                // Lets the table ask for a fresh incidents load after it changes an incident.
                builder.AddComponentParameter(322, "OnChanged", EventCallback.Factory.Create(this, LoadIncidents));
                builder.CloseComponent();
            }
        }

        // The dialogs render after the page branches, so they overlay whichever state is shown.
        // Rotate and delete additionally require a loaded person, since their text and actions use
        // it.
        if (showEditModal) RenderEditModal(builder);
        if (showRotateToken && person != null) RenderRotateTokenDialog(builder);
        if (showDeleteConfirm && person != null) RenderDeleteDialog(builder);
    }

    /// <summary>
    /// Takes a starting sequence because the breadcrumb is emitted from three different branches
    /// (3, 7 and 11), and it uses that number and the one after it.
    /// </summary>
    private void RenderCrumbs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<Breadcrumb>(sequence);
        builder.AddComponentParameter(sequence + 1, "Items", Crumbs);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequences 13 through 47. The back button calls the browser's history.back through JS
    /// without awaiting it. Settings and delete buttons appear only for editors, and delete only
    /// opens the confirmation dialog.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, Person p)
    {
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex align-items-center gap-3 mb-4");

        builder.OpenComponent<IconButton>(15);
        builder.AddComponentParameter(16, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(17, "Label", "Back");
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ = JS.InvokeVoidAsync("history.back"); }));
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n");
        builder.AddMarkupContent(20,
            "<div aria-hidden=\"true\" style=\"width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border);\n" +
            "display:flex; align-items:center; justify-content:center; flex-shrink:0;\"><i class=\"bi bi-person-fill\" style=\"font-size:1.3rem; color:var(--text-muted);\"></i></div>\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex-grow-1");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(25, "h4");
        builder.AddAttribute(26, "class", "page-title mb-0");
        builder.AddContent(27, p.Name);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenComponent<StatusBadge>(29);
        builder.AddComponentParameter(30, "Person", (PersonStatus?)p.Status);
        builder.CloseComponent();
        builder.CloseElement();
        // The description paragraph is left out entirely when empty, so the header layout does not
        // reserve a blank line.
        if (!string.IsNullOrEmpty(p.Description))
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "text-muted small mb-0");
            builder.AddAttribute(33, "style", "line-height:1.4;");
            builder.AddContent(34, p.Description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "d-flex gap-2");
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(38);
            builder.AddComponentParameter(39, "Icon", "bi-gear");
            builder.AddComponentParameter(40, "Label", "Person settings");
            builder.AddComponentParameter(41, "Href", $"/people/{Id}/settings");
            builder.CloseComponent();
            builder.AddMarkupContent(42, "\n");
            builder.OpenComponent<IconButton>(43);
            builder.AddComponentParameter(44, "Icon", "bi-trash");
            builder.AddComponentParameter(45, "Label", "Delete " + p.Name);
            builder.AddComponentParameter(46, "Danger", true);
            builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteConfirm = true; }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A collapsible panel whose button flips showLocation and reports the state through
    /// aria-expanded. It shows coordinates only when both latitude and longitude are present, and
    /// otherwise shows a no-location message.
    /// </summary>
    private void RenderLocationPanel(RenderTreeBuilder builder, Person p)
    {
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "panel mb-4");

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "class", "d-flex align-items-center justify-content-between w-100 mb-0");
        builder.AddAttribute(56, "style", "background:none; border:none; padding:0; cursor:pointer; color:inherit;");
        builder.AddAttribute(57, "aria-expanded", showLocation ? "true" : "false");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showLocation = !showLocation; }));
        builder.AddMarkupContent(59, "<span class=\"text-muted small fw-semibold\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Last Known Location</span>\n");
        builder.OpenElement(60, "i");
        builder.AddAttribute(61, "class", "bi " + (showLocation ? "bi-chevron-up" : "bi-chevron-down"));
        builder.AddAttribute(62, "style", "font-size:var(--fs-sm); color:var(--text-muted);");
        builder.AddAttribute(63, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();

        if (showLocation)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mt-3");
            if (p.LastLatitude.HasValue && p.LastLongitude.HasValue)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "d-flex align-items-center gap-2 mb-2");
                builder.AddMarkupContent(68, "<i class=\"bi bi-geo-alt-fill\" style=\"color:var(--text-primary); font-size:1.1rem;\" aria-hidden=\"true\"></i>\n");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "style", "font-family:var(--font-mono); font-size:var(--fs-base);");
                // F6 shows six decimal places, for example 52.370216, 4.895168, while the events
                // table below uses F5.
                builder.AddContent(71, p.LastLatitude.Value.ToString("F6"));
                builder.AddContent(72, ", ");
                builder.AddContent(73, p.LastLongitude.Value.ToString("F6"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n");

                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "text-muted x-small mb-3");
                builder.AddMarkupContent(77, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>Last seen ");
                builder.OpenElement(78, "time");
                builder.AddContent(79, Timestamp(p.LastSeen, Clock));
                builder.CloseElement();
                builder.CloseElement();

                // Until readings load, a skeleton holds the map's space. After loading with no GPS
                // points, nothing is rendered below the last-seen line.
                if (!readingsLoaded)
                {
                    builder.OpenComponent<SkeletonBlock>(80);
                    builder.AddComponentParameter(81, "Height", "260px");
                    builder.AddComponentParameter(82, "Label", "Loading map…");
                    builder.CloseComponent();
                }
                else if (_mapPoints.Count > 0)
                {
                    builder.OpenComponent<PersonMap>(83);
                    builder.AddComponentParameter(84, "Points", _mapPoints);
                    builder.AddComponentParameter(85, "Height", "260px");
                    builder.CloseComponent();
                }
            }
            else
            {
                builder.AddMarkupContent(86,
                    "<div class=\"text-center py-2\"><i class=\"bi bi-geo-alt\" style=\"font-size:1.8rem; color:var(--text-muted); display:block; margin-bottom:0.5rem;\" aria-hidden=\"true\"></i>\n" +
                    "<div class=\"panel-title mb-1\" style=\"font-size:var(--fs-base);\">No location data</div>\n" +
                    "<p class=\"text-muted small mb-0\">GPS coordinates will appear once this person submits an event with location.</p></div>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the tab strip from a fixed label list; the labels double as activeTab values. The Add
    /// Rule link appears at the right only on the Rules tab for editors.
    /// </summary>
    private void RenderTabBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "d-flex align-items-end justify-content-between mb-4");
        builder.AddAttribute(89, "style", "border-bottom:1px solid var(--border);");

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "tab-scroll");
        builder.AddAttribute(92, "role", "tablist");
        builder.AddAttribute(93, "aria-label", "Person sections");

        // Before incidents load, the badge is "0", which hides it. After loading, it shows the
        // unread count if any, else the total. For example, 5 incidents with 2 unread shows "2"
        // with the accent style.
        var incidentBadge = !incidentsLoaded ? "0"
            : unreadIncidentCount > 0 ? unreadIncidentCount.ToString() : personIncidents.Count.ToString();
        var tabs = new (string Label, string Icon, string Badge)[]
        {
            ("Events", "bi-activity", readingsLoaded ? readings.Count.ToString() : "0"),
            ("Map", "bi-map", _mapPoints.Count > 0 ? _mapPoints.Count.ToString() : ""),
            ("Pulse", "bi-heart-pulse", ""),
            ("Rules", "bi-funnel", ""),
            ("Incidents", "bi-exclamation-circle", incidentBadge),
        };

        // Each iteration gets its own label variable, so every button's click handler switches to
        // its own tab.
        foreach (var (label, icon, badge) in tabs)
        {
            var active = activeTab == label;
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "role", "tab");
            builder.AddAttribute(97, "aria-selected", active ? "true" : "false");
            builder.AddAttribute(98, "class", "tab-btn " + (active ? "active" : ""));
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(label)));
            builder.OpenElement(100, "i");
            builder.AddAttribute(101, "class", "bi " + icon + " me-1");
            builder.AddAttribute(102, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(103, label);
            // A badge is omitted only when its text is exactly "0".
            if (badge != "0")
            {
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "tab-badge " + (label == "Incidents" && unreadIncidentCount > 0 ? "tab-badge-accent" : ""));
                builder.AddContent(106, badge);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "pb-2");
        if (activeTab == "Rules" && canEdit)
        {
            builder.AddMarkupContent(110,
                "<a href=\"/rules/new\" class=\"btn-accent\" style=\"font-size:var(--fs-sm); padding:0.35rem 0.75rem; text-decoration:none; display:inline-flex; align-items:center;\"><i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add Rule\n</a>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// When readings are loaded and empty, it shows an empty state instead of a table. Otherwise it
    /// renders the table, with skeleton rows while loading; readings is still empty then, so no
    /// data rows follow.
    /// </summary>
    private void RenderEventsTab(RenderTreeBuilder builder)
    {
        if (readingsLoaded && readings.Count == 0)
        {
            builder.AddMarkupContent(111,
                "<div class=\"panel text-center py-5\"><i class=\"bi bi-activity\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\n" +
                "<div class=\"panel-title mb-1\">No events yet</div>\n" +
                "<p class=\"text-muted small mb-0\">Use the integration token above to start submitting events.</p></div>");
            return;
        }

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(114, "table");
        builder.AddAttribute(115, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(116, "<thead><tr><th>Timestamp</th><th>Event Type</th><th>Location</th><th><span class=\"visually-hidden\">Actions</span></th></tr></thead>\n");
        builder.OpenElement(117, "tbody");

        if (!readingsLoaded)
        {
            builder.OpenComponent<SkeletonRows>(118);
            builder.AddComponentParameter(119, "Columns", 4);
            builder.CloseComponent();
        }

        foreach (var reading in readings)
        {
            var type = PersonMap.EventTypeFromValue(reading.Value);
            // Readings without a normalized id still get click and key handlers, but
            // NavigateToNormalizedEvent ignores a null id. A null value for class or tabindex
            // leaves that attribute off the row.
            int? nid = readingNormalizedIds.TryGetValue(reading.Id, out var normalizedId) ? normalizedId : null;

            builder.OpenElement(120, "tr");
            builder.AddAttribute(121, "class", nid.HasValue ? "row-link" : null);
            builder.AddAttribute(122, "tabindex", nid.HasValue ? "0" : null);
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToNormalizedEvent(nid)));
            builder.AddAttribute(124, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => RowKey(e, () => NavigateToNormalizedEvent(nid))));

            builder.OpenElement(125, "td");
            builder.AddAttribute(126, "data-label", "Timestamp");
            builder.OpenElement(127, "time");
            builder.AddAttribute(128, "class", "text-muted small");
            builder.AddContent(129, Timestamp(reading.Timestamp, Clock));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n");

            builder.OpenElement(131, "td");
            builder.AddAttribute(132, "data-label", "Event type");
            builder.OpenElement(133, "span");
            builder.AddAttribute(134, "class", "d-flex align-items-center gap-1");
            builder.AddAttribute(135, "style", "font-size:var(--fs-base); " + EventTypeColor(type));
            builder.OpenElement(136, "i");
            builder.AddAttribute(137, "class", "bi " + EventTypeIcon(type));
            builder.AddAttribute(138, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(139, type.ToString());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n");

            builder.OpenElement(141, "td");
            builder.AddAttribute(142, "data-label", "Location");
            if (reading.Latitude.HasValue && reading.Longitude.HasValue)
            {
                builder.OpenElement(143, "span");
                builder.AddAttribute(144, "class", "text-muted small");
                builder.AddAttribute(145, "style", "font-family:var(--font-mono);");
                builder.AddContent(146, reading.Latitude.Value.ToString("F5"));
                builder.AddContent(147, ", ");
                builder.AddContent(148, reading.Longitude.Value.ToString("F5"));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(149, "<span class=\"text-muted x-small\">—</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n");

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "style", "text-align:right; width:1%;");
            // Stopping click propagation in the actions cell keeps a click on the details link
            // from also firing the row's own navigation.
            builder.AddEventStopPropagationAttribute(153, "onclick", true);
            if (nid.HasValue)
            {
                builder.OpenComponent<DetailsLink>(154);
                builder.AddComponentParameter(155, "Href", $"/events/n/{nid}");
                builder.AddComponentParameter(156, "Label", $"View {type} event details");
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The footer appears only when both sections have loaded and the total exceeds the rows
        // shown. For example, 50 readings out of 120 gives "Showing 50 of 120 events".
        if (readingsLoaded && countsLoaded && counts.total > readings.Count)
        {
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "text-center py-2");
            builder.AddAttribute(159, "style", "border-top:1px solid var(--border);");
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "text-muted x-small");
            builder.AddContent(162, $"Showing {readings.Count} of {counts.total} events");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows a skeleton until readings load, an empty state when no reading has coordinates, and
    /// otherwise the full-height map with a legend and a point count.
    /// </summary>
    private void RenderMapTab(RenderTreeBuilder builder)
    {
        if (!readingsLoaded)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "panel p-0 overflow-hidden mb-3");
            builder.OpenComponent<SkeletonBlock>(169);
            builder.AddComponentParameter(170, "Height", "480px");
            builder.AddComponentParameter(171, "Label", "Loading map…");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (_mapPoints.Count == 0)
        {
            builder.AddMarkupContent(172,
                "<div class=\"panel text-center py-5\"><i class=\"bi bi-map\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\n" +
                "<div class=\"panel-title mb-1\">No location data</div>\n" +
                "<p class=\"text-muted small mb-0\">GPS coordinates will appear once this person submits events with location.</p></div>");
            return;
        }

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "panel p-0 overflow-hidden mb-3");
        builder.OpenComponent<PersonMap>(175);
        builder.AddComponentParameter(176, "Points", _mapPoints);
        builder.AddComponentParameter(177, "Height", "480px");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(178, "\n");

        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "d-flex align-items-center gap-3 px-1");
        builder.AddAttribute(181, "style", "font-size:var(--fs-xs); color:var(--text-muted);");
        builder.AddMarkupContent(182, "<span><span aria-hidden=\"true\" style=\"display:inline-block;width:10px;height:10px;border-radius:50%;background:#4FC3F7;margin-right:4px;vertical-align:middle;\"></span>Movement</span>\n");
        builder.AddMarkupContent(183, "<span><span aria-hidden=\"true\" style=\"display:inline-block;width:10px;height:10px;border-radius:50%;background:var(--success);margin-right:4px;vertical-align:middle;\"></span>Keepalive</span>\n");
        builder.AddMarkupContent(184, "<span><span aria-hidden=\"true\" style=\"display:inline-block;width:10px;height:10px;border-radius:50%;background:var(--danger);margin-right:4px;vertical-align:middle;\"></span>Panic Alarm</span>\n");
        builder.OpenElement(185, "span");
        builder.AddAttribute(186, "class", "ms-auto");
        builder.AddContent(187, _mapPoints.Count);
        builder.AddMarkupContent(188, " GPS point(s) — latest pulsing");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The enable toggle is disabled for non-editors. Its change handler writes PulseEnabled and
    /// saves at once. SetUpdatesAttributeName("checked") tells the renderer that the browser itself
    /// updates this property, so the diff stays in step with what the user clicked.
    /// </summary>
    private void RenderPulseTab(RenderTreeBuilder builder, Person p)
    {
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "panel");

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "d-flex align-items-center justify-content-between mb-3");
        builder.AddMarkupContent(193,
            "<div class=\"d-flex align-items-center gap-2\"><i class=\"bi bi-heart-pulse\" style=\"font-size:1.1rem; color:var(--accent-text);\" aria-hidden=\"true\"></i>\n" +
            "<span class=\"panel-title mb-0\">Cyrerix Pulse</span>\n" +
            "<span class=\"text-muted x-small\">— personal safety sensor</span></div>\n");
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(196, "span");
        builder.AddAttribute(197, "class", "text-muted small");
        builder.AddContent(198, p.PulseEnabled ? "Enabled" : "Disabled");
        builder.CloseElement();
        builder.AddMarkupContent(199, "\n");
        builder.OpenElement(200, "label");
        builder.AddAttribute(201, "class", "toggle-switch");
        builder.AddMarkupContent(202, "<span class=\"visually-hidden\">Enable Pulse</span>\n");
        builder.OpenElement(203, "input");
        builder.AddAttribute(204, "type", "checkbox");
        builder.AddAttribute(205, "disabled", !canEdit);
        builder.AddAttribute(206, "checked", BindConverter.FormatValue(p.PulseEnabled));
        builder.AddAttribute(207, "onchange", BindAndSave<bool>(v => person!.PulseEnabled = v, p.PulseEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(208, "\n<span class=\"toggle-track\"></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Token, uptime, device and QR details are built only while Pulse is enabled; otherwise
        // one explanatory line is shown.
        if (p.PulseEnabled)
        {
            RenderPulseDetails(builder, p);
        }
        else
        {
            builder.AddMarkupContent(313, "<p class=\"text-muted small mb-0\">Enable Pulse to allow this person to submit heartbeats, movement, and panic alarms from a mobile device.</p>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The token and QR code wait for sensorLoaded because, before then, PulseToken would fall back
    /// to the person's token rather than the sensor's. Copy uses a clipCopy JS function without
    /// awaiting it, and rotation only opens the confirmation dialog.
    /// </summary>
    private void RenderPulseDetails(RenderTreeBuilder builder, Person p)
    {
        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "d-flex align-items-center justify-content-between mb-3");
        builder.AddAttribute(211, "style", "background:var(--bg-raised); border-radius:var(--radius); padding:0.65rem 0.85rem;");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(214, "style", "font-size:var(--fs-xs); color:var(--text-muted); min-width:0; overflow:hidden; flex:1;");
        builder.AddMarkupContent(215, "<i class=\"bi bi-key flex-shrink-0\" aria-hidden=\"true\"></i>\n");
        builder.AddMarkupContent(216, "<span class=\"visually-hidden\">Pulse token</span>");
        if (!sensorLoaded)
        {
            builder.OpenComponent<SkeletonBlock>(217);
            builder.AddComponentParameter(218, "Width", "22rem");
            builder.AddComponentParameter(219, "Height", "0.8rem");
            builder.AddComponentParameter(220, "Class", "skeleton-text");
            builder.AddComponentParameter(221, "Label", "Loading token…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(222, "span");
            builder.AddAttribute(223, "style", "font-family:var(--font-mono); word-break:break-all; color:var(--text-primary);");
            builder.AddContent(224, PulseToken.ToString());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n");

        builder.OpenComponent<IconButton>(226);
        builder.AddComponentParameter(227, "Icon", "bi-clipboard");
        builder.AddComponentParameter(228, "Label", "Copy Pulse token");
        builder.AddComponentParameter(229, "CssClass", "ms-2");
        builder.AddComponentParameter(230, "Disabled", !sensorLoaded);
        builder.AddComponentParameter(231, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ = JS.InvokeVoidAsync("clipCopy", PulseToken.ToString()); }));
        builder.CloseComponent();
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(232);
            builder.AddComponentParameter(233, "Icon", "bi-arrow-repeat");
            builder.AddComponentParameter(234, "Label", "Generate a new Pulse token");
            builder.AddComponentParameter(235, "CssClass", "ms-1");
            builder.AddComponentParameter(236, "Disabled", !sensorLoaded);
            builder.AddComponentParameter(237, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showRotateToken = true; }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "d-flex align-items-center gap-2 mb-2");
        builder.OpenElement(240, "label");
        builder.AddAttribute(241, "class", "toggle-switch");
        builder.OpenElement(242, "input");
        builder.AddAttribute(243, "type", "checkbox");
        builder.AddAttribute(244, "id", "pulse-monitor-uptime");
        builder.AddAttribute(245, "disabled", !canEdit);
        builder.AddAttribute(246, "checked", BindConverter.FormatValue(p.MonitorUptime));
        // Turning uptime monitoring off here also clears the threshold, because SavePulseSettings
        // nulls it whenever MonitorUptime is false.
        builder.AddAttribute(247, "onchange", BindAndSave<bool>(v => person!.MonitorUptime = v, p.MonitorUptime));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(248, "\n<span class=\"toggle-track\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(249, "\n");
        builder.AddMarkupContent(250, "<label class=\"field-label mb-0\" for=\"pulse-monitor-uptime\">Monitor uptime</label>");
        builder.CloseElement();

        if (p.MonitorUptime)
        {
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "d-flex align-items-center gap-2 mt-2 flex-wrap");
            builder.AddAttribute(253, "style", "padding-left:1.5rem;");
            builder.AddMarkupContent(254, "<label class=\"text-muted small mb-0\" for=\"pulse-uptime-threshold\" style=\"flex-shrink:0;\">Set offline after</label>\n");
            builder.OpenElement(255, "input");
            builder.AddAttribute(256, "type", "number");
            builder.AddAttribute(257, "inputmode", "numeric");
            builder.AddAttribute(258, "id", "pulse-uptime-threshold");
            builder.AddAttribute(259, "class", "field-input");
            builder.AddAttribute(260, "style", "width:72px; min-width:0; text-align:center; flex-shrink:0;");
            builder.AddAttribute(261, "min", "1");
            builder.AddAttribute(262, "max", "1440");
            builder.AddAttribute(263, "disabled", !canEdit);
            // Formatting and parsing both use the invariant culture, so the minute count
            // round-trips the same way under any UI culture.
            builder.AddAttribute(264, "value", BindConverter.FormatValue(p.UptimeThresholdMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(265, "onchange", BindAndSave<int?>(v => person!.UptimeThresholdMinutes = v, p.UptimeThresholdMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(266, "\n");
            builder.AddMarkupContent(267, "<span class=\"text-muted small\" style=\"flex-shrink:0;\">min without heartbeat</span>");
            builder.CloseElement();
        }

        // Device details need both a non-empty stored string and a successful parse. Each of the
        // five chips is skipped when its value is empty.
        if (!string.IsNullOrEmpty(p.LastDeviceInfo) && ParseDeviceInfo(p.LastDeviceInfo) is { } device)
        {
            builder.OpenElement(268, "div");
            builder.AddAttribute(269, "class", "mt-3 pt-3");
            builder.AddAttribute(270, "style", "border-top:1px solid var(--border);");
            builder.AddMarkupContent(271, "<div class=\"text-muted small fw-semibold mb-2\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Last device</div>\n");
            builder.OpenElement(272, "div");
            builder.AddAttribute(273, "class", "d-flex flex-wrap gap-2");
            var chips = new (string? Value, string Icon)[]
            {
                (device.Os, "bi-laptop"),
                (device.Browser, "bi-globe"),
                (device.Language, "bi-translate"),
                (device.ScreenResolution, "bi-display"),
                (device.TimeZone, "bi-clock"),
            };
            foreach (var (value, icon) in chips)
            {
                if (string.IsNullOrEmpty(value)) continue;
                builder.OpenElement(274, "span");
                builder.AddAttribute(275, "class", "type-chip");
                builder.AddAttribute(276, "title", value);
                builder.AddMarkupContent(277, $"<i class=\"bi {icon} me-1\" aria-hidden=\"true\"></i>");
                builder.AddContent(278, value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "mt-3 pt-3");
        builder.AddAttribute(301, "style", "border-top:1px solid var(--border);");
        builder.AddMarkupContent(302, "<div class=\"text-muted small fw-semibold mb-2\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\"><i class=\"bi bi-qr-code me-1\" aria-hidden=\"true\"></i>Scan to activate Pulse\n</div>");
        if (!sensorLoaded)
        {
            builder.OpenComponent<SkeletonBlock>(303);
            builder.AddComponentParameter(304, "Width", "190px");
            builder.AddComponentParameter(305, "Height", "190px");
            builder.AddComponentParameter(306, "Label", "Loading QR code…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "role", "img");
            builder.AddAttribute(309, "aria-label", "QR code to activate Pulse for " + p.Name);
            builder.AddAttribute(310, "style", "display:inline-block; background:#fff; padding:10px; border-radius:var(--radius);");
            // The SVG from GetPulseQrSvg is inserted as raw markup, and it is regenerated on every
            // render of this section.
            builder.AddContent(311, (MarkupString)GetPulseQrSvg(PulseToken));
            builder.CloseElement();
        }
        builder.AddMarkupContent(312, "<p class=\"text-muted small mt-2 mb-0\">Scan with the person's phone — the Pulse app opens and connects automatically.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// The name field updates editName on every keystroke, so the required-field error clears as
    /// soon as text is typed. The description updates only on change. The error is shown only after
    /// a save attempt has set showValidation.
    /// </summary>
    private void RenderEditModal(RenderTreeBuilder builder)
    {
        var nameInvalid = showValidation && string.IsNullOrWhiteSpace(editName);

        builder.OpenComponent<Modal>(323);
        builder.AddComponentParameter(324, "Title", "Edit Person");
        builder.AddComponentParameter(325, "OnClose", EventCallback.Factory.Create(this, CloseEditModal));
        builder.AddAttribute(326, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(327, "div");
            body.AddAttribute(328, "class", "mb-3");
            body.AddMarkupContent(329, "<label class=\"field-label\" for=\"person-edit-name\">Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n");
            body.OpenElement(330, "input");
            body.AddAttribute(331, "class", "field-input");
            body.AddAttribute(332, "id", "person-edit-name");
            body.AddAttribute(333, "required");
            body.AddAttribute(334, "aria-required", "true");
            // A null value removes the aria attributes, so they exist only while the name is
            // invalid.
            body.AddAttribute(335, "aria-invalid", nameInvalid ? "true" : null);
            body.AddAttribute(336, "aria-describedby", nameInvalid ? "person-edit-name-error" : null);
            body.AddAttribute(337, "value", BindConverter.FormatValue(editName));
            body.AddAttribute(338, "oninput", EventCallback.Factory.CreateBinder(this, value => editName = value ?? "", editName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            if (nameInvalid)
            {
                body.AddMarkupContent(339, "<div class=\"field-error\" id=\"person-edit-name-error\" role=\"alert\">Name is required.</div>");
            }
            body.CloseElement();
            body.AddMarkupContent(340, "\n");

            body.OpenElement(341, "div");
            body.AddAttribute(342, "class", "mb-4");
            body.AddMarkupContent(343, "<label class=\"field-label\" for=\"person-edit-description\">Description <span class=\"text-muted\">(optional)</span></label>\n");
            body.OpenElement(344, "input");
            body.AddAttribute(345, "class", "field-input");
            body.AddAttribute(346, "id", "person-edit-description");
            body.AddAttribute(347, "value", BindConverter.FormatValue(editDescription));
            body.AddAttribute(348, "onchange", EventCallback.Factory.CreateBinder(this, value => editDescription = value ?? "", editDescription));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            if (!string.IsNullOrEmpty(editError))
            {
                body.OpenElement(349, "div");
                body.AddAttribute(350, "class", "field-error mb-3");
                body.AddAttribute(351, "role", "alert");
                body.AddContent(352, editError);
                body.CloseElement();
            }

            body.OpenElement(353, "div");
            body.AddAttribute(354, "class", "modal-footer");
            body.OpenElement(355, "button");
            body.AddAttribute(356, "type", "button");
            body.AddAttribute(357, "class", "btn-ghost");
            body.AddAttribute(358, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditModal));
            body.AddContent(359, "Cancel");
            body.CloseElement();
            body.AddMarkupContent(360, "\n");
            body.OpenElement(361, "button");
            body.AddAttribute(362, "type", "button");
            body.AddAttribute(363, "class", "btn-accent");
            body.AddAttribute(364, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEdit));
            body.AddContent(365, "Save Changes");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The confirm button's Busy state follows rotatingToken, which RotateTokenAsync sets for the
    /// length of the call. Cancel just closes the dialog.
    /// </summary>
    private void RenderRotateTokenDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(366);
        builder.AddComponentParameter(367, "Title", "Generate a new Pulse token?");
        builder.AddComponentParameter(368, "ConfirmText", "Generate a new token");
        builder.AddComponentParameter(369, "Busy", rotatingToken);
        builder.AddComponentParameter(370, "OnConfirm", EventCallback.Factory.Create(this, RotateTokenAsync));
        builder.AddComponentParameter(371, "OnCancel", EventCallback.Factory.Create(this, () => { showRotateToken = false; }));
        builder.AddAttribute(372, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(373, "\nThe Pulse app of ");
            body.OpenElement(374, "strong");
            body.AddContent(375, person?.Name);
            body.CloseElement();
            body.AddMarkupContent(376, " stops reporting until it is paired again with the new token\n(scan the new QR code): the old token is refused from now on. This cannot be undone.\n");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Confirm runs DoDelete, and Busy follows isDeleting while the delete request is in flight.
    /// </summary>
    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(377);
        builder.AddComponentParameter(378, "Title", "Delete person?");
        builder.AddComponentParameter(379, "ConfirmText", "Delete");
        builder.AddComponentParameter(380, "OnConfirm", EventCallback.Factory.Create(this, DoDelete));
        builder.AddComponentParameter(381, "OnCancel", EventCallback.Factory.Create(this, () => { showDeleteConfirm = false; }));
        builder.AddComponentParameter(382, "Busy", isDeleting);
        builder.AddAttribute(383, "ChildContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(384, "\nThis permanently deletes ");
            body.OpenElement(385, "strong");
            body.AddContent(386, person?.Name);
            body.CloseElement();
            body.AddMarkupContent(387, " and all their data.\n");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The shape that LastDeviceInfo JSON is read into; any property missing from the JSON stays
    /// null.
    /// </summary>
    private record PulseDeviceInfo(
        string? Os,
        string? Browser,
        string? Language,
        string? ScreenResolution,
        string? TimeZone,
        string? UserAgent);

    /// <summary>
    /// Applied to the page through the attribute near the top, so the component runs interactively
    /// on the server over a circuit.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
