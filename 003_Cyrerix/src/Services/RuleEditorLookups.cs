using Cyrerix.Services.Arming;

namespace Cyrerix.Services;

/// <summary>
/// The rule editor's lookup lists – sensors, persons, sites, panels,
/// geofences, zones, schedules, profiles – loaded once per tenant and
/// shared by every editor instance the SAME tenant opens. The editor
/// used to fetch all of them on each open (eight database round trips,
/// several of them full-table reads).
///
/// A wrong table invites a stale one: <see cref="Reset"/> drops the
/// lists and the next open reloads them. Between resets they are
/// read-only picker data.
///
/// Per tenant, NOT app-wide: the loads filter by tenant.
/// </summary>
/// <remarks>
/// The slots are shared by every request handler of the process, so
/// the check-and-assign runs under the instance's lock – two editors
/// opening together would both find a slot empty and each start a
/// load. Awaiters share the slot's Task; a faulted slot retries.
/// </remarks>
public sealed class RuleEditorLookups(SensorDataService data, TenantClock clock, ArmingService? arming = null)
{
    private readonly Lock _gate = new();
    private System.Threading.Tasks.Task<List<Models.Sensor>>? _sensors;
    private System.Threading.Tasks.Task<List<Models.Person>>? _persons;
    private System.Threading.Tasks.Task<List<Models.Site>>? _sites;
    private System.Threading.Tasks.Task<List<Models.AlarmPanel>>? _panels;
    private System.Threading.Tasks.Task<List<Models.Geofence>>? _geofences;
    private System.Threading.Tasks.Task<List<Models.Zone>>? _zones;
    private System.Threading.Tasks.Task<List<Models.Schedule>>? _schedules;
    private System.Threading.Tasks.Task<List<ProfileLookup>>? _profiles;
    private RuleNames? _names;

    /// <summary>
    /// The current tenant's id, hydrating the clock on first use.
    /// </summary>
    private async System.Threading.Tasks.Task<int> TenantIdAsync()
    {
        // Zero means the clock has no tenant yet; after EnsureAsync the id is read again.
        if (clock.TenantId == 0)
        {
            // Hydrate the clock on first reach.
            await clock.EnsureAsync();
        }
        return clock.TenantId;
    }

