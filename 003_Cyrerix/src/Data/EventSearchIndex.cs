using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Data;

/// <summary>
/// The distinct searchable terms derived from NormalizedEvents.SourceName and
/// NormalizedEvents.EventType. Filter-option queries can read the small EventSearchTerms
/// table instead of scanning NormalizedEvents.
/// Live event ingest syncs the index via EventSearchIndex.Triggers so backfill and live
/// writes land identically.
/// </summary>
public static class EventSearchIndex
{
    /// <summary>
    /// Both the backfill of pre-existing events and the trigger SELECTs produce this same
    /// shape so they maintain the index consistently. There is no delete trigger.
    /// </summary>
    public static readonly string[] Triggers =
    [
        "CREATE TRIGGER IF NOT EXISTS TRG_NormalizedEvents_SearchTerms_Insert AFTER INSERT ON NormalizedEvents\r\n" +
        "BEGIN\r\n" +
        "    INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term) SELECT NEW.TenantId, 0, NEW.SourceName WHERE NEW.SourceName IS NOT NULL;\r\n" +
        "    INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term) VALUES (NEW.TenantId, 1, NEW.EventType);\r\n" +
        "END",
        "CREATE TRIGGER IF NOT EXISTS TRG_NormalizedEvents_SearchTerms_Update AFTER UPDATE OF SourceName, EventType ON NormalizedEvents\r\n" +
        "BEGIN\r\n" +
        "    INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term) SELECT NEW.TenantId, 0, NEW.SourceName WHERE NEW.SourceName IS NOT NULL;\r\n" +
        "    INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term) VALUES (NEW.TenantId, 1, NEW.EventType);\r\n" +
        "END",
    ];

    /// <summary>
    /// One statement fills the table from events stored before the triggers existed; INSERT OR
    /// IGNORE lets it rerun without duplicating rows, and UNION also collapses pairs repeated
    /// across the two selects. Kind 0 holds source names, which skip NULL; Kind 1 holds event
    /// types, taken as stored.
    /// </summary>
    public const string Backfill =
        "INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term)\r\n" +
        "    SELECT DISTINCT TenantId, 0, SourceName FROM NormalizedEvents WHERE SourceName IS NOT NULL\r\n" +
        "    UNION\r\n" +
        "    SELECT DISTINCT TenantId, 1, EventType FROM NormalizedEvents";

    /// <summary>
    /// Creates the triggers only; the backfill statement is not run here and must be executed
    /// separately for existing events.
    /// </summary>
    public static void Install(DbContext db)
    {
        // IF NOT EXISTS makes repeat calls leave existing triggers untouched.
        foreach (var raw in Triggers)
            db.Database.ExecuteSqlRaw(raw);
    }
}
