/*
 * Manages a tenant's schedules. Reads come from the database, or from the compiled ScheduleCache
 * in the case of GetRowsAsync. Every write runs in a fixed order: Validate canonicalises the
 * input, EnsureNameFreeAsync checks the name, SaveAsync stores the row, and then the tenant's
 * cache is reloaded so later reads see the change. Each method opens and disposes its own
 * DbContext from the factory. Deletion is refused while any cached rule still references the
 * schedule, either through a condition or through its scope.
 */
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Services.Schedules;

public class ScheduleService
{
    private readonly IDbContextFactory<Data.ApplicationDbContext> _dbFactory;
    /// <summary>
    /// Holds compiled schedules per tenant. It is reloaded after every successful create, update
    /// and delete.
    /// </summary>
    private readonly ScheduleCache _cache;
    /// <summary>
    /// Used only to find rules that reference a schedule, so that a delete can be blocked.
    /// </summary>
    private readonly RuleCache _rules;
    private readonly ILogger<ScheduleService> _log;

    public const int MaxNameLength = 100;
    public const int MaxDescriptionLength = 500;
    /// <summary>
    /// Enforced only in CreateAsync with &gt;=, so with 200 existing schedules the next create
    /// throws.
    /// </summary>
    public const int MaxPerTenant = 200;

    public ScheduleService(
        IDbContextFactory<Data.ApplicationDbContext> dbFactory,
        ScheduleCache cache,
        RuleCache rules,
        ILogger<ScheduleService> log)
    {
        _dbFactory = dbFactory;
        _cache = cache;
        _rules = rules;
        _log = log;
    }

    /// <summary>Schedule list for the editor's schedule picker.</summary>
    public async Task<List<Models.Schedule>> GetSchedulesAsync(int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Schedules.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Builds its rows from the compiled cache rather than the database, sorted case-insensitively
    /// by current culture. The zone resolved for each schedule is passed to both evaluator calls,
    /// so the active state and the next transition are computed against the same zone.
    /// </summary>
    public async Task<List<ScheduleRow>> GetRowsAsync(int tenantId, TimeZoneInfo tenantZone, DateTime utcNow)
    {
        var rows = new List<ScheduleRow>();
        var compiled = await _cache.ForTenantAsync(tenantId);
        foreach (var s in compiled.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var zone = s.ZoneFor(tenantZone);
            rows.Add(new ScheduleRow(
                s.Id,
                s.Name,
                s.Description,
                s.TimeZoneId,
                s.Definition.Entries.Count,
                ScheduleEvaluator.IsActive(s.Definition, utcNow, zone),
                ScheduleEvaluator.NextTransition(s.Definition, utcNow, zone, 400),
                s.UpdatedAt));
        }
        return rows;
    }

    public async Task<Models.Schedule?> GetScheduleAsync(int scheduleId, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant filter makes an id that belongs to another tenant return null, exactly like
        // an id that does not exist.
        return await db.Schedules.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == scheduleId && s.TenantId == tenantId);
    }

    /// <returns>The stored schedule, whose <c>DefinitionJson</c> is the canonical form.</returns>
    /// <exception cref="ArgumentException">On invalid input — a user error, not an infrastructure fault.</exception>
    public async Task<Models.Schedule> CreateAsync(
        int tenantId, string name, string? description, string? timeZoneId, Models.ScheduleDefinition definition)
    {
        // Validation runs before a context is opened, so bad input throws ArgumentException
        // without touching the database.
        var (cleanName, cleanDescription, zone, json) = Validate(name, description, timeZoneId, definition);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var count = await db.Schedules.CountAsync(s => s.TenantId == tenantId);
        if (count >= MaxPerTenant)
            throw new ArgumentException($"An organisation can have at most {MaxPerTenant} schedules.");
        // Passes 0 as ownId because the new row has no id yet, so no stored row is excluded from
        // the check.
        await EnsureNameFreeAsync(db, tenantId, 0, cleanName);

        var now = DateTime.UtcNow;
        var schedule = new Models.Schedule
        {
            TenantId = tenantId, Name = cleanName, Description = cleanDescription,
            TimeZoneId = zone, DefinitionJson = json,
            CreatedAt = now, UpdatedAt = now,
            // A new definition has nothing behind it to project: processing starts from now.
            EdgeProcessedUntil = now
        };
        db.Schedules.Add(schedule);
        await SaveAsync(db, cleanName);
        // The reload happens only after the save succeeds; by then EF has filled in schedule.Id
        // for the log line.
        await _cache.ReloadTenantAsync(tenantId);

        _log.LogInformation("Schedule {ScheduleId} created by tenant {TenantId}", schedule.Id, tenantId);
        return schedule;
    }

    /// <exception cref="ArgumentException">On invalid input — a user error, not an infrastructure fault.</exception>
    /// <exception cref="UnauthorizedAccessException">The schedule doesn't exist for this tenant.</exception>
    public async Task UpdateAsync(
        int tenantId, int scheduleId, string name, string? description, string? timeZoneId, Models.ScheduleDefinition definition)
    {
        var (cleanName, cleanDescription, zone, json) = Validate(name, description, timeZoneId, definition);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // A missing id and another tenant's id raise the same exception, so callers cannot tell
        // them apart.
        var schedule = await db.Schedules.FirstOrDefaultAsync(s => s.Id == scheduleId && s.TenantId == tenantId)
            ?? throw new UnauthorizedAccessException("Schedule not found.");
        // Excludes this schedule's own id, so saving with an unchanged name does not count as a
        // clash.
        await EnsureNameFreeAsync(db, tenantId, scheduleId, cleanName);

        // Both sides are in canonical form: the stored JSON is parsed and re-serialised just as
        // Validate does. Formatting differences therefore do not count, and an edit to only the
        // name or description leaves EdgeProcessedUntil where it was.
        bool behaviourChanged = Models.ScheduleDefinition.Parse(schedule.DefinitionJson).ToJson() != json
                             || schedule.TimeZoneId != zone;
        schedule.Name = cleanName;
        schedule.Description = cleanDescription;
        schedule.TimeZoneId = zone;
        schedule.DefinitionJson = json;
        schedule.UpdatedAt = DateTime.UtcNow;
        if (behaviourChanged)
            // Fence: the changed behaviour applies from the edit forward.
            schedule.EdgeProcessedUntil = schedule.UpdatedAt;
        await SaveAsync(db, cleanName);
        await _cache.ReloadTenantAsync(tenantId);
    }

