using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;

    public SensorDataService(IDbContextFactory<ApplicationDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<Sensor>> GetSensors(int zoneId, int siteId, int tenantId)
    {
        // Each call gets its own short-lived context from the factory and disposes it on return.
        using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant filter goes through Site, so sensors are only returned when their site
        // belongs to tenantId.
        var rows = await db.Sensors.AsNoTracking()
            .Where(s => s.ZoneId == zoneId &&
                        s.SiteId == siteId &&
                        s.Site.TenantId == tenantId)
            .Select(s => new { s.Id, s.Name, s.Type, s.Status, s.CurrentValue, s.OutputJson })
            .ToListAsync();

        // Decode outside the query so a single malformed OutputJson row can't
        // throw from EF Core's materialiser and fault the whole list.
        return rows
            .OrderBy(r => r.Name)
            .Select(r => new Sensor
            {
                Id = r.Id,
                Name = r.Name,
                Type = r.Type,
                Status = r.Status,
                CurrentValue = r.CurrentValue,
                Output = DecodeOutput(r.OutputJson)
            })
            .ToList();
    }

    // -- Account-code uniqueness ---------------------------------------------
    // Panels arrive on leading-zero-stripped codes ("0230" == "230"), so
    // stored codes are compared with leading zeros removed.
    public async Task<bool> AccountCodeInUse(string accountCode, int? excludePanelId)
    {
        var norm = NormalizeAccountCode(accountCode);
        // A normalized "0" maps to the empty string because TrimStart('0') turns an all-zero
        // stored code such as "000" into "", so "0" and "000" still match.
        var stored = norm == "0" ? "" : norm;
        using var db = await _dbFactory.CreateDbContextAsync();
        // Comparison upper-cases and strips leading zeros on the stored side in SQL;
        // excludePanelId lets a panel being edited skip matching its own code.
        return await db.AlarmPanels.AnyAsync(p =>
            p.AccountCode.ToUpper().TrimStart('0') == stored &&
            (excludePanelId == null || p.Id != excludePanelId));
    }
}
