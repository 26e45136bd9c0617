using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>
    /// Resolves the alarm panel that should handle an event for the given account code. Panels are
    /// matched by account code, case-insensitively and ignoring leading zeros. When two panels share
    /// a normalized code, the conflict is logged and the oldest panel is used.
    /// </summary>
    public async Task<AlarmPanel?> GetAlarmPanelByAccountCodeAsync(string accountCode)
    {
        var normalized = NormalizeAccountCode(accountCode);
        // When normalization yields "0", compare against an empty string, since the database
        // side's TrimStart('0') strips an all-zero code like "000" completely.
        var stored = normalized == "0" ? "" : normalized;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The match upper-cases the stored code, so the normalized input must be upper-case too.
        // Two rows are enough to detect a shared code, and ordering by Id puts the lowest Id
        // first.
        var panels = await db.AlarmPanels
            .Include(p => p.Zones)
            .Where(p => p.AccountCode.ToUpper().TrimStart('0') == stored)
            .OrderBy(p => p.Id)
            .Take(2)
            .ToListAsync();

        // A shared code is only logged; the event still goes to the lowest-Id panel.
        if (panels.Count > 1)
        {
            _log.LogError(
                "Account code {Code} is used by panels {PanelA} (tenant {TenantA}) and {PanelB} (tenant {TenantB}); delivering to the oldest panel. Make the codes unique.",
                normalized, panels[0].Id, panels[0].TenantId, panels[1].Id, panels[1].TenantId);
        }

        // Returns null when no panel matches.
        return panels.FirstOrDefault();
    }
			
    public async Task<AlarmPanelDetailModel?> GetAlarmPanelDetailAsync(int id, int tenantId)
	{
		await using var db = await _dbFactory.CreateDbContextAsync();

		// Shape the model server-side so the site name comes from an SQL join rather than the
		// per-row navigation access EF Core logs as an N+1 warning.
		var p = await db.AlarmPanels
			.AsNoTracking()
			.Where(x => x.Id == id && x.TenantId == tenantId)
			.Select(x => new
			{
				x.Id, x.Name, x.AccountCode, x.Description, x.CreatedAt,
				x.Status, x.LastSeen,
				SiteId = x.SiteId,
				HasKey = x.EncryptionKey != null && x.EncryptionKey != "",
				SiteName = x.Site != null ? x.Site.Name : null
			})
			.FirstOrDefaultAsync();

		if (p == null) return null;

		// Zones are filtered by panel id alone. The tenant check comes from the panel query, so
		// the null return above must run first.
		var zones = await db.AlarmPanelZones
			.AsNoTracking()
			.Where(z => z.PanelId == id)
			.OrderBy(z => z.ZoneNumber)
			.Select(z => new AlarmPanelZoneRow(z.ZoneNumber, z.ZoneName, z.SensorId,
				z.Sensor != null ? z.Sensor.Name : null))
			.ToListAsync();

		return new AlarmPanelDetailModel
		{
			Id = p.Id,
			Name = p.Name,
			AccountCode = p.AccountCode,
			Description = p.Description,
			CreatedAt = p.CreatedAt,
			Status = p.Status,
			LastSeen = p.LastSeen,
			EncryptionEnabled = p.HasKey,
			SiteId = p.SiteId,
			SiteName = p.SiteName,
			Zones = zones
		};
	}
}