    /// <exception cref="UnauthorizedAccessException">The schedule doesn't exist for this tenant.</exception>
    /// <exception cref="InvalidOperationException">Rules still reference it. Don't orphan conditions.</exception>
    public async Task DeleteAsync(int tenantId, int scheduleId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var schedule = await db.Schedules.FirstOrDefaultAsync(s => s.Id == scheduleId && s.TenantId == tenantId)
            ?? throw new UnauthorizedAccessException("Schedule not found.");

        // Checks against the cached rules, not the database, before anything is removed.
        var using_ = await RuleNamesUsingAsync(tenantId, scheduleId);
        if (using_.Count > 0)
        {
            // For example, with 7 referencing rules the message lists the first five names
            // followed by " and 2 more".
            var names = string.Join(", ", using_.Take(5)) + (using_.Count > 5 ? $" and {using_.Count - 5} more" : "");
            throw new InvalidOperationException(
                $"{(using_.Count == 1 ? "A rule uses" : $"{using_.Count} rules use")} this schedule: {names}. " +
                $"Change {(using_.Count == 1 ? "it" : "them")} first.");
        }

        db.Schedules.Remove(schedule);
        // Uses plain SaveChangesAsync, since removing a row cannot hit the unique name index that
        // SaveAsync handles.
        await db.SaveChangesAsync();
        await _cache.ReloadTenantAsync(tenantId);
        _log.LogInformation("Schedule {ScheduleId} deleted by tenant {TenantId}", scheduleId, tenantId);
    }

    /// <summary>Rules in this tenant that reference the schedule — as a schedule condition, or
    /// through their schedule scope.</summary>
    public async Task<List<string>> RuleNamesUsingAsync(int tenantId, int scheduleId)
    {
        var rules = await _rules.ForTenantAsync(tenantId);
        return rules
            .Where(r => References(r, scheduleId))
            .Select(r => r.Name)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Looks at every leaf ScheduleCondition in the rule's condition tree and at the rule's scope.
    /// A rule with a null scope can match only through a condition.
    /// </summary>
    public static bool References(CompiledRule rule, int scheduleId) =>
        RuleAnalysis.Leaves(rule.Condition).OfType<Models.ScheduleCondition>()
            .Any(c => c.ScheduleId == scheduleId)
        || (rule.Scope?.ScheduleIds.Contains(scheduleId) == true);

    /// <summary>Canonical form + validated time zone, or the error.</summary>
    private static (string Name, string? Description, string? Zone, string Json) Validate(
        string? name, string? description, string? timeZoneId, Models.ScheduleDefinition definition)
    {
        // A null name becomes empty and fails the required check. The length limit applies to the
        // trimmed value.
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Schedule name is required.");
        if (name.Length > MaxNameLength)
            throw new ArgumentException($"Schedule name can be at most {MaxNameLength} characters.");

        // A blank or whitespace-only description is stored as null; otherwise it is trimmed before
        // the length check.
        description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        if (description?.Length > MaxDescriptionLength)
            throw new ArgumentException($"Description can be at most {MaxDescriptionLength} characters.");

        string? zone = null;
        if (!string.IsNullOrWhiteSpace(timeZoneId))
        {
            // The trimmed zone is what gets stored. A null or blank zone id stays null and skips
            // the lookup.
            zone = timeZoneId.Trim();
            if (!TenantTimeZones.TryFind(zone, out _))
                throw new ArgumentException($"Unknown time zone '{zone}'.");
        }

        var problem = definition.Validate();
        if (problem != null) throw new ArgumentException(problem);
        // The round trip through ToJson and Parse yields the canonical JSON that UpdateAsync later
        // compares against when it decides whether behaviour changed.
        return (name, description, zone, Models.ScheduleDefinition.Parse(definition.ToJson()).ToJson());
    }

    private static async Task EnsureNameFreeAsync(Data.ApplicationDbContext db, int tenantId, int ownId, string name)
    {
        // The query runs untracked and only checks for existence; ownId lets an update skip its
        // own row.
        if (await db.Schedules.AsNoTracking().AnyAsync(s =>
            s.TenantId == tenantId && s.Id != ownId && s.Name == name))
            throw new ArgumentException($"A schedule named '{name}' already exists.");
    }

    // Closes the check-then-save race on the (TenantId, Name) unique index: two concurrent creates
    // with one name both pass EnsureNameFreeAsync, and the loser's insert fails at the index — that
    // is a user error about a name, never an infrastructure 500.
    private static async Task SaveAsync(Data.ApplicationDbContext db, string name)
    {
        try
        {
            // Every write path except delete saves through here.
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException e) when (e.InnerException?.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Uses the same message as EnsureNameFreeAsync, so callers see one error whether the
            // clash is caught early or at the index. Any DbUpdateException whose inner message
            // lacks "UNIQUE" propagates unchanged.
            throw new ArgumentException($"A schedule named '{name}' already exists.");
        }
    }
}
