/*
 * Searches a tenant's normalized events for a word and stores a sensor's detection spec. Search
 * first looks the word up in EventSearchTerms and either builds a parameterized UNION of IN
 * subqueries over exact SourceName and EventType values, or falls back to a case-insensitive
 * Contains scan when the lookup is empty of use or too broad. The update path validates the spec,
 * loads the sensor only through its site's tenant, saves the JSON, then refreshes the cache.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using System.Runtime.CompilerServices;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    private static async Task<IQueryable<NormalizedEvent>> SearchMatchedEventsQueryAsync(int tenantId, string search, ApplicationDbContext db)
    {
        var word = search.ToLower();

        // 1. 查所有符合该搜索词的索引
        var terms = await db.EventSearchTerms
            .AsNoTracking()
            .Where(t => t.TenantId == tenantId && t.Term.ToLower().Contains(word))
            .Select(t => new { t.Kind, t.Term })
            .ToListAsync();

        if (terms.Count == 0)
        {
            // An always-false filter keeps the result a composable query instead of null.
            return db.NormalizedEvents.Where(e => false);
        }

        // 2. 如果包含极其常见的索引词导致匹配数过多（已经超过了阈值，或者预查询所需参数数量极高时）
        // 或者命中的不同索引词混合，直接退化为兼容旧数据（没索引时）的原生 Contains 查询
        var tenantTermCount = await db.EventSearchTerms.CountAsync(t => t.TenantId == tenantId);
        bool isTooCommon = terms.Count > SearchTermLimit; // 极端情况控制
        // Falls back when more terms match than half the tenant's total, e.g. 60 matches of 100
        // terms gives 120 > 100.
        if (isTooCommon || terms.Count * 2 > tenantTermCount)
        {
            return db.NormalizedEvents.Where(e => e.TenantId == tenantId && ((e.SourceName != null && e.SourceName.ToLower().Contains(word)) || e.EventType.ToLower().Contains(word)));
        }

        // Slot 0 holds tenantId, so every {0} refers to it; AppendInParameters numbers
        // placeholders from args.Count, so two keywords get {1},{2} and a following event type
        // gets {3}.
        var args = new List<object> { tenantId };
        var subQueries = new List<string>(2);

        string AppendInParameters(List<string> values)
        {
            var placeholders = new List<string>(values.Count);
            foreach (var value in values)
            {
                placeholders.Add("{" + args.Count + "}");
                args.Add(value);
            }
            return string.Join(",", placeholders);
        }

        // Kind 0 terms are matched against SourceName and Kind 1 against EventType.
        var kwIds = terms.Where(m => m.Kind == 0).Select(m => m.Term).ToList();
        var ets = terms.Where(m => m.Kind == 1).Select(m => m.Term).ToList();

        // 构建一个通用的、使用主键索引的 ID SELECT
        if (kwIds.Count > 0)
        {
            var inClause = AppendInParameters(kwIds);
            subQueries.Add($"SELECT Id FROM NormalizedEvents WHERE TenantId = {{0}} AND SourceName IN ({inClause})");
        }

        if (ets.Count > 0)
        {
            var inClause = AppendInParameters(ets);
            subQueries.Add($"SELECT Id FROM NormalizedEvents WHERE TenantId = {{0}} AND EventType IN ({inClause})");
        }

        var innerSql = string.Join(" UNION ", subQueries);
        // 3. 加一个极高的 LIMIT 避免极其庞大的主表回表导致内存炸裂
        var countCheckSql = "SELECT COUNT(*) AS Value FROM (" + innerSql.Replace("SELECT Id FROM", "SELECT 1 FROM").Replace(" UNION ", " UNION ALL ")
            + " LIMIT " + (SearchIndexedMatchLimit + 1) + ")";
        var countCheck = await db.Database
            .SqlQuery<int>(FormattableStringFactory.Create(countCheckSql, args.ToArray()))
            .SingleAsync();

        if (countCheck > SearchIndexedMatchLimit) // 超出 2000 个，增加 limit 后 maxLimit(2000) 跑完提前退出。
        {
            return db.NormalizedEvents.Where(e => e.TenantId == tenantId && ((e.SourceName != null && e.SourceName.ToLower().Contains(word)) || e.EventType.ToLower().Contains(word)));
        }

        // 根据反查找的 ID 进行真实的 IN 拉取
        var finalSql = "SELECT * FROM NormalizedEvents WHERE TenantId = {0} AND Id IN (" + innerSql + ")";
        // FromSql with a FormattableString sends args as SQL parameters rather than inlined text.
        return db.NormalizedEvents.FromSql(FormattableStringFactory.Create(finalSql, args.ToArray()));
    }

    public async Task UpdateDetectionSpecAsync(int sensorId, int tenantId, DetectionSpec spec)
    {
        // A null spec skips validation and clears DetectionJson below.
        var errors = spec?.Validate();
        if (errors != null && errors.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", errors));
        }

        using var db = await _dbFactory.CreateDbContextAsync();
        // A missing sensor and one belonging to another tenant both end in the same exception.
        var sensor = await db.Sensors.FirstOrDefaultAsync(s => s.Id == sensorId && s.Site.TenantId == tenantId);
        if (sensor == null)
        {
            throw new UnauthorizedAccessException("Sensor not found.");
        }

        sensor.DetectionJson = spec?.ToJson();
        await db.SaveChangesAsync();
        RegisterInCache(sensor, tenantId);
        if (spec == null || !spec.Enabled)
        {
            // Disabled or removed specs also drop the sensor's latest detection entry.
            _latestDetections?.Remove(sensorId);
        }
    }
}
