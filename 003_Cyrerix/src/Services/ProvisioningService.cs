using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using System.Text.RegularExpressions;

namespace Cyrerix.Services;

/// <summary>
/// Creates and inspects a tenant's sites, sensors, people and alarm panels over the API.
///
/// A provisioned sensor is an ordinary <see cref="Sensor"/> row with a generated token, owned by
/// the tenant behind the calling key.<br/>
/// Sites are matched by name: sensors are added to an existing site of that name, and the site and
/// sensor are created when missing. Sensors are matched inside their site by name and must keep
/// their <see cref="SensorType"/> — a name / type mismatch is rejected rather than silently
/// repurposed.
/// </summary>
public sealed class ProvisioningService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly SensorDataService _data;
    private readonly TenantLocks _locks;
    private readonly ILogger<ProvisioningService> _log;

    /// <summary>Maximum length of a site / sensor name (characters).</summary>
    public const int MaxNameLength = 100;

    /// <summary>Maximum length of a site / sensor description (characters).</summary>
    public const int MaxDescriptionLength = 500;

    /// <summary>Maximum sensors in one <c>ensure-site</c> request.</summary>
    public const int MaxSensorsPerRequest = 200;

    /// <summary>Maximum people in one <c>ensure-people</c> request.</summary>
    public const int MaxPeoplePerRequest = 200;

    /// <summary>Maximum panels in one <c>ensure-panels</c> request.</summary>
    public const int MaxPanelsPerRequest = 50;

    /// <summary>Maximum zones under one panel.</summary>
    public const int MaxZonesPerPanel = 200;

    /// <summary>Largest zone number a panel accepts.</summary>
    public const int MaxZoneNumber = 65535;

    /// <summary>A panel account code: 1 to 16 hex digits.</summary>
    private static readonly Regex AccountCodeShape = new("^[0-9A-Fa-f]{1,16}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Creates a new instance using the specified database context factory and service dependencies.
    /// </summary>
    public ProvisioningService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        SensorDataService data,
        TenantLocks locks,
        ILogger<ProvisioningService> log)
    {
        _dbFactory = dbFactory;
        _data = data;
        _locks = locks;
        _log = log;
    }

    /// <summary>True if <paramref name="type"/> may be created over the API (<see cref="SensorMeta.IsProvisionable"/>).</summary>
    public static bool IsProvisionable(SensorType type) => SensorMeta.IsProvisionable(type);

    // ---- Sites -------------------------------------------------------------------

    /// <summary>
    /// Lists the tenant's sites with their sensor counts.
    /// </summary>
    public async Task<ApiSiteList> ListSitesAsync(int tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Sorting by Name and then Id gives a stable order when names repeat.
        var rows = await db.Sites.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .OrderBy(s => s.Name)
            .ThenBy(s => s.Id)
            .Select(s => new { s.Id, s.Name, s.Description, s.CreatedAt, Count = s.Sensors.Count })
            .ToListAsync(ct);
        return new ApiSiteList(rows
            .Select(s => new ApiSiteSummary(s.Id, s.Name, NullIfEmpty(s.Description), Utc(s.CreatedAt), s.Count))
            .ToList());
    }

    /// <summary>Loads one site with its sensors, or null when it is missing or belongs to another tenant.</summary>
    public async Task<ApiSiteDetail?> GetSiteAsync(int tenantId, int siteId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Filtering by tenant as well as Id makes another tenant's site look the same as a missing
        // one.
        var site = await db.Sites.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == siteId && s.TenantId == tenantId, ct);
        if (site is null) return null;

        // The site was already shown to belong to the tenant, so its sensors need only the SiteId
        // filter.
        var sensors = await db.Sensors.AsNoTracking()
            .Where(s => s.SiteId == siteId)
            .OrderBy(s => s.Id)
            .ToListAsync(ct);
        return new ApiSiteDetail(site.Id, site.Name, NullIfEmpty(site.Description), Utc(site.CreatedAt),
            sensors.Select(s => ToApi(s)).ToList());
    }

    /// <summary>
    /// Validates an <c>ensure-site</c> request, returning the problems (empty when the request is
    /// acceptable). Does not look at the database.
    /// </summary>
    public static IReadOnlyList<ApiErrorDetail> Validate(EnsureSiteRequest request)
    {
        var errors = new List<ApiErrorDetail>();
        if (request is null)
        {
            errors.Add(new ApiErrorDetail("body", "A JSON body is required."));
            return errors;
        }

        CheckName(request.Name, "name", errors);
        if ((request.Description?.Length ?? 0) > MaxDescriptionLength)
            errors.Add(new ApiErrorDetail("description", $"At most {MaxDescriptionLength} characters."));

        var wanted = request.Sensors ?? [];
        // The check stops at a missing, empty or oversized list, so the per-item loop never runs
        // on such a list and at most 200 items are checked.
        if (wanted.Count == 0)
        {
            errors.Add(new ApiErrorDetail("sensors", "At least one sensor is required."));
            return errors;
        }
        if (wanted.Count > MaxSensorsPerRequest)
        {
            errors.Add(new ApiErrorDetail("sensors", $"At most {MaxSensorsPerRequest} sensors per request."));
            return errors;
        }

        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < wanted.Count; i++)
        {
            var s = wanted[i];
            var field = $"sensors[{i}]";
            if (s is null) { errors.Add(new ApiErrorDetail(field, "Must be an object.")); continue; }
            CheckName(s.Name, field + ".name", errors);
            if ((s.Description?.Length ?? 0) > MaxDescriptionLength)
                errors.Add(new ApiErrorDetail(field + ".description", $"At most {MaxDescriptionLength} characters."));
            if (s.Type is null) { errors.Add(new ApiErrorDetail(field + ".type", "Required.")); continue; }
            // The raw integer is cast to the enum without a range check. Whether an undefined
            // value is accepted is left to SensorMeta.IsProvisionable.
            if (!IsProvisionable((SensorType)s.Type.Value))
            {
                errors.Add(new ApiErrorDetail(field + ".type", $"Sensor type {s.Type} cannot be created through the API."));
                continue;
            }

            // Blank names were already reported by CheckName above. They are skipped here so they
            // do not take part in the duplicate check.
            if (!string.IsNullOrWhiteSpace(s.Name))
            {
                var name = s.Name.Trim();
                // The same name may appear more than once with the same type; that is folded into
                // one sensor later. Only a repeat with a different type is an error. Matching
                // ignores case, so "Temp" and "temp" collide.
                if (seen.TryGetValue(name, out var otherType) && otherType != s.Type)
                    errors.Add(new ApiErrorDetail(field + ".name", $"'{name}' appears more than once with different types."));
                else seen[name] = s.Type.Value;
            }
        }
        return errors;
    }

    /// <summary>
    /// Makes sure the site and every listed sensor exist. Idempotent: creates nothing that already
    /// exists (no duplicate sites or sensors), and answers with all of the site's sensors, not only
    /// what this call changed.
    /// Conflicts are resolved before anything is written: a sensor whose name belongs to another
    /// type fails the whole request, leaving the tenant untouched.
    /// </summary>
    public async Task<EnsureOutcome> EnsureSiteAsync(int tenantId, EnsureSiteRequest request, ApiCaller caller, CancellationToken ct = default)
    {
        // This assumes Validate returned no errors for the request. A null Name or Sensors list
        // here would throw.
        var siteName = request.Name.Trim();
        var wanted = request.Sensors
            .GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()) // the same sensor named twice in one request is one sensor
            .ToList();

        Site site;
        List<Sensor> created = [];
        var siteCreated = false;

        // The tenant lock serializes ensure calls for one tenant in this process, so two calls
        // cannot both decide a missing site or sensor needs creating.
        using (await _locks.AcquireAsync(tenantId, ct))
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var named = await db.Sites.Where(s => s.TenantId == tenantId).ToListAsync(ct);
            // Names are compared after trimming and ignoring case, so a stored "North " and a
            // requested "north" are the same site. The tenant's sites are loaded and filtered in
            // memory because the comparison trims both sides.
            var matches = named.Where(s => string.Equals(s.Name.Trim(), siteName, StringComparison.OrdinalIgnoreCase)).ToList();
            // More than one match is refused rather than guessed at. The request fails before
            // anything is written, and the transaction is disposed without a commit.
            if (matches.Count > 1)
                return new EnsureOutcome(null, new ApiError(
                    $"{matches.Count} sites are named '{siteName}'. Rename the duplicates first.",
                    [new ApiErrorDetail("name", "Ambiguous site name.")]));
            site = matches.SingleOrDefault() ?? new Site
            {
                TenantId = tenantId,
                Name = siteName,
                Description = request.Description?.Trim() ?? ""
            };
            // A site from the database always has a non-zero Id, so an Id of 0 means the object
            // was just built here and has not been saved.
            siteCreated = site.Id == 0;

            var existing = siteCreated
                ? []
                : await db.Sensors.Where(s => s.SiteId == site.Id).OrderBy(s => s.Id).ToListAsync(ct);

            // First pass: find every conflict, so a bad request fails as a whole.
            var conflicts = new List<ApiErrorDetail>();
            var toCreate = new List<EnsureSensorRequest>();
            for (var i = 0; i < wanted.Count; i++)
            {
                var w = wanted[i];
                var name = w.Name.Trim();
                var same = existing.Where(e => string.Equals(e.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (same.Count == 0) { toCreate.Add(w); continue; }
                // Any one same-named sensor with the requested type counts as a match. The request
                // conflicts only when every same-named sensor has a different type, and the error
                // names the type of the first of them.
                if (same.All(e => (int)e.Type != w.Type))
                    conflicts.Add(new ApiErrorDetail($"sensors[{request.Sensors.ToList().IndexOf(w)}].type",
                        $"'{name}' already exists as {SensorMeta.GetName(same[0].Type)} ({(int)same[0].Type})."));
            }
            if (conflicts.Count > 0)
                return new EnsureOutcome(null, new ApiError(
                    "Some sensors already exist with a different type. Nothing was changed.", conflicts));

            // Persist site and sensors together: a request creates the whole picture or nothing of it.
            if (siteCreated)
            {
                // The site is saved first so that site.Id holds its generated key before the
                // sensors below copy it into SiteId. Both saves share the transaction, so a
                // failure in the second one still leaves no site behind.
                db.Sites.Add(site);
                await db.SaveChangesAsync(ct);
            }
            created = toCreate.Select(w =>
            {
                var type = (SensorType)w.Type!.Value;
                return new Sensor
                {
                    SiteId = site.Id,
                    Name = w.Name.Trim(),
                    Description = string.IsNullOrWhiteSpace(w.Description) ? null : w.Description.Trim(),
                    Type = type,
                    Unit = SensorMeta.GetDefaultUnit(type),
                    Status = SensorStatus.Offline,
                    Token = Guid.NewGuid(),
                    LastSeen = DateTime.UtcNow
                };
            }).ToList();
            db.Sensors.AddRange(created);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }

        // Outside the lock and the transaction: register the new sensors in the cache.
        foreach (var s in created) _data.RegisterInCache(s, tenantId);
        _log.LogInformation("Provisioning via {ApiKey} ({KeyName}) in tenant {TenantId}: site {SiteId} '{SiteName}' created={SiteCreated}, sensors created={Created} requested={Requested}",
            caller.KeyDisplay, caller.KeyName, tenantId, site.Id, site.Name, siteCreated, created.Count, wanted.Count);

        // This is a fresh read in its own context. It returns every sensor of the site, including
        // ones created by earlier calls, not only the ones created here.
        var detail = await GetSiteAsync(tenantId, site.Id, ct)
            ?? throw new InvalidOperationException($"Site {site.Id} vanished after provisioning.");

        // Every sensor of the site once, each marked whether this call created it.
        var createdIds = created.Select(s => s.Id).ToHashSet();
        return new EnsureOutcome(new EnsureSiteResponse(
            detail.Id, detail.Name, siteCreated,
            detail.Sensors.Select(s => s with { Created = createdIds.Contains(s.Id) }).ToList()), null);
    }

    // ---- People ------------------------------------------------------------------

    /// <summary>
    /// Lists the tenant's people together with their tracker tokens.
    /// </summary>
    public async Task<ApiPersonList> ListPeopleAsync(int tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await db.Persons.AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .OrderBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);
        return new ApiPersonList(await ToApiAsync(db, rows, null, ct));
    }

    /// <summary>
    /// Validates an <c>ensure-people</c> request, returning the problems (empty when the request is
    /// acceptable). Does not look at the database.
    /// </summary>
    public static IReadOnlyList<ApiErrorDetail> ValidatePeople(EnsurePeopleRequest request)
    {
        var errors = new List<ApiErrorDetail>();
        if (request is null)
        {
            errors.Add(new ApiErrorDetail("body", "A JSON body is required."));
            return errors;
        }
        var wanted = request.People ?? [];
        if (wanted.Count == 0)
        {
            errors.Add(new ApiErrorDetail("people", "At least one person is required."));
            return errors;
        }
        if (wanted.Count > MaxPeoplePerRequest)
        {
            errors.Add(new ApiErrorDetail("people", $"At most {MaxPeoplePerRequest} people per request."));
            return errors;
        }
        for (var i = 0; i < wanted.Count; i++)
        {
            var p = wanted[i];
            var field = $"people[{i}]";
            if (p is null) { errors.Add(new ApiErrorDetail(field, "Must be an object.")); continue; }
            CheckName(p.Name, field + ".name", errors);
            if ((p.Description?.Length ?? 0) > MaxDescriptionLength)
                errors.Add(new ApiErrorDetail(field + ".description", $"At most {MaxDescriptionLength} characters."));
        }
        return errors;
    }

    /// <summary>
    /// Makes sure every listed person exists, together with a tracker sensor for each new one,
    /// creating both in one transaction.
    /// People are matched by name (case-insensitively); one that already exists is left as it is.
    /// The response lists the requested people, each marked whether this call created it.
    /// </summary>
    public async Task<EnsurePeopleResponse> EnsurePeopleAsync(int tenantId, EnsurePeopleRequest request, ApiCaller caller, CancellationToken ct = default)
    {
        // Grouping ignores case and trims the name, so "Ann" and " ann" become one person, taken
        // from the first entry.
        var wanted = request.People
            .GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()) // the same person named twice in one request is one person
            .ToList();

        var result = new List<Person>();
        var trackers = new List<Sensor>();
        HashSet<int> createdIds;

        using (await _locks.AcquireAsync(tenantId, ct))
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var existing = await db.Persons.Where(p => p.TenantId == tenantId).OrderBy(p => p.Id).ToListAsync(ct);
            var created = new List<Person>();
            foreach (var w in wanted)
            {
                var name = w.Name.Trim();
                // If several stored people share this name after trimming and ignoring case, the
                // one with the lowest Id is used, because existing is sorted by Id.
                var match = existing.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (match is not null) { result.Add(match); continue; }
                var person = new Person
                {
                    TenantId = tenantId,
                    Name = name,
                    Description = string.IsNullOrWhiteSpace(w.Description) ? null : w.Description.Trim(),
                    PulseEnabled = w.PulseEnabled ?? false
                };
                db.Persons.Add(person);
                created.Add(person);
                result.Add(person);
            }
            // People are saved first to get their generated Ids, which the trackers below store in
            // PersonId. Both saves commit together or not at all.
            await db.SaveChangesAsync(ct);

            // Every new person gets a tracker sensor of their own.
            trackers = created.Select(p => new Sensor
            {
                Name = p.Name,
                Type = SensorType.PulseTracker,
                Status = SensorStatus.Offline,
                Unit = "",
                PersonId = p.Id,
                Token = Guid.NewGuid(),
                LastSeen = DateTime.UtcNow
            }).ToList();
            db.Sensors.AddRange(trackers);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // The Ids are read after the commit, once SaveChangesAsync has filled them in.
            createdIds = created.Select(p => p.Id).ToHashSet();
        }

        foreach (var s in trackers) _data.RegisterInCache(s, tenantId);
        _log.LogInformation("Provisioning via {ApiKey} ({KeyName}) in tenant {TenantId}: people created={Created} requested={Requested}",
            caller.KeyDisplay, caller.KeyName, tenantId, createdIds.Count, wanted.Count);

        await using var read = await _dbFactory.CreateDbContextAsync(ct);
        // The result keeps request order with duplicates removed, and includes existing people as
        // well as new ones.
        return new EnsurePeopleResponse(createdIds.Count, await ToApiAsync(read, result, createdIds, ct));
    }

    /// <summary>Converts people to their API shape. People without a tracker fall back to their own token.</summary>
    private static async Task<List<ApiPerson>> ToApiAsync(ApplicationDbContext db, List<Person> people, HashSet<int>? createdIds = null, CancellationToken ct = default)
    {
        var ids = people.Select(p => p.Id).ToList();
        // People with several trackers get the token of the lowest-Id tracker. People with none
        // get their own Person.Token.
        var tokens = (await db.Sensors.AsNoTracking()
                .Where(s => s.Type == SensorType.PulseTracker && s.PersonId != null && ids.Contains(s.PersonId.Value))
                .OrderBy(s => s.Id)
                .Select(s => new { PersonId = s.PersonId!.Value, s.Token })
                .ToListAsync(ct))
            .GroupBy(s => s.PersonId)
            .ToDictionary(g => g.Key, g => g.First().Token);
        return people.Select(p => new ApiPerson(
                p.Id, p.Name, NullIfEmpty(p.Description), p.PulseEnabled, p.Status.ToString(), Utc(p.LastSeen),
                tokens.GetValueOrDefault(p.Id, p.Token), createdIds?.Contains(p.Id))).ToList();
    }

    // ---- Panels --------------------------------------------------------------------

    /// <summary>
    /// Lists the tenant's panels with their zones. Account codes are included.
    /// </summary>
    public async Task<ApiPanelList> ListPanelsAsync(int tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var panels = await db.AlarmPanels.AsNoTracking()
            .Include(p => p.Zones).Include(p => p.Site)
            .Where(p => p.TenantId == tenantId)
            .OrderBy(p => p.Name).ThenBy(p => p.Id)
            .ToListAsync(ct);
        return new ApiPanelList(panels.Select(p => ToApi(p)).ToList());
    }

    /// <summary>
    /// Validates an <c>ensure-panels</c> request, returning the problems (empty when the request is
    /// acceptable). Account codes and site names are also checked in
    /// <see cref="EnsurePanelsAsync"/>, which knows which panels and sites already exist.
    /// </summary>
    public static IReadOnlyList<ApiErrorDetail> ValidatePanels(EnsurePanelsRequest request)
    {
        var errors = new List<ApiErrorDetail>();
        if (request is null)
        {
            errors.Add(new ApiErrorDetail("body", "A JSON body is required."));
            return errors;
        }
        var wanted = request.Panels ?? [];
        if (wanted.Count == 0) { errors.Add(new ApiErrorDetail("panels", "At least one panel is required.")); return errors; }
        if (wanted.Count > MaxPanelsPerRequest)
        {
            errors.Add(new ApiErrorDetail("panels", $"At most {MaxPanelsPerRequest} panels per request."));
            return errors;
        }

        for (var i = 0; i < wanted.Count; i++)
        {
            var p = wanted[i];
            var field = $"panels[{i}]";
            if (p is null) { errors.Add(new ApiErrorDetail(field, "Must be an object.")); continue; }
            CheckName(p.Name, field + ".name", errors);
            if ((p.Description?.Length ?? 0) > MaxDescriptionLength)
                errors.Add(new ApiErrorDetail(field + ".description", $"At most {MaxDescriptionLength} characters."));
            // A blank siteName is not an error; the panel is simply created without a site.
            if (p.SiteName is not null && p.SiteName.Trim().Length > 0)
                CheckName(p.SiteName, field + ".siteName", errors);
            if (!string.IsNullOrWhiteSpace(p.AccountCode) && !AccountCodeShape.IsMatch(p.AccountCode.Trim()))
                errors.Add(new ApiErrorDetail(field + ".accountCode", "1–16 hexadecimal characters (0–9, A–F)."));

            var zones = p.Zones ?? [];
            if (zones.Count > MaxZonesPerPanel)
            {
                errors.Add(new ApiErrorDetail(field + ".zones", $"At most {MaxZonesPerPanel} zones per panel."));
                continue;
            }
            var numbers = new Dictionary<int, string>();
            for (var j = 0; j < zones.Count; j++)
            {
                var z = zones[j];
                var zField = $"{field}.zones[{j}]";
                if (z is null) { errors.Add(new ApiErrorDetail(zField, "Must be an object.")); continue; }
                CheckName(z.Name, zField + ".name", errors);
                // Zone numbers outside 0..65535, or a missing number, skip the duplicate check for
                // that zone.
                if (z.Number is not { } number || number < 0 || number > MaxZoneNumber)
                {
                    errors.Add(new ApiErrorDetail(zField + ".number", $"A number from 0 to {MaxZoneNumber}."));
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(z.Name))
                {
                    var name = z.Name.Trim();
                    // Repeating a zone number with the same name is allowed. A different name for
                    // the same number in one panel is rejected.
                    if (numbers.TryGetValue(number, out var otherName) && otherName != name)
                        errors.Add(new ApiErrorDetail(zField + ".number", $"Zone {number} appears more than once with different names."));
                    else
                        numbers[number] = name;
                }
            }
        }
        return errors;
    }

    /// <summary>
    /// Makes sure every listed panel exists and has at least the zones listed; zones that already
    /// exist keep their names.
    /// </summary>
    public async Task<EnsurePanelsOutcome> EnsurePanelsAsync(int tenantId, EnsurePanelsRequest request, ApiCaller caller, CancellationToken ct = default)
    {
        var wanted = request.Panels
            .GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()) // the same panel named twice in one request is one panel
            .ToList();

        var resultIds = new List<int>();
        var createdIds = new HashSet<int>();

        using (await _locks.AcquireAsync(tenantId, ct))
        {
            List<AlarmPanel> tenantPanels;
            List<Site> tenantSites;
            // This context is closed before any writes. The writes go through SensorDataService,
            // so the lists here are a snapshot taken under the tenant lock.
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            {
                tenantPanels = await db.AlarmPanels.AsNoTracking().Include(p => p.Zones)
                    .Where(p => p.TenantId == tenantId).OrderBy(p => p.Id).ToListAsync(ct);
                tenantSites = await db.Sites.AsNoTracking().Where(s => s.TenantId == tenantId).OrderBy(s => s.Id).ToListAsync(ct);
            }

            // Every check that can fail the request runs before anything is written, so a bad
            // request leaves the tenant untouched. Panels that already exist are kept as they are.
            var errors = new List<ApiErrorDetail>();
            var plans = new List<(EnsurePanelRequest Want, AlarmPanel? Existing, int? SiteId)>();
            var codesInRequest = new HashSet<string>();
            for (var i = 0; i < wanted.Count; i++)
            {
                var want = wanted[i];
                // Reports the caller's original index, matching the other ensure methods.
                var index = request.Panels.ToList().IndexOf(want);
                var name = want.Name.Trim();
                var existing = tenantPanels.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));

                int? siteId = null;
                // Site and account code are checked only for panels that will be created. An
                // existing panel ignores both fields in the request.
                if (existing is null)
                {
                    if (!string.IsNullOrWhiteSpace(want.SiteName))
                    {
                        var siteName = want.SiteName.Trim();
                        var matches = tenantSites.Where(s => string.Equals(s.Name.Trim(), siteName, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (matches.Count == 0) errors.Add(new ApiErrorDetail($"panels[{index}].siteName", $"No site named '{siteName}'. Create it first."));
                        else if (matches.Count > 1) errors.Add(new ApiErrorDetail($"panels[{index}].siteName", $"{matches.Count} sites are named '{siteName}'."));
                        else siteId = matches[0].Id;
                    }

                    if (!string.IsNullOrWhiteSpace(want.AccountCode))
                    {
                        // codesInRequest holds normalized codes, so two panels in one request
                        // asking for the same code in different forms collide here. The database
                        // check is given the trimmed form instead.
                        var code = SensorDataService.NormalizeAccountCode(want.AccountCode);
                        if (!codesInRequest.Add(code) || await _data.IsAccountCodeInUseAsync(want.AccountCode.Trim()))
                            errors.Add(new ApiErrorDetail($"panels[{index}].accountCode", $"Account code '{want.AccountCode.Trim().ToUpperInvariant()}' is already in use."));
                    }
                }
                plans.Add((want, existing, siteId));
            }
            if (errors.Count > 0)
                return new EnsurePanelsOutcome(null, new ApiError("Some panels cannot be created. Nothing was changed.", errors));

            // There is no shared transaction. Panels and zones written before a failure stay
            // written, even though the error message says nothing was changed.
            try
            {
                foreach (var (want, existing, siteId) in plans)
                {
                    var panelId = existing?.Id ?? 0;

                    if (existing is null)
                    {
                        var created = await CreatePanelAsync(tenantId, want, siteId);
                        panelId = created.Id;
                        createdIds.Add(panelId);
                    }
                    resultIds.Add(panelId);

                    // Zones are added only for numbers the panel lacks. For a new panel every
                    // listed zone is added, and a repeated number in the request is added only
                    // once.
                    var known = existing?.Zones.Select(z => z.ZoneNumber).ToHashSet() ?? [];
                    foreach (var z in want.Zones ?? [])
                    {
                        // Number is non-null because validation rejected zones without one.
                        if (!known.Add(z.Number!.Value)) continue; // a zone that exists keeps its name
                        await _data.UpsertPanelZoneAsync(new AlarmPanelZone { PanelId = panelId, ZoneNumber = z.Number.Value, ZoneName = z.Name.Trim() }, tenantId);
                    }
                }
            }
            catch (InvalidOperationException e) // an account code claimed between the check above and the write
            {
                return new EnsurePanelsOutcome(null, new ApiError(e.Message));
            }
        }

        _log.LogInformation("Provisioning via {ApiKey} ({KeyName}) in tenant {TenantId}: panels created={Created} requested={Requested}",
            caller.KeyDisplay, caller.KeyName, tenantId, createdIds.Count, wanted.Count);

        await using var read = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await read.AlarmPanels.AsNoTracking().Include(p => p.Zones).Include(p => p.Site)
            .Where(p => p.TenantId == tenantId && resultIds.Contains(p.Id)).OrderBy(p => p.Id)
            .ToListAsync(ct);
        var panelById = rows.ToDictionary(p => p.Id);
        return new EnsurePanelsOutcome(new EnsurePanelsResponse(createdIds.Count,
            resultIds.Select(id => panelById[id])
                .Select(p => ToApi(p, createdIds.Contains(p.Id)))
                .ToList()), null);
    }

    private async Task<AlarmPanel> CreatePanelAsync(int tenantId, EnsurePanelRequest want, int? siteId)
    {
        var requested = string.IsNullOrWhiteSpace(want.AccountCode) ? null : want.AccountCode.Trim();
        // A requested code is tried once, and its collision is passed to the caller. A generated
        // code is retried, for five attempts in all (attempt 0 to 4); the fifth failure
        // propagates.
        for (var attempt = 0; ; attempt++) // generated codes can collide; asking for one cannot
        {
            try
            {
                return await _data.CreateAlarmPanelAsync(new AlarmPanel
                {
                    TenantId = tenantId,
                    SiteId = siteId,
                    Name = want.Name.Trim(),
                    Description = string.IsNullOrWhiteSpace(want.Description) ? null : want.Description.Trim(),
                    AccountCode = requested ?? SensorDataService.GenerateAccountCode()
                });
            }
            catch (InvalidOperationException) when (requested is null && attempt < 4) { }
        }
    }

    private static ApiPanel ToApi(AlarmPanel p, bool? created = null) => new(
        p.Id, p.Name, NullIfEmpty(p.Description), p.AccountCode, p.SiteId, p.Site?.Name,
        !string.IsNullOrEmpty(p.EncryptionKey),
        p.Zones.OrderBy(z => z.ZoneNumber).Select(z => new ApiPanelZone(z.ZoneNumber, z.ZoneName)).ToList(),
        created);

    private static void CheckName(string? name, string field, List<ApiErrorDetail> errors)
    {
        // A null or whitespace-only name counts as missing. The length limit applies to the
        // trimmed name, so 100 characters with surrounding spaces still passes.
        var n = name?.Trim() ?? "";
        if (n.Length == 0) { errors.Add(new ApiErrorDetail(field, "Required.")); return; }
        if (n.Length > MaxNameLength) { errors.Add(new ApiErrorDetail(field, $"At most {MaxNameLength} characters.")); return; }
        // Control characters such as tab or newline are rejected anywhere in the name.
        if (n.Any(char.IsControl)) errors.Add(new ApiErrorDetail(field, "Contains invalid characters."));
    }

    private static ApiSensor ToApi(Sensor s, bool? created = null) => new(
        s.Id, s.Name, (int)s.Type, SensorMeta.GetName(s.Type), s.Unit, s.Status.ToString(), Utc(s.LastSeen), s.Token, created);

    /// <summary>
    /// Marks stored times as UTC without converting them, on the basis that they were written as
    /// UTC; DateTime.UtcNow is used above.
    /// </summary>
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// Empty stored descriptions are returned as null, so an unset description always reads as
    /// null.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
