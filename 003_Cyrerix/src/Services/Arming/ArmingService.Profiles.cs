using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Devices;
using System.Globalization;
using System.Text.Json;

namespace Cyrerix.Services.Arming;

/// <summary>
/// Arming profiles: named groups of alarm sensors that are armed and disarmed
/// as one.
///
/// This lives on the central server so the answer to "is it armed" is the
/// same wherever the question is asked. Gateways merely learn about changes
/// so their rule engines can react.
///
/// Membership is by sensor. An alarm that belongs to no profile is not
/// watched by that profile.
/// </summary>
public sealed partial class ArmingService
{
    public const int MaxNameLength = 100;
    public const int MaxProfilesPerPlace = 50;
    public const int MaxSensorsPerProfile = 500;

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ArmingCache _cache;
    private readonly ArmingUpdateService _updates;
    private readonly TimeProvider _time;
    private readonly ILogger<ArmingService> _log;
    private readonly ArmingEventQueue? _events;

    /// <summary>
    /// Keyed per rule, profile and direction, one pass per 10 seconds; a rule firing repeatedly on
    /// the same trigger cannot flap a profile. Arm and disarm keys differ, so a rule may arm and
    /// then disarm within the window.
    /// </summary>
    private readonly RateGate _perRuleTarget = new(1, TimeSpan.FromSeconds(10));

