/*
 * Extends the sensor data service with incident counts, notes and detail, storage and lookup of
 * raw requests and normalized events, and alarm-panel management. Every method opens its own
 * short-lived context from _dbFactory and disposes it before returning, so returned entities are
 * detached. The paged methods run a count query and a row query with the same filters as two
 * separate round trips. Creating or updating a panel runs account-code validation first, then
 * tenant checks on a fresh context, and only then saves.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>
    /// Only Ongoing incidents whose person id is in the list are counted. Persons with no such
    /// incident are left out of the dictionary rather than mapped to zero.
    /// </summary>
    public async Task<Dictionary<int, int>> GetActiveIncidentCountByPersonAsync(IEnumerable<int> personIds)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The ids are materialised once so that EF can translate Contains into an SQL IN filter.
        var ids = personIds.ToList();
        return await db.Incidents
            .Where(i => i.PersonId != null && ids.Contains(i.PersonId!.Value) && i.Status == IncidentStatus.Ongoing)
            .GroupBy(i => i.PersonId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    public async Task<(int Sites, int Persons)> GetActiveIncidentCountsAsync(int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();

        // Both id lists are loaded into memory and sent back as IN filters. An Ongoing incident
        // that has both a site and a person is counted in both totals.
        var siteIds = await db.Sites.Where(s => s.TenantId == tenantId).Select(s => s.Id).ToListAsync();
        var personIds = await db.Persons.Where(p => p.TenantId == tenantId).Select(p => p.Id).ToListAsync();

        var siteCount = await db.Incidents.CountAsync(i => i.SiteId != null && siteIds.Contains(i.SiteId.Value) && i.Status == IncidentStatus.Ongoing);
        var personCount = await db.Incidents.CountAsync(i => i.PersonId != null && personIds.Contains(i.PersonId.Value) && i.Status == IncidentStatus.Ongoing);

        return (siteCount, personCount);
    }

    public async Task<(List<IncidentListEntry> Items, int TotalCount)> GetAllIncidentsPageAsync(
        int tenantId, int page, int pageSize, string sortColumn, bool sortAscending,
        bool includeSite, bool includePerson, HashSet<IncidentSeverity> severities, HashSet<IncidentStatus> statuses)
    {
        // The total and the rows come from separate queries, so a change between them can leave
        // TotalCount out of step with the page.
        var total = await CountAllIncidentsAsync(tenantId, includeSite, includePerson, severities, statuses);
        var list = await GetAllIncidentsRowsAsync(tenantId, page, pageSize, sortColumn, sortAscending,
            includeSite, includePerson, severities, statuses);
        return (list, total);
    }

    /// <summary>
    /// Passes the same arguments straight through to ResolveIncidentAsync.
    /// </summary>
    public Task ResolveIncidentByIdAsync(int id, int tenantId, string? resolvedBy = null)
        => ResolveIncidentAsync(id, tenantId, resolvedBy);

    public async Task SaveExternalReferenceAsync(int id, int tenantId, string? reference)
    {
        using var db = _dbFactory.CreateDbContext();
        // A blank or whitespace reference clears the column to null; otherwise it is trimmed, so "
        // ABC-1 " is stored as "ABC-1".
        var value = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        // ExecuteUpdateAsync updates the row in the database without loading it. An id from
        // another tenant matches no rows and finishes without an error.
        await db.Incidents
            .Where(i => i.Id == id && i.TenantId == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.ExternalReference, value));
    }

    public async Task StoreRawRequestAsync(RawRequest raw)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        db.RawRequests.Add(raw);
        await db.SaveChangesAsync();
    }

    public async Task<RawRequest?> GetRawRequestForReadingAsync(int readingId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null when no raw request is linked to the reading.
        return await db.RawRequests.FirstOrDefaultAsync(r => r.SensorReadingId == readingId);
    }

    public async Task<RawRequest?> GetRawRequestForImageAsync(int imageId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.RawRequests.FirstOrDefaultAsync(r => r.CameraImageId == imageId);
    }

    /// <summary>
    /// Tries three links in order: the event's own id, then its sensor reading, then its camera
    /// image. For example, an event with no direct row but SensorReadingId 5 gets the raw request
    /// of reading 5. The image lookup is used only when the reading lookup is skipped or finds
    /// nothing.
    /// </summary>
    public async Task<RawRequest?> GetRawRequestForEventAsync(NormalizedEvent ev)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // AsNoTracking is enough because the context is disposed before the caller uses the
        // result.
        var raw = db.RawRequests.AsNoTracking();

        var byEvent = await raw.FirstOrDefaultAsync(r => r.NormalizedEventId == ev.Id);
        if (byEvent != null) return byEvent;

        if (ev.SensorReadingId is int readingId)
        {
            var byReading = await raw.FirstOrDefaultAsync(r => r.SensorReadingId == readingId);
            if (byReading != null) return byReading;
        }
        if (ev.CameraImageId is int imageId)
            return await raw.FirstOrDefaultAsync(r => r.CameraImageId == imageId);
        return null;
    }

    public async Task<RawRequest?> GetRawRequestForPersonEventAsync(int eventId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.RawRequests.FirstOrDefaultAsync(r => r.PersonEventId == eventId);
    }

    public async Task StoreNormalizedEventAsync(NormalizedEvent ev)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        db.NormalizedEvents.Add(ev);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// By default the page is sorted by Timestamp, newest first.
    /// </summary>
    public async Task<(List<NormalizedEvent> Items, int TotalCount)> GetNormalizedEventsPageAsync(
        int tenantId, int page, int pageSize, string sortColumn = "Timestamp", bool ascending = false,
        string? search = null, DateTime? from = null, DateTime? to = null, string[]? domains = null,
        int? siteId = null, int? sensorId = null)
    {
        var total = await CountNormalizedEventsAsync(tenantId, search, from, to, domains, siteId, sensorId);
        var items = await GetNormalizedEventsRowsAsync(tenantId, page, pageSize, sortColumn, ascending,
            search, from, to, domains, siteId, sensorId);
        return (items, total);
    }

    public async Task<NormalizedEvent?> GetNormalizedEventByIdAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.NormalizedEvents.FirstOrDefaultAsync(e => e.Id == id && e.TenantId == tenantId);
    }

    public async Task<IncidentDetailModel?> GetIncidentDetailAsync(int id, int tenantId)
    {
        // When the incident is not found for this tenant, null is returned and the timeline and
        // notes are never loaded.
        var detail = await GetIncidentAsync(id, tenantId);
        if (detail is null) return null;
        // The timeline is capped at IncidentTimelineLimit entries.
        detail.Timeline = await GetIncidentTimelineAsync(id, tenantId, IncidentTimelineLimit);
        detail.Notes = await GetIncidentNotesAsync(id, tenantId);
        return detail;
    }

    public async Task AddIncidentNoteAsync(int incidentId, bool isPersonIncident, string authorId, string authorName,
        string body, int? eventId = null, int? parentNoteId = null)
    {
        // A blank or whitespace body is ignored without error. Otherwise the body is trimmed and
        // stamped with the current UTC time.
        if (string.IsNullOrWhiteSpace(body)) return;
        using var db = await _dbFactory.CreateDbContextAsync();
        db.IncidentNotes.Add(new IncidentNote
        {
            IncidentId = incidentId, IsPersonIncident = isPersonIncident, NoteType = IncidentNoteType.UserNote,
            AuthorId = authorId, AuthorName = authorName, Body = body.Trim(), CreatedAt = DateTime.UtcNow,
            EventId = eventId, ParentNoteId = parentNoteId
        });
        await db.SaveChangesAsync();
    }

    public async Task RecordIncidentResolvedNoteAsync(int incidentId, int tenantId, string authorId, string authorName)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // The resolution note is written only when the incident belongs to the tenant; otherwise
        // the method returns silently.
        var exists = await db.Incidents.AnyAsync(i => i.Id == incidentId && i.TenantId == tenantId);
        if (!exists) return;

        db.IncidentNotes.Add(new IncidentNote
        {
            IncidentId = incidentId, NoteType = IncidentNoteType.Resolution,
            AuthorId = authorId, AuthorName = authorName, Body = "Incident resolved.", CreatedAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
    }

    public async Task<List<AlarmPanel>> GetAlarmPanelsAsync(int tenantId, int? siteId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // A null siteId returns panels from all of the tenant's sites, ordered by name with their
        // site and zones loaded.
        return await db.AlarmPanels
            .Where(p => p.TenantId == tenantId && (siteId == null || p.SiteId == siteId))
            .Include(p => p.Site)
            .Include(p => p.Zones)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<AlarmPanel?> GetAlarmPanelAsync(int id)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Loads each zone together with its sensor, so callers can walk from the panel to its
        // sensors without further queries.
        return await db.AlarmPanels.Include(p => p.Site).Include(p => p.Zones).ThenInclude(z => z.Sensor)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    public async Task<AlarmPanel?> GetAlarmPanelByTokenAsync(Guid token)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Only the zones are loaded with the panel; its Site stays unloaded.
        return await db.AlarmPanels.Include(p => p.Zones).FirstOrDefaultAsync(p => p.Token == token);
    }

    /// <summary>
    /// Canonical account code used to match events to panels: uppercase with leading
    /// zeros removed. This makes matching case-insensitive and insensitive to zero
    /// padding — panel 0001 matches events addressed to either 0001 or 1.
    /// </summary>
    public static string NormalizeAccountCode(string? accountCode)
    {
        // For example, "  00a1 " becomes "A1". When nothing is left after the zeros are removed,
        // as with "000", the result is "0".
        var normalized = (accountCode ?? "").Trim().ToUpperInvariant().TrimStart('0');
        return normalized.Length == 0 ? "0" : normalized;
    }

    public async Task<bool> IsAccountCodeInUseAsync(string accountCode, int? excludePanelId = null)
    {
        using var db = _dbFactory.CreateDbContext();
        var canonical = NormalizeAccountCode(accountCode);
        // Normalization can't be translated to SQL, so every panel with a non-empty code is loaded
        // and compared in memory. There is no tenant filter, so uniqueness is checked across all
        // tenants.
        var query = db.AlarmPanels.Where(p => p.AccountCode != "");
        if (excludePanelId != null)
            query = query.Where(p => p.Id != excludePanelId);
        var panels = await query.ToListAsync();
        return panels.Any(p => NormalizeAccountCode(p.AccountCode) == canonical);
    }

    private async Task ValidateAccountCodeAsync(AlarmPanel panel)
    {
        // Mutates the panel, so the trimmed, uppercase code is the value that gets saved.
        panel.AccountCode = (panel.AccountCode ?? "").Trim().ToUpperInvariant();

        if (!AccountCodePattern.IsMatch(panel.AccountCode))
            throw new ArgumentException("Account code must be 1–16 hexadecimal characters (0–9, A–F).");

        // Id 0 marks a new panel, so nothing is excluded. An existing panel excludes itself, so
        // saving it again with its own code is not a conflict.
        if (await IsAccountCodeInUseAsync(panel.AccountCode, panel.Id == 0 ? null : panel.Id))
            throw new InvalidOperationException(
                $"Account code '{panel.AccountCode}' is already in use. Use the regenerate button to get a new one.");

        // A blank key is stored as null and skips the key-format check.
        panel.EncryptionKey = string.IsNullOrWhiteSpace(panel.EncryptionKey) ? null : panel.EncryptionKey.Trim();
        if (panel.EncryptionKey != null && !SiaDc09.IsValidKey(panel.EncryptionKey))
            throw new ArgumentException("Encryption key must be 32, 48 or 64 hexadecimal digits, or 16, 24 or 32 characters.");
    }

    /// <summary>
    /// The panel carries its own TenantId, so that id is checked against the selected site
    /// and the stored panel — a wrong id would let one organisation's panel be stamped
    /// into another's data.
    /// </summary>
    private static async Task ValidatePanelTenantAsync(ApplicationDbContext db, AlarmPanel panel)
    {
        // A TenantId of 0 means no organisation was set, so the panel is rejected before any query
        // runs.
        if (panel.TenantId == 0)
            throw new UnauthorizedAccessException("Panel has no organisation.");

        // The site is optional and is checked only when one is selected.
        if (panel.SiteId is { } siteId
            && !await db.Sites.AnyAsync(s => s.Id == siteId && s.TenantId == panel.TenantId))
            throw new UnauthorizedAccessException("The selected place does not belong to your organisation.");

        // For an existing panel, the stored row must already carry the same TenantId. Changing
        // TenantId therefore can't move a panel to another organisation.
        if (panel.Id != 0 && !await db.AlarmPanels.AnyAsync(p => p.Id == panel.Id && p.TenantId == panel.TenantId))
            throw new UnauthorizedAccessException("The panel does not belong to your organisation.");
    }

    /// <summary>
    /// Four random bytes give eight uppercase hex characters. The code is not checked for
    /// collisions here; a clash is caught by ValidateAccountCodeAsync on save.
    /// </summary>
    public static string GenerateAccountCode()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));

    public async Task<AlarmPanel> CreateAlarmPanelAsync(AlarmPanel panel)
    {
        // Validation runs before the context is opened, so any exception stops the call before
        // anything is written.
        await ValidateAccountCodeAsync(panel);
        using var db = await _dbFactory.CreateDbContextAsync();
        await ValidatePanelTenantAsync(db, panel);
        db.AlarmPanels.Add(panel);
        await db.SaveChangesAsync();
        // Returns the same instance, now carrying the key that the database assigned during save.
        return panel;
    }

    public async Task UpdateAlarmPanelAsync(AlarmPanel panel)
    {
        await ValidateAccountCodeAsync(panel);
        using var db = await _dbFactory.CreateDbContextAsync();
        await ValidatePanelTenantAsync(db, panel);
        // The stored row is loaded as a tracked entity so that only the changed columns are
        // written on save.
        var existing = await db.AlarmPanels.FirstOrDefaultAsync(p => p.Id == panel.Id)
            ?? throw new InvalidOperationException($"Panel {panel.Id} does not exist.");

        if (panel.TenantId != existing.TenantId)
            throw new UnauthorizedAccessException("The panel does not belong to your organisation.");

        // Status, LastSeen, CreatedAt and Token are saved before SetValues, because SetValues
        // would overwrite them with whatever the caller sent.
        var status = existing.Status;
        var lastSeen = existing.LastSeen;
        var createdAt = existing.CreatedAt;
        var token = existing.Token;
        // SetValues copies scalar properties only. Navigations such as Zones are not changed by
        // this update.
        db.Entry(existing).CurrentValues.SetValues(panel);
        existing.Status = status;
        existing.LastSeen = lastSeen;
        existing.CreatedAt = createdAt;
        existing.Token = token;
        await db.SaveChangesAsync();
    }
}