    /// <summary>
    /// The single-flight check-and-assign. The lock covers the check
    /// and the assignment only – the load runs outside it (a SECOND
    /// request handler mustn't queue behind a query) and an awaiter
    /// mustn't deadlock on the gate, so the gate-held window is the
    /// load Task's start, not its completion. The id is resolved
    /// inside the load so a rule editor that beats the clock hydration
    /// still filters by the right tenant.
    /// </summary>
    private System.Threading.Tasks.Task<List<T>> Cached<T>(
        ref System.Threading.Tasks.Task<List<T>>? slot,
        Func<int, System.Threading.Tasks.Task<List<T>>> load,
        Func<List<T>, List<T>> order)
    {
        using (_gate.EnterScope())
        {
            var existing = slot;
            // A pending slot counts as usable: concurrent callers all await the same Task instead
            // of each starting a query.
            if (existing is { IsFaulted: false, IsCanceled: false })
            {
                return existing;
            }
            // Task.Run makes the slot hold the load's Task before any of the load has run, so the
            // gate is released straight away and later callers find the slot filled. A faulted or
            // canceled slot is replaced here, which is how a failed load retries on the next call.
            return slot = System.Threading.Tasks.Task.Run(async () =>
            {
                // The tenant id is read inside the load, so a call made before the clock has a
                // tenant still waits for hydration and filters by the hydrated id.
                var loaded = await load(await TenantIdAsync());
                return order(loaded);
            });
        }
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Sensor>> SensorsAsync() =>
        await Cached(ref _sensors, data.GetRuleLookupSensorsAsync, l => [.. l.OrderBy(s => s.Name)]);

    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Person>> PersonsAsync() =>
        await Cached(ref _persons, data.GetRuleLookupPersonsAsync, l => [.. l.OrderBy(p => p.Name)]);

    /// <summary>Name-only projection: the editor never writes the coordinates.</summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Site>> SitesAsync() =>
        await Cached(
            ref _sites,
            async tenantId => [.. (await data.GetSiteNamesAsync(tenantId))
                .Select(s => new Models.Site { Id = s.Id, Name = s.Name, TenantId = tenantId })],
            l => [.. l.OrderBy(s => s.Name)]);

    public async System.Threading.Tasks.Task<IReadOnlyList<Models.AlarmPanel>> PanelsAsync() =>
        await Cached(ref _panels, data.GetRuleLookupPanelsAsync, l => [.. l.OrderBy(p => p.Name)]);

    /// <summary>
    /// Geofences, zones, schedules and profiles keep the order the loader returns; only sensors,
    /// persons, sites and panels are sorted by name here.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Geofence>> GeofencesAsync() =>
        await Cached(ref _geofences, data.GetRuleLookupGeofencesAsync, l => l);

    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Zone>> ZonesAsync() =>
        await Cached(ref _zones, data.GetRuleLookupZonesAsync, l => l);

    public async System.Threading.Tasks.Task<IReadOnlyList<Models.Schedule>> SchedulesAsync() =>
        await Cached(ref _schedules, data.GetRuleLookupSchedulesAsync, l => l);

    public async System.Threading.Tasks.Task<IReadOnlyList<ProfileLookup>> ProfilesAsync() =>
        await Cached(
            ref _profiles,
            async tenantId => arming is null ? []
                : [.. (await arming.GetTenantProfilesAsync(tenantId))
                    .Select(p => new ProfileLookup(p.Profile.Id, p.Profile.Name, p.SiteName))],
            l => l);

    /// <summary>
    /// Display-name resolvers built from the lists that are loaded right
    /// NOW – no awaiting, no warm-up. Builds the name tables from items
    /// already in hand. A list that has not loaded yet stays empty in
    /// the result and the caller's own fallback wins: empty names on the
    /// first paint, complete ones on the next.
    /// </summary>
    public RuleNames Names()
    {
        // The result is immutable, so a COMPLETE snapshot is the same
        // snapshot for every caller: build it once, keep it until
        // Reset clears it.
        if (_names is { } built)
        {
            return built;
        }
        // Each slot is read once into a local, so the null checks below test the same lists the
        // resolvers were built from, even if Reset runs meanwhile.
        var sensors = Loaded(_sensors);
        var persons = Loaded(_persons);
        var sites = Loaded(_sites);
        var geofences = Loaded(_geofences);
        var zones = Loaded(_zones);
        var schedules = Loaded(_schedules);
        var profiles = Loaded(_profiles);

        var names = new RuleNames
        {
            Sensor = Resolver(sensors, s => s.Id, s => s.Name),
            Person = Resolver(persons, p => p.Id, p => p.Name),
            Site = Resolver(sites, s => s.Id, s => s.Name),
            Geofence = Resolver(geofences, g => g.Id, g => g.Name),
            Zone = Resolver(zones, z => z.Id, z => z.Name),
            Schedule = Resolver(schedules, s => s.Id, s => s.Name),
            Profile = Resolver(profiles, p => p.Id, p => p.Text),
        };
        // The snapshot is kept only when all seven lists were loaded; a partial one would pin
        // empty names until the next Reset. Panels are not part of the snapshot.
        if (sensors is not null && persons is not null && sites is not null
            && geofences is not null && zones is not null && schedules is not null
            && profiles is not null)
        {
            // Written without the gate, so two callers can both build a full snapshot; they hold
            // the same names, so either one may stay.
            _names = names;
        }
        return names;
    }

    /// <summary>
    /// The item list of a slot that finished loading SUCCESSFULLY;
    /// null for a pending, faulted, or canceled one.
    /// </summary>
    private static List<T>? Loaded<T>(System.Threading.Tasks.Task<List<T>>? task) =>
        task is { IsCompletedSuccessfully: true } ? task.Result : null;

    /// <summary>
    /// A by-id name lookup over a loaded list. Empty when the list has
    /// not loaded yet; the last occurrence of an id wins.
    /// </summary>
    private static Func<int, string?> Resolver<T>(
        List<T>? items, Func<T, int> id, Func<T, string> name)
    {
        if (items is null)
        {
            // Returns null for every id, leaving the fallback to the caller until the list loads.
            return _ => null;
        }
        var map = new Dictionary<int, string>(items.Count);
        foreach (var item in items)
        {
            // The indexer overwrites instead of throwing, so a duplicate id keeps the last name
            // rather than failing the whole table.
            map[id(item)] = name(item);
        }
        return key => map.GetValueOrDefault(key);
    }

    /// <summary>
    /// All seven lists and their name lookups, for a caller that needs
    /// every source.
    /// </summary>
    public async System.Threading.Tasks.Task<RuleNames> NamesAsync()
    {
        // Panels are left out because Names builds no panel lookup. After this await all seven
        // lists have completed, so Names returns and caches a full snapshot unless a Reset lands
        // in between.
        await System.Threading.Tasks.Task.WhenAll(
            SensorsAsync(), PersonsAsync(), SitesAsync(), GeofencesAsync(),
            ZonesAsync(), SchedulesAsync(), ProfilesAsync());
        return Names();
    }

    /// <summary>
    /// Drop every loaded list so the next editor open reloads. A load
    /// already in flight finishes for the awaiters it has, but the next
    /// open starts fresh – the stale window is one editor session.
    /// </summary>
    public void Reset()
    {
        using (_gate.EnterScope())
        {
            // Only the references are dropped; an in-flight Task still completes for the callers
            // already awaiting it, while the next call starts a new load.
            _sensors = null;
            _persons = null;
            _sites = null;
            _geofences = null;
            _panels = null;
            _zones = null;
            _schedules = null;
            _profiles = null;
            // Cleared together with the lists so Names cannot keep serving names from before the
            // reset.
            _names = null;
        }
    }
}

/// <summary>
/// One arming profile for a selection box: the profile and the name of
/// the site it belongs to.
/// </summary>
public sealed record ProfileLookup(int Id, string Name, string SiteName)
{
    /// <summary>The display label.</summary>
    public string Label => $"{SiteName} › {Name}";

    /// <summary>The single-line form used inside the rule subject.</summary>
    public string Text => $"{Name} at {SiteName}";
}