    public ArmingService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        ArmingCache cache,
        ArmingUpdateService updates,
        TimeProvider time,
        ILogger<ArmingService> log,
        ArmingEventQueue? events = null)
    {
        _dbFactory = dbFactory;
        _cache     = cache;
        _updates   = updates;
        _time      = time;
        _log       = log;
        _events    = events;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    // -----------------------------------------------------------------
    // Profiles
    // -----------------------------------------------------------------

    /// <summary>
    /// The profiles of a place with their members.
    ///
    /// <paramref name="siteId"/> is a place id. Because profiles, sites and
    /// sensors all live on the central server, a whole-place profile can be
    /// listed without involving any gateway.
    /// </summary>
    public async Task<List<ArmingProfileView>> GetProfilesAsync(int tenantId, int siteId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var profiles = await db.ArmingProfiles.AsNoTracking()
            .Where(p => p.SiteId == siteId && p.TenantId == tenantId)
            .OrderBy(p => p.Name)
            .ToListAsync();

        // Returns early so no member or sensor query runs for a place with no profiles.
        if (profiles.Count == 0) return new();

        var ids = profiles.Select(p => p.Id).ToList();

        var memberRows = await db.ArmingProfileSensors.AsNoTracking()
            .Where(m => ids.Contains(m.ProfileId))
            .ToListAsync();

        var read = await ReadSensorsAsync(db, tenantId, siteId,
            memberRows.Select(m => m.SensorId).Distinct().ToList(), Now);

        return profiles.Select(p =>
        {
            // Bypass is shown only while armed; a leftover set on a disarmed profile is ignored.
            var bypassed = ArmingCache.ParseBypassed(p.BypassedJson);
            var members = memberRows
                .Where(m => m.ProfileId == p.Id)
                .Select(m => read.GetValueOrDefault(m.SensorId))
                .Where(s => s != null)
                .Select(s => new ArmingMember(s!.Id, s.Name, s.Type, s.State,
                    Bypassed: p.ArmedAt != null && bypassed.Contains(s.Id)))
                .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return new ArmingProfileView(
                p.Id, p.SiteId, p.Name, p.AllowBypass,
                p.ArmedAt == null ? null : DateTime.SpecifyKind(p.ArmedAt.Value, DateTimeKind.Utc),
                p.ArmedBy, members);
        }).ToList();
    }

    /// <summary>
    /// Every profile of an organisation across all of its places.
    /// </summary>
    public async Task<List<(ArmingProfile Profile, string SiteName)>> GetTenantProfilesAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var rows = await db.ArmingProfiles.AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .Join(db.Sites.AsNoTracking().Where(s => s.TenantId == tenantId), p => p.SiteId, s => s.Id,
                  (p, s) => new { Profile = p, SiteName = s.Name })
            .OrderBy(r => r.SiteName).ThenBy(r => r.Profile.Name)
            .ToListAsync();

        return rows.Select(r => (r.Profile, r.SiteName)).ToList();
    }

    /// <summary>
    /// Who can be given to a profile: the sensors of a place that report
    /// open or closed, triggered or clear.
    /// </summary>
    public async Task<List<EligibleSensor>> GetEligibleSensorsAsync(int tenantId, int siteId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var sensors = await db.Sensors.AsNoTracking()
            .Where(s => s.SiteId == siteId && s.Site!.TenantId == tenantId)
            .Select(s => new { s.Id, s.Name, s.Type, s.ZoneId,
                               HasLimits = s.HighLimit != null || s.LowLimit != null })
            .ToListAsync();

        return sensors
            .Where(s => SensorMeta.CountsAsAlarm(s.Type, s.HasLimits))
            .Select(s => new EligibleSensor(s.Id, s.Name, s.Type, s.ZoneId))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Which sensors belong to a profile. The management dialog shows the
    /// existing choice when it opens.
    /// </summary>
    public async Task<List<int>> GetMemberIdsAsync(int tenantId, int profileId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var belongs = await db.ArmingProfiles.AsNoTracking()
            .AnyAsync(p => p.Id == profileId && p.TenantId == tenantId);
        // An id from another tenant yields an empty list, the same as a profile with no members.
        if (!belongs) return new();

        return await db.ArmingProfileSensors.AsNoTracking()
            .Where(m => m.ProfileId == profileId)
            .Select(m => m.SensorId)
            .ToListAsync();
    }

    /// <summary>
    /// Creates a profile with its members.
    ///
    /// Only sensors that report open or closed, triggered or clear may be
    /// members.
    /// </summary>
    public async Task<ArmingProfile> CreateProfileAsync(int tenantId, int siteId, string name,
        bool allowBypass, IEnumerable<int> sensorIds)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var placeOk = await db.Sites.AnyAsync(s => s.Id == siteId && s.TenantId == tenantId);
        if (!placeOk) throw new UnauthorizedAccessException("The place does not belong to your organisation.");

        // Counts profiles of the place under any tenant; the place was just checked to belong to
        // this tenant.
        var existing = await db.ArmingProfiles.CountAsync(p => p.SiteId == siteId);
        if (existing >= MaxProfilesPerPlace)
            throw new ArgumentException($"A place can have at most {MaxProfilesPerPlace} profiles.");

        var profile = new ArmingProfile { TenantId = tenantId, SiteId = siteId, CreatedAt = Now };
        // Validation runs before the transaction so bad input throws without opening one; the name
        // check there is advisory and the unique index decides races.
        var ids = await ApplyAsync(db, profile, name, allowBypass, sensorIds);

        await using var tx = await db.Database.BeginTransactionAsync();

        db.ArmingProfiles.Add(profile);
        // The unique index on SiteId+Name is the unambiguous backstop
        // for two people creating the same name at once.
        await SaveAsync(db, profile.Name);

        db.ArmingProfileSensors.AddRange(ids.Select(id =>
            new ArmingProfileSensor { ProfileId = profile.Id, SensorId = id }));
        await db.SaveChangesAsync();

        await tx.CommitAsync();

        // Refresh runs after commit so the cache reload reads the committed rows; a failure here
        // leaves the data saved but the cache stale until the next refresh.
        await RefreshAsync(tenantId, new[] { siteId });
        return profile;
    }

    /// <summary>
    /// Renames a profile and changes its members or bypass setting.
    ///
    /// Membership changes apply at once, including to a profile that is
    /// already armed. A bypass grant is dropped for any sensor that has left
    /// the profile.
    /// </summary>
    public async Task UpdateProfileAsync(int tenantId, int profileId, string name,
        bool allowBypass, IEnumerable<int> sensorIds)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var profile = await db.ArmingProfiles
            .FirstOrDefaultAsync(p => p.Id == profileId && p.TenantId == tenantId)
            ?? throw new UnauthorizedAccessException("Profile not found.");

        var ids = await ApplyAsync(db, profile, name, allowBypass, sensorIds);

        // While armed, the bypass set lives on the profile; trim it to the
        // new membership here rather than at the next arm.
        if (profile.ArmedAt != null)
        {
            var kept = ArmingCache.ParseBypassed(profile.BypassedJson)
                .Where(ids.Contains).ToList();
            profile.BypassedJson = kept.Count == 0 ? null : JsonSerializer.Serialize(kept);
        }

        await using var tx = await db.Database.BeginTransactionAsync();

        // Membership is replaced wholesale: delete all rows, then insert the new set, inside one
        // transaction so readers never see a half-updated profile.
        await db.ArmingProfileSensors.Where(m => m.ProfileId == profileId).ExecuteDeleteAsync();

        db.ArmingProfileSensors.AddRange(ids.Select(id =>
            new ArmingProfileSensor { ProfileId = profileId, SensorId = id }));
        await SaveAsync(db, profile.Name);

        await tx.CommitAsync();

        await RefreshAsync(tenantId, new[] { profile.SiteId });
    }

    /// <summary>
    /// Removes a profile and its memberships.
    ///
    /// Deleting an armed profile records a disarm in the audit history: a
    /// profile vanishing while the place reads "armed" would otherwise leave
    /// no trace of what happened.
    /// </summary>
    public async Task DeleteProfileAsync(int tenantId, int profileId, ArmActor? actor = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        var profile = await db.ArmingProfiles
            .FirstOrDefaultAsync(p => p.Id == profileId && p.TenantId == tenantId)
            ?? throw new UnauthorizedAccessException("Profile not found.");

        var now = Now;
        NormalizedEvent? disarmed = null;

        // The disarm audit event is written in the same transaction as the delete, so a deleted
        // armed profile always leaves its disarm record.
        var tx = await db.Database.BeginTransactionAsync();
        try
        {
            if (profile.ArmedAt != null)
            {
                disarmed = await NewEventAsync(db, profile, "ProfileDisarmed",
                    EventNature.OpenClose, EventSeverity.High,
                    "Disarmed because the profile was deleted by "
                        + (actor ?? ArmActor.System(tenantId)).Describe(), now);
                db.NormalizedEvents.Add(disarmed);
            }

            await db.ArmingProfileSensors.Where(m => m.ProfileId == profileId).ExecuteDeleteAsync();
            db.ArmingProfiles.Remove(profile);
            await db.SaveChangesAsync();

            await tx.CommitAsync();
        }
        finally
        {
            await tx.DisposeAsync();
        }

        _log.LogInformation("Arming profile {ProfileId} deleted from place {SiteId} by tenant {TenantId}",
            profileId, profile.SiteId, tenantId);

        await RefreshAsync(tenantId, new[] { profile.SiteId });

        // Published after commit and refresh; a delete of a disarmed profile publishes nothing.
        if (disarmed != null) Publish(profile, disarmed, actor);
    }

    // -----------------------------------------------------------------
    // Arming
    // -----------------------------------------------------------------

    /// <summary>
    /// Arms a profile. Open members refuse the arming unless the profile
    /// allows bypass; members that are not reporting are noted.
    /// </summary>
    public async Task<ArmingResult> ArmAsync(int profileId, ArmActor actor, bool confirmBypass = false)
    {
        if (!await IsAllowedActorAsync(actor))
            return ArmingResult.Of(ArmOutcome.Refused, "You are not a member of this organisation.");

        var now = Now;
        if (actor.Kind == ArmActorKind.Rule
            && !_perRuleTarget.TryAcquire($"{actor.RuleId}:{profileId}:arm", now))
        {
            _log.LogDebug("Rule {RuleId}: arming profile {ProfileId} skipped by the repeat guard",
                actor.RuleId, profileId);
            return ArmingResult.Of(ArmOutcome.Refused,
                "Skipped: this rule armed the profile less than 10 seconds ago.");
        }

        using var db = await _dbFactory.CreateDbContextAsync();

        var profile = await db.ArmingProfiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == profileId && p.TenantId == actor.TenantId);
        if (profile == null) return ArmingResult.Of(ArmOutcome.Refused, "Profile not found.");
        if (profile.ArmedAt != null) return ArmingResult.Of(ArmOutcome.AlreadyArmed, $"{profile.Name} is already armed.");

        var memberIds = await db.ArmingProfileSensors.AsNoTracking()
            .Where(m => m.ProfileId == profileId)
            .Select(m => m.SensorId)
            .ToListAsync();

        var read = await ReadSensorsAsync(db, actor.TenantId, profile.SiteId, memberIds, now);
        // Members that ReadSensorsAsync does not return (for example sensors no longer in this
        // place or tenant) drop out here and count neither as open nor as silent.
        var all = read.Values.ToList();

        var open = all.Where(m => m.State == ArmingSensorState.Open)
            .Select(m => new ArmingSensorRef(m.Id, m.Name)).ToList();
        var silent = all.Where(m => m.State == ArmingSensorState.NotReporting)
            .Select(m => new ArmingSensorRef(m.Id, m.Name)).ToList();

        // An empty profile is refused before the open check, so a profile whose members were all
        // deleted or moved cannot be armed as guarding nothing.
        if (all.Count == 0)
            return await RefuseAsync(db, profile, actor,
                $"{profile.Name} has no sensors to guard. Add sensors to the profile first.",
                Array.Empty<ArmingSensorRef>(), silent, now);

        if (open.Count > 0 && !profile.AllowBypass)
            return await RefuseAsync(db, profile, actor,
                $"{profile.Name} cannot be armed: {Names(open)} {(open.Count == 1 ? "is" : "are")} open.",
                open, silent, now);

        // Where bypass is allowed, arming with anything open is a choice a
        // person has to confirm. A rule or schedule decided beforehand.
        if (open.Count > 0 && actor.Kind == ArmActorKind.User && !confirmBypass)
            return new ArmingResult(ArmOutcome.NeedsConfirmation,
                $"{Names(open)} {(open.Count == 1 ? "is" : "are")} open. Arm {profile.Name} anyway?",
                open, silent, Array.Empty<ArmingSensorRef>());

        var by = actor.Describe();
        // Bypassed ids are stored only while armed and cleared on disarm; null rather than "[]"
        // when nothing is open, which ParseBypassed reads back as an empty set.
        var bypassedJson = open.Count == 0 ? null
            : JsonSerializer.Serialize(open.Select(o => o.Id).ToList());

        NormalizedEvent ev;
        var tx = await db.Database.BeginTransactionAsync();
        try
        {
            // Only set when not already set, so two people arming at once
            // agree on one winner and one audit trail.
            var changed = await db.ArmingProfiles
                .Where(p => p.Id == profileId && p.TenantId == actor.TenantId && p.ArmedAt == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.ArmedAt, now)
                    .SetProperty(p => p.ArmedBy, by)
                    .SetProperty(p => p.BypassedJson, bypassedJson));

            // Returning inside the try still disposes the transaction in finally without
            // committing, so nothing is written and no event is published for the losing request.
            if (changed == 0)
                return ArmingResult.Of(ArmOutcome.AlreadyArmed, $"{profile.Name} is already armed.");

            var detail = $"Armed by {by}";
            if (open.Count > 0) detail += $"; open {(open.Count == 1 ? "sensor" : "sensors")} bypassed: {Names(open)}";
            if (silent.Count > 0) detail += $"; not reporting: {Names(silent)}";

            ev = await NewEventAsync(db, profile, "ProfileArmed",
                EventNature.OpenClose, EventSeverity.High, detail, now);
            db.NormalizedEvents.Add(ev);
            await db.SaveChangesAsync();

            await tx.CommitAsync();
        }
        finally
        {
            await tx.DisposeAsync();
        }

        _log.LogInformation(
            "Arming profile {ProfileId} '{Profile}' of place {SiteId} armed by {Actor} ({Bypassed} bypassed)",
            profileId, profile.Name, profile.SiteId, by, open.Count);

        await RefreshAsync(actor.TenantId, new[] { profile.SiteId });
        Publish(profile, ev, actor);

        return new ArmingResult(ArmOutcome.Armed, $"{profile.Name} is armed.",
            Array.Empty<ArmingSensorRef>(), silent, open);
    }

    /// <summary>
    /// Disarms a profile. Needs no confirmation.
    /// </summary>
    public async Task<ArmingResult> DisarmAsync(int profileId, ArmActor actor)
    {
        if (!await IsAllowedActorAsync(actor))
            return ArmingResult.Of(ArmOutcome.Refused, "You are not a member of this organisation.");

        var now = Now;
        if (actor.Kind == ArmActorKind.Rule
            && !_perRuleTarget.TryAcquire($"{actor.RuleId}:{profileId}:disarm", now))
        {
            _log.LogDebug("Rule {RuleId}: disarming profile {ProfileId} skipped by the repeat guard",
                actor.RuleId, profileId);
            return ArmingResult.Of(ArmOutcome.Refused,
                "Skipped: this rule disarmed the profile less than 10 seconds ago.");
        }

        using var db = await _dbFactory.CreateDbContextAsync();

        var profile = await db.ArmingProfiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == profileId && p.TenantId == actor.TenantId);
        if (profile == null) return ArmingResult.Of(ArmOutcome.Refused, "Profile not found.");
        if (profile.ArmedAt == null)
            return ArmingResult.Of(ArmOutcome.AlreadyDisarmed, $"{profile.Name} is already disarmed.");

        NormalizedEvent ev;
        var tx = await db.Database.BeginTransactionAsync();
        try
        {
            // Mirror of the arm update: only the request that finds ArmedAt still set clears it
            // and writes the disarm event.
            var changed = await db.ArmingProfiles
                .Where(p => p.Id == profileId && p.TenantId == actor.TenantId && p.ArmedAt != null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.ArmedAt, (DateTime?)null)
                    .SetProperty(p => p.ArmedBy, (string?)null)
                    .SetProperty(p => p.BypassedJson, (string?)null));

            if (changed == 0)
                return ArmingResult.Of(ArmOutcome.AlreadyDisarmed, $"{profile.Name} is already disarmed.");

            ev = await NewEventAsync(db, profile, "ProfileDisarmed",
                EventNature.OpenClose, EventSeverity.High,
                $"Disarmed by {actor.Describe()}", now);
            db.NormalizedEvents.Add(ev);
            await db.SaveChangesAsync();

            await tx.CommitAsync();
        }
        finally
        {
            await tx.DisposeAsync();
        }

        _log.LogInformation("Arming profile {ProfileId} '{Profile}' of place {SiteId} disarmed by {Actor}",
            profileId, profile.Name, profile.SiteId, actor.Describe());

        await RefreshAsync(actor.TenantId, new[] { profile.SiteId });
        Publish(profile, ev, actor);

        return ArmingResult.Of(ArmOutcome.Disarmed, $"{profile.Name} is disarmed.");
    }

    // -----------------------------------------------------------------
    // Distribution
    // -----------------------------------------------------------------

    /// <summary>
    /// Makes a change of arming visible: the central cache first, so the place
    /// reads correctly the instant the user reloads, then the gateways of
    /// every given site, so their automatic rules can react.
    /// </summary>
    public async Task RefreshAsync(int tenantId, IEnumerable<int> siteIds)
    {
        // The whole tenant is reloaded once, then each distinct site's gateways are notified.
        await _cache.ReloadTenantAsync(tenantId);

        foreach (var siteId in siteIds.Distinct())
            await _updates.NotifyAsync(tenantId, siteId);
    }

    // -----------------------------------------------------------------
    // Internals
    // -----------------------------------------------------------------

    private sealed record Read(int Id, string Name, SensorType Type, ArmingSensorState State);

    /// <summary>
    /// The given sensors that are in the place and the organisation, with the state arming looks
    /// at: offline, never reported or past its uptime threshold is not reporting; an active alarm
    /// reading is open; anything else is closed.
    /// </summary>
    private static async Task<Dictionary<int, Read>> ReadSensorsAsync(ApplicationDbContext db,
        int tenantId, int siteId, List<int> sensorIds, DateTime now)
    {
        var sensors = await db.Sensors.AsNoTracking()
            .Where(s => sensorIds.Contains(s.Id) && s.SiteId == siteId && s.Site!.TenantId == tenantId)
            .Select(s => new { s.Id, s.Name, s.Type, s.CurrentValue, s.Status, s.LastSeen,
                               s.MonitorUptime, s.UptimeThresholdMinutes,
                               HasLimits = s.HighLimit != null || s.LowLimit != null })
            .ToListAsync();

        return sensors.ToDictionary(s => s.Id, s =>
        {
            var silent = s.Status == SensorStatus.Offline || s.CurrentValue == null
                || (s.MonitorUptime && s.UptimeThresholdMinutes is { } limit && s.LastSeen < now.AddMinutes(-limit));
            var state = silent ? ArmingSensorState.NotReporting
                : SensorMeta.IsActive(s.Type, s.CurrentValue, s.HasLimits) == true ? ArmingSensorState.Open
                : ArmingSensorState.Closed;
            return new Read(s.Id, s.Name, s.Type, state);
        });
    }

    /// <summary>
    /// Only User actors are checked against tenant membership per call; other kinds return true
    /// without a database read.
    /// </summary>
    private async Task<bool> IsAllowedActorAsync(ArmActor actor)
    {
        // A rule or a schedule acts on the authority the configuration was
        // made under; its tenant was taken from that configuration.
        if (actor.Kind != ArmActorKind.User) return true;
        // An empty UserId is rejected before querying, so an unidentified person is never matched
        // to a membership row.
        if (string.IsNullOrEmpty(actor.UserId)) return false;

        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.TenantUsers.AnyAsync(t => t.TenantId == actor.TenantId && t.UserId == actor.UserId);
    }

    /// <summary>
    /// Records a refused arming, so nobody has to ask afterwards why an
    /// arming did not happen.
    /// </summary>
    private async Task<ArmingResult> RefuseAsync(ApplicationDbContext db, ArmingProfile profile,
        ArmActor actor, string message,
        IReadOnlyList<ArmingSensorRef> open, IReadOnlyList<ArmingSensorRef> silent, DateTime now)
    {
        var ev = await NewEventAsync(db, profile, "ArmRefused",
            EventNature.Status, EventSeverity.Low,
            $"{message} (requested by {actor.Describe()})", now);
        db.NormalizedEvents.Add(ev);
        await db.SaveChangesAsync();

        _log.LogInformation("Arming profile {ProfileId} refused for {Actor}: {Message}",
            profile.Id, actor.Describe(), message);

        // Refusals are published too, so rules can react to an arming that did not happen; no
        // transaction is needed for the single event insert.
        Publish(profile, ev, actor);

        return new ArmingResult(ArmOutcome.Refused, message, open, silent, Array.Empty<ArmingSensorRef>());
    }

    /// <summary>
    /// Builds the audit event for an arming change or a refused arming.
    /// </summary>
    private static async Task<NormalizedEvent> NewEventAsync(ApplicationDbContext db,
        ArmingProfile profile, string eventType, EventNature nature, EventSeverity severity,
        string text, DateTime now)
    {
        var siteName = await db.Sites.AsNoTracking()
            .Where(s => s.Id == profile.SiteId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync();

        return new NormalizedEvent
        {
            Timestamp = now,
            Domain = "Automation",
            Category = "Arming",
            EventType = eventType,
            Nature = nature,
            Severity = severity,
            Protocol = "Cyrerix",
            SourceName = profile.Name,
            SiteName = siteName,
            Zone = siteName,
            RawPayload = text,
            TenantId = profile.TenantId,
            SiteId = profile.SiteId,
        };
    }

    /// <summary>
    /// Tells rules elsewhere that the profile changed. The write already
    /// committed, so the state holds even when the queue shed the event.
    /// </summary>
    private void Publish(ArmingProfile profile, NormalizedEvent ev, ArmActor? actor)
    {
        // With no queue registered, changes are still saved and cached; only the notification to
        // rules is skipped.
        if (_events == null) return;

        var change = new ArmingChange(profile.TenantId, profile.SiteId, profile.Id, profile.Name,
            ev.EventType, ev.Id, ev.Timestamp, ev.SiteName,
            actor?.Kind == ArmActorKind.Rule ? actor.RuleId : null);

        // Publish is only ever called after the event has been saved, so ev.Id refers to a stored
        // row even when the queue drops the change.
        if (!_events.TryEnqueue(change))
            _log.LogWarning(
                "Arming event queue is full; rules were not told about {EventType} of profile {ProfileId}",
                ev.EventType, profile.Id);
    }

    /// <summary>
    /// Lists up to four names in full, otherwise four plus a count: A, B and C; or for six sensors
    /// "A, B, C, D and 2 more". An empty list gives "".
    /// </summary>
    private static string Names(IReadOnlyList<ArmingSensorRef> sensors)
    {
        var names = sensors.Take(4).Select(s => s.Name).ToList();
        if (sensors.Count <= 4)
        {
            if (names.Count > 1) return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
            return names.FirstOrDefault() ?? "";
        }

        return string.Join(", ", names) + " and "
            + (sensors.Count - 4).ToString(CultureInfo.InvariantCulture) + " more";
    }

    private static async Task<HashSet<int>> ApplyAsync(ApplicationDbContext db, ArmingProfile profile,
        string name, bool allowBypass, IEnumerable<int> sensorIds)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Profile name is required.");
        if (name.Length > MaxNameLength)
            throw new ArgumentException($"Profile name can be at most {MaxNameLength} characters.");

        // Duplicates collapse here, so the same id twice counts once against the limit and gives
        // one member row.
        var ids = sensorIds.ToHashSet();
        if (ids.Count > MaxSensorsPerProfile)
            throw new ArgumentException($"A profile can have at most {MaxSensorsPerProfile} sensors.");

        if (ids.Count > 0)
        {
            var sensors = await db.Sensors.AsNoTracking()
                .Where(s => ids.Contains(s.Id) && s.SiteId == profile.SiteId && s.Site!.TenantId == profile.TenantId)
                .Select(s => new { s.Id, s.Name, s.Type, HasLimits = s.HighLimit != null || s.LowLimit != null })
                .ToListAsync();

            // A count mismatch means at least one id was unknown or belongs to another place or
            // tenant; the message does not say which.
            if (sensors.Count != ids.Count)
                throw new ArgumentException("A selected sensor does not belong to this place.");

            var bad = sensors.FirstOrDefault(s =>
                !SensorMeta.CountsAsAlarm(s.Type, s.HasLimits));
            if (bad != null)
                throw new ArgumentException(
                    $"{bad.Name} cannot be part of a profile: only sensors that are open or closed, triggered or clear can be armed.");
        }

        // Excludes the profile itself so renaming to its own current name is allowed; for a new
        // profile Id is still 0.
        var taken = await db.ArmingProfiles.AsNoTracking()
            .AnyAsync(p => p.SiteId == profile.SiteId && p.Id != profile.Id && p.Name == name);
        if (taken) throw new ArgumentException($"A profile named '{name}' already exists in this place.");

        profile.Name = name;
        profile.AllowBypass = allowBypass;
        return ids;
    }

    /// <summary>
    /// Saves and turns a race on the unique-name backstop into a friendly message.
    /// </summary>
    private static async Task SaveAsync(ApplicationDbContext db, string name)
    {
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE",
            StringComparison.OrdinalIgnoreCase) == true)
        {
            throw new ArgumentException($"A profile named '{name}' already exists in this place.");
        }
    }
}
