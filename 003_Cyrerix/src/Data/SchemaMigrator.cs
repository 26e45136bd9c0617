using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;

namespace Cyrerix.Data;

/// <summary>
/// Incremental idempotent schema migration system.
///
/// <para><b>Read this before changing the model or adding a migration.</b></para>
///
/// <para><b>Allowed</b> (runs in every environment at startup):</para>
/// <list type="bullet">
///   <item>Add a new table (<c>CREATE TABLE IF NOT EXISTS</c>).</item>
///   <item>Add an index (<c>CREATE INDEX IF NOT EXISTS</c>).</item>
///   <item>Add a column guarded by <c>AddColumnIfMissing</c> /
///         <c>PragmaHasColumn</c>.</item>
///   <item>Add a column via raw SQL, guarded by a label.</item>
/// </list>
///
/// <para><b>SchemaVersion ledger</b> — every one-shot migration writes its label
/// to the <c>SchemaVersion</c> table on success.  On the next startup the label is
/// checked first; already-applied migrations are skipped.
/// ADD COLUMN migrations guarded by <c>AddColumnIfMissing</c> are idempotent
/// by PRAGMA check and do not need a ledger entry.</para>
///
/// <para><b>Why not EF Core migrations?</b> SQLite's ALTER TABLE is too limited
/// for the changes we need (column renames, type changes, constraint changes),
/// so we keep the full table-rebuild path for legacy upgrades.
/// For all future schema changes use this migrator.</para>
/// </summary>
public static class SchemaMigrator
{
	/// <summary>
	/// Schema level of this binary — the <c>SchemaInfo.Level</c> it publishes once the
	/// migrations succeed.  Bump it when adding a migration that changes what the app
	/// itself depends on.
	/// </summary>
	public const int SchemaLevel = 11;

	/// <summary>
	/// Oldest schema level this binary still supports.  Stays 1: schema bumps are additive
	/// and every migration is idempotent, so an old binary on a newer database still runs.
	/// Raise it only when a release makes a downgrade unsafe.
	/// </summary>
	public const int MinBinaryLevel = 1;

	/// <summary>
	/// <c>Environment.Exit</c> code for "the database was written by a newer version".
	/// </summary>
	public const int ExitSchemaTooNew = 3;

	/// <summary>
	/// Reads the <c>SchemaInfo</c> row directly on the connection, before any migration runs.
	///
	/// Returns <c>(Level, MinBinaryLevel)</c>, or <c>null</c> when the <c>SchemaInfo</c>
	/// table (created at the end of <see cref="Run"/>) or its row does not exist yet.
	/// </summary>
	public static (int Level, int MinBinaryLevel)? ReadSchemaInfo(System.Data.Common.DbConnection conn)
	{
		if (conn.State != System.Data.ConnectionState.Open) conn.Open();

		using (var existsCmd = conn.CreateCommand())
		{
			existsCmd.CommandText =
				"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'SchemaInfo'";
			var exists = Convert.ToInt64(existsCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
			if (exists == 0) return null;
		}

		using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT Level, MinBinaryLevel FROM SchemaInfo WHERE Id = 1";
		using var reader = cmd.ExecuteReader();
		if (!reader.Read()) return null;
		return (reader.GetInt32(0), reader.GetInt32(1));
	}
	
	public static void Run(
		ApplicationDbContext db,
		IDbContextFactory<ApplicationDbContext> dbFactory,
		ILogger log)
	{
		// Downgrade guard: refuse to start before the first additive DDL if the database
		// was written by a newer release.
		var onDiskSchema = ReadSchemaInfo(db.Database.GetDbConnection());
		if (onDiskSchema is { MinBinaryLevel: var minBinaryLevel } && minBinaryLevel > SchemaLevel)
		{
			// Only MinBinaryLevel gates startup, never Level: a database at a higher Level but
			// with MinBinaryLevel <= SchemaLevel still runs here. With MinBinaryLevel = 12 on disk
			// and SchemaLevel = 11 this throws before any DDL touches the file.
			throw new SchemaTooNewException(onDiskSchema.Value.Level, minBinaryLevel, SchemaLevel);
		}

		// EnsureCreated does nothing if any table already exists, so on an upgrade every column
		// and table below has to come from the steps that follow; on a fresh install it builds the
		// current model and most of those steps become no-ops.
		db.Database.EnsureCreated();
		db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS SchemaVersion (
    Migration TEXT PRIMARY KEY,
    AppliedAt TEXT NOT NULL
)");

		// ── Helper: has this migration already run? ────────────────────────
		var migConn = db.Database.GetDbConnection();
		if (migConn.State != System.Data.ConnectionState.Open) migConn.Open();

		bool IsApplied(string label)
		{
			using var cmd = migConn.CreateCommand();
			cmd.CommandText = "SELECT COUNT(1) FROM SchemaVersion WHERE Migration = @m";
			var p = cmd.CreateParameter();
			p.ParameterName = "@m";
			p.Value = label;
			cmd.Parameters.Add(p);
			return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
		}

		void MarkApplied(string label)
		{
			using var cmd = migConn.CreateCommand();
			cmd.CommandText = "INSERT OR IGNORE INTO SchemaVersion (Migration, AppliedAt) VALUES (@m, @t)";
			var p = cmd.CreateParameter();
			p.ParameterName = "@m";
			p.Value = label;
			cmd.Parameters.Add(p);
			var t = cmd.CreateParameter();
			t.ParameterName = "@t";
			t.Value = DateTime.UtcNow.ToString("o");
			cmd.Parameters.Add(t);
			cmd.ExecuteNonQuery();
		}

		// Runs a labelled one-shot statement; "duplicate column" and "already exists"
		// errors count as applied.
		void Exec(string sql, string label = "")
		{
			// Without a label, the first 60 characters of the SQL become the ledger key, so two
			// statements that share a 60-character prefix would collide and the second would be
			// skipped. Editing the text of an unlabelled statement also changes its key, which
			// makes it run again.
			if (string.IsNullOrEmpty(label)) label = sql.Substring(0, Math.Min(60, sql.Length));
			// The ledger is checked before the SQL runs; once a label is recorded, its statement
			// never runs again on that database, even if the SQL text changes later.
			if (IsApplied(label)) return;
			try
			{
				db.Database.ExecuteSqlRaw(sql);
				MarkApplied(label);
				log.LogInformation("Migration applied: [{Label}]", label);
			}
			catch (Exception ex)
			{
				var msg = ex.Message;
				// A fresh install already has these columns from EnsureCreated, so the ADD COLUMN
				// fails with SQLite's duplicate-column error; that case is recorded as applied
				// instead of stopping startup.
				if (msg.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
				{
					MarkApplied(label);
					return;
				}
				// Covers CREATE statements without IF NOT EXISTS and tables or indexes that
				// already exist; matching on message text relies on SQLite's English error
				// wording.
				if (msg.Contains("already exists", StringComparison.OrdinalIgnoreCase))
				{
					MarkApplied(label);
					return;
				}
				log.LogCritical("Migration [{Label}] failed: {Message}", label, msg);
				// Any other error stops startup, and the label is not recorded, so the statement
				// is tried again on the next start.
				throw new InvalidOperationException("Database migration failed [" + label + "]: " + msg, ex);
			}
		}

		// Runs table-rebuild steps in one transaction with foreign keys off and
		// legacy_alter_table on.
		void RebuildTable(string what, Action<Action<string>> steps)
		{
			using var cmd = migConn.CreateCommand();
			void RawExec(string sql)
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}

			log.LogInformation("Rebuilding {What} table…", what);
			RawExec("PRAGMA foreign_keys = OFF");
			RawExec("PRAGMA legacy_alter_table = ON");
			// IMMEDIATE takes the write lock at once, so rename, copy and drop all commit together
			// or not at all.
			RawExec("BEGIN IMMEDIATE");
			try
			{
				steps(RawExec);
				RawExec("COMMIT");
				log.LogInformation("{What} table rebuilt successfully.", what);
			}
			catch (Exception ex)
			{
				try
				{
					// Any error from ROLLBACK is swallowed so that the original exception is the
					// one rethrown.
					RawExec("ROLLBACK");
				}
				catch
				{
				}
				log.LogCritical(ex, "Rebuilding {What} table failed and was rolled back", what);
				throw;
			}
			finally
			{
				RawExec("PRAGMA legacy_alter_table = OFF");
				RawExec("PRAGMA foreign_keys = ON");
			}
		}

		long QueryLong(string sql)
		{
			using var cmd = migConn.CreateCommand();
			cmd.CommandText = sql;
			// The cast needs the scalar to be an Int64, as COUNT(*) returns from SQLite. A null
			// result becomes 0; a DBNull would make the cast fail.
			return (long)(cmd.ExecuteScalar() ?? 0L);
		}

		void AddColumnIfMissing(string table, string column, string definition)
		{
			if (QueryLong($"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name='{column}'") > 0) return;
			using var cmd = migConn.CreateCommand();
			cmd.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}";
			cmd.ExecuteNonQuery();
			log.LogInformation("Migration applied: [{Table}.{Column}]", table, column);
		}

		// ── SQLite performance and reliability settings ────────────────────
		//
		// WAL journal mode, then the shared connection settings.
		var sqliteConn = db.Database.GetDbConnection();
		if (sqliteConn.State != System.Data.ConnectionState.Open) sqliteConn.Open();
		using (var settingsCmd = sqliteConn.CreateCommand())
		{
			settingsCmd.CommandText =
				"PRAGMA journal_mode=WAL;";
			settingsCmd.ExecuteNonQuery();
			SqliteConnectionSettings.Apply(sqliteConn);
		}

		// ══════════════════════════════════════════════════════════════════
		// ONE-SHOT TABLE-REBUILD MIGRATIONS
		//
		// These use the legacy_alter_table=ON pattern which is known to work
		// and are protected by the SchemaVersion ledger so each one runs once.
		// ══════════════════════════════════════════════════════════════════

		// ── Core additive columns ──────────────────────────────────────────
		Exec("ALTER TABLE Sensors ADD COLUMN Token TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'", "Sensors.Token");
		Exec("ALTER TABLE Sensors ADD COLUMN Description TEXT", "Sensors.Description");
		Exec(@"CREATE TABLE IF NOT EXISTS SignInRecords (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UserId TEXT NOT NULL DEFAULT '',
        Timestamp TEXT NOT NULL DEFAULT (datetime('now')),
        IpAddress TEXT NOT NULL DEFAULT '',
        UserAgent TEXT NOT NULL DEFAULT '')", "SignInRecords");
		Exec(@"CREATE TABLE IF NOT EXISTS Rules (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Name TEXT NOT NULL DEFAULT '',
        Description TEXT,
        IsEnabled INTEGER NOT NULL DEFAULT 1,
        SiteId INTEGER NOT NULL REFERENCES Sites(Id) ON DELETE CASCADE,
        CategoriesJson TEXT NOT NULL DEFAULT '[]',
        TypesJson TEXT NOT NULL DEFAULT '[]',
        ActiveFromMinutes INTEGER,
        ActiveToMinutes INTEGER,
        CreatedAt TEXT NOT NULL DEFAULT (datetime('now')))", "Rules");
		Exec(@"CREATE TABLE IF NOT EXISTS Incidents (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        RuleId INTEGER NOT NULL REFERENCES Rules(Id) ON DELETE CASCADE,
        SiteId INTEGER NOT NULL,
        SensorId INTEGER NOT NULL,
        RuleName TEXT NOT NULL DEFAULT '',
        SensorName TEXT NOT NULL DEFAULT '',
        TriggerValue REAL,
        TriggerUnit TEXT NOT NULL DEFAULT '',
        TriggeredAt TEXT NOT NULL DEFAULT (datetime('now')),
        IsRead INTEGER NOT NULL DEFAULT 0)", "Incidents");


		// Incident lifecycle columns
		Exec("ALTER TABLE Incidents ADD COLUMN Severity INTEGER NOT NULL DEFAULT 0", "Incidents.Severity");
		Exec("ALTER TABLE Incidents ADD COLUMN Status INTEGER NOT NULL DEFAULT 0", "Incidents.Status");
		Exec("ALTER TABLE Incidents ADD COLUMN ResolvedAt TEXT", "Incidents.ResolvedAt");
		Exec("ALTER TABLE Incidents ADD COLUMN Confidence INTEGER NOT NULL DEFAULT 0", "Incidents.Confidence");
		Exec("ALTER TABLE Incidents ADD COLUMN EventDomain TEXT NOT NULL DEFAULT ''", "Incidents.EventDomain");
		Exec("ALTER TABLE Incidents ADD COLUMN EventCount INTEGER NOT NULL DEFAULT 1", "Incidents.EventCount");
		// The fixed date is needed because ADD COLUMN allows only a constant default, not
		// datetime('now'); existing rows get this placeholder.
		Exec("ALTER TABLE Incidents ADD COLUMN LastEventAt TEXT NOT NULL DEFAULT '2000-01-01 00:00:00'", "Incidents.LastEventAt");
		Exec(@"CREATE TABLE IF NOT EXISTS Persons (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Token TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
        Name TEXT NOT NULL DEFAULT '',
        Description TEXT,
        UserId TEXT NOT NULL DEFAULT '',
        CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
        LastSeen TEXT NOT NULL DEFAULT (datetime('now')),
        Status INTEGER NOT NULL DEFAULT 0,
        LastLatitude REAL,
        LastLongitude REAL)", "Persons");
		// Runs after Persons is created above, so a legacy database without Persons also gets
		// the column.
		Exec("ALTER TABLE Persons ADD COLUMN LastDeviceInfo TEXT", "Persons.LastDeviceInfo");
		Exec(@"CREATE TABLE IF NOT EXISTS PersonEvents (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        PersonId INTEGER NOT NULL REFERENCES Persons(Id) ON DELETE CASCADE,
        EventType INTEGER NOT NULL DEFAULT 0,
        Latitude REAL,
        Longitude REAL,
        Timestamp TEXT NOT NULL DEFAULT (datetime('now')))", "PersonEvents");
		Exec("ALTER TABLE Persons ADD COLUMN PulseEnabled INTEGER NOT NULL DEFAULT 0", "Persons.PulseEnabled");
		Exec("ALTER TABLE Persons ADD COLUMN MonitorUptime INTEGER NOT NULL DEFAULT 0", "Persons.MonitorUptime");
		// The label differs from the column name (UptimeThreshold rather than
		// UptimeThresholdMinutes). Renaming the label would make the ADD run again, which is then
		// absorbed as a duplicate column.
		Exec("ALTER TABLE Persons ADD COLUMN UptimeThresholdMinutes INTEGER", "Persons.UptimeThreshold");

		Exec("ALTER TABLE Sensors ADD COLUMN MonitorUptime INTEGER NOT NULL DEFAULT 0", "Sensors.MonitorUptime");
		Exec("ALTER TABLE Sensors ADD COLUMN UptimeThresholdMinutes INTEGER", "Sensors.UptimeThreshold");
		Exec("ALTER TABLE Sensors ADD COLUMN RtspUrl TEXT", "Sensors.RtspUrl");
		Exec("ALTER TABLE Sensors ADD COLUMN SnapshotIntervalSeconds INTEGER", "Sensors.SnapshotIntervalSeconds");
		Exec("ALTER TABLE Sensors ADD COLUMN EdgeSecretHash TEXT", "Sensors.EdgeSecretHash");
		
		// Guarded by a column check rather than a ledger label.
		AddColumnIfMissing("Sensors", "SnapshotArchiveIntervalSeconds", "INTEGER");

		Exec(@"CREATE TABLE IF NOT EXISTS Tenants (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Name TEXT NOT NULL DEFAULT 'My Organization',
        CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
        IsActive INTEGER NOT NULL DEFAULT 1)", "Tenants");

		Exec(@"CREATE TABLE IF NOT EXISTS TenantUsers (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId INTEGER NOT NULL REFERENCES Tenants(Id),
        UserId TEXT NOT NULL,
        Role INTEGER NOT NULL DEFAULT 0,
        JoinedAt TEXT NOT NULL DEFAULT (datetime('now')))", "TenantUsers");

		// Existing rows get TenantId 0; the tenant bootstrap at the end of Run assigns real values
		// to legacy users' sites.
		Exec("ALTER TABLE Sites ADD COLUMN TenantId INTEGER NOT NULL DEFAULT 0", "Sites.TenantId");
		Exec("ALTER TABLE Persons ADD COLUMN TenantId INTEGER NOT NULL DEFAULT 0", "Persons.TenantId");
		Exec("ALTER TABLE AspNetUsers ADD COLUMN CurrentTenantId INTEGER NOT NULL DEFAULT 0", "AspNetUsers.CurrentTenantId");
		Exec("ALTER TABLE AspNetUsers ADD COLUMN Name TEXT", "AspNetUsers.Name");
		Exec("ALTER TABLE Tenants ADD COLUMN TimeZoneId TEXT", "Tenants.TimeZoneId");
		Exec("ALTER TABLE Incidents ADD COLUMN ExternalReference TEXT", "Incidents.ExternalReference");

		// ── Performance indexes (added after dataset grew to 200k rows) ────
		Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_Token ON Sensors(Token)", "IX_Sensors_Token");
		Exec("CREATE INDEX IF NOT EXISTS IX_Persons_Token ON Persons(Token)", "IX_Persons_Token");
		Exec("CREATE INDEX IF NOT EXISTS IX_Sites_TenantId ON Sites(TenantId)", "IX_Sites_TenantId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Persons_TenantId ON Persons(TenantId)", "IX_Persons_TenantId");

		Exec(@"CREATE TABLE IF NOT EXISTS RawRequests (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Timestamp TEXT NOT NULL,
        RemoteIp TEXT NOT NULL DEFAULT '',
        Method TEXT NOT NULL DEFAULT '',
        Path TEXT NOT NULL DEFAULT '',
        Headers TEXT NOT NULL DEFAULT '',
        Body TEXT NOT NULL DEFAULT '',
        SensorReadingId INTEGER,
        CameraImageId INTEGER,
        PersonEventId INTEGER)", "RawRequests");

		Exec(@"CREATE TABLE IF NOT EXISTS SystemHeartbeat (
        Id INTEGER PRIMARY KEY DEFAULT 1,
        LastBeat TEXT NOT NULL DEFAULT (datetime('now')))", "SystemHeartbeat");

		Exec(@"CREATE TABLE IF NOT EXISTS NormalizedEvents (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        EventId TEXT NOT NULL,
        Timestamp TEXT NOT NULL,
        ReceivedAt TEXT NOT NULL,
        Domain TEXT NOT NULL DEFAULT 'Unknown',
        Category TEXT NOT NULL DEFAULT 'Unknown',
        EventType TEXT NOT NULL DEFAULT 'UnknownEvent',
        Nature INTEGER NOT NULL DEFAULT 5,
        Severity INTEGER NOT NULL DEFAULT 4,
        Protocol TEXT NOT NULL DEFAULT '',
        SourceName TEXT,
        Zone TEXT,
        DeviceId TEXT,
        RawPayload TEXT,
        SiteName TEXT,
        Latitude REAL,
        Longitude REAL,
        NumericValue REAL,
        NumericUnit TEXT,
        MappingVersion TEXT NOT NULL DEFAULT '1.0.0',
        TenantId INTEGER NOT NULL DEFAULT 0,
        SensorId INTEGER,
        PersonId INTEGER,
        SensorReadingId INTEGER,
        CameraImageId INTEGER,
        PersonEventId INTEGER)", "NormalizedEvents");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_TenantId ON NormalizedEvents(TenantId)", "IX_NormalizedEvents_TenantId");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Timestamp ON NormalizedEvents(Timestamp)", "IX_NormalizedEvents_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_SensorId ON NormalizedEvents(SensorId)", "IX_NormalizedEvents_SensorId");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_PersonId ON NormalizedEvents(PersonId)", "IX_NormalizedEvents_PersonId");

		// Domain-neutral event columns — carry
		// SIA/Contact ID codes on the normalized event so alarm events link to an alert
		// source like every other integration.
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN SiaCode TEXT", "NormalizedEvents.SiaCode");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN ContactIdCode INTEGER", "NormalizedEvents.ContactIdCode");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN AlarmQualifier TEXT", "NormalizedEvents.AlarmQualifier");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN Partition INTEGER", "NormalizedEvents.Partition");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN ZoneNumber INTEGER", "NormalizedEvents.ZoneNumber");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN PanelId INTEGER", "NormalizedEvents.PanelId");
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN IsVerifiedAlarm INTEGER NOT NULL DEFAULT 0", "NormalizedEvents.IsVerifiedAlarm");
		// Alarm SIGNALs queried without a sensor on the event (presence, authenticated
		// arm/disarm, …) fall back to the panel's site binding.
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN SiteId INTEGER", "NormalizedEvents.SiteId");
		// Geographic coordinates — stamped from the panel's site when an alarm signal
		// arrives, so world-scope map queries plot alarm events on the map.
		Exec("ALTER TABLE Sites ADD COLUMN Latitude REAL", "Sites.Latitude");
		Exec("ALTER TABLE Sites ADD COLUMN Longitude REAL", "Sites.Longitude");

		// ── Alarm panels and zone map ──────────────────────────
		// Panels: one row per alarm control panel, identified by the account code it
		// reports as (indexed unique per tenant).  Zone map binds zone numbers to Sensors.
		Exec(@"CREATE TABLE IF NOT EXISTS AlarmPanels (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Token TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
        Name TEXT NOT NULL DEFAULT '',
        AccountCode TEXT NOT NULL DEFAULT '',
        Description TEXT,
        CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
        Status INTEGER NOT NULL DEFAULT 3,
        LastSeen TEXT NOT NULL DEFAULT (datetime('now')),
        TenantId INTEGER NOT NULL DEFAULT 0,
        SiteId INTEGER)", "AlarmPanels");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_AlarmPanels_Token ON AlarmPanels(Token)", "IX_AlarmPanels_Token");
		// Per-tenant uniqueness of account codes; the installation-wide expression index below is
		// a stricter rule on top of it.
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_AlarmPanels_TenantAccountCode ON AlarmPanels(TenantId, AccountCode)", "IX_AlarmPanels_TenantAccountCode");
		// Account codes are unique across the whole installation: an inbound event carries
		// no tenant context.  The global index is only created once no duplicates remain;
		// otherwise the duplicates are logged and the next start tries again.
		var dupeCodes = db.Database.SqlQueryRaw<string>("""
			SELECT ltrim(upper(AccountCode), '0') AS Value FROM AlarmPanels
			GROUP BY ltrim(upper(AccountCode), '0') HAVING COUNT(*) > 1
			""").ToList();
		if (dupeCodes.Count == 0)
		{
			// Without the ledger label this would not be retried on later starts. Because
			// duplicates skip the call, the label is written only once the index exists.
			Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_AlarmPanels_AccountCode_Global ON AlarmPanels(ltrim(upper(AccountCode), '0'))", "IX_AlarmPanels_AccountCode_Global");
		}
		else
		{
			log.LogError(
				"Alarm panel account codes are shared across panels: {Codes}. Events for these codes go to the oldest panel. Change the duplicates so each code is unique; the global uniqueness index is created on the next start after that.",
				string.Join(", ", dupeCodes.Select(d => d.Length == 0 ? "0" : d)));
		}

		Exec(@"CREATE TABLE IF NOT EXISTS AlarmPanelZones (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        PanelId INTEGER NOT NULL REFERENCES AlarmPanels(Id) ON DELETE CASCADE,
        ZoneNumber INTEGER NOT NULL DEFAULT 0,
        ZoneName TEXT NOT NULL DEFAULT '',
        SensorId INTEGER)", "AlarmPanelZones");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_AlarmPanelZones_PanelZone ON AlarmPanelZones(PanelId, ZoneNumber)", "IX_AlarmPanelZones_PanelZone");

		// ── Current sensor state ──────────────────────────────
		// One row per zone/user currently in an unrestored alarm state, so "what is
		// unsafe right now?" is a query, not a log replay.
		Exec(@"CREATE TABLE IF NOT EXISTS SensorStates (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        PanelId INTEGER NOT NULL REFERENCES AlarmPanels(Id) ON DELETE CASCADE,
        ZoneNumber INTEGER,
        Partition INTEGER,
        Protocol TEXT NOT NULL DEFAULT '',
        AlarmCode TEXT NOT NULL DEFAULT '',
        Domain INTEGER NOT NULL DEFAULT 11,
        EventType TEXT NOT NULL DEFAULT '',
        Severity INTEGER NOT NULL DEFAULT 4,
        IsActive INTEGER NOT NULL DEFAULT 0,
        ActiveSince TEXT NOT NULL DEFAULT (datetime('now')),
        RestoredAt TEXT,
        AlarmNormalizedEventId INTEGER,
        RestoreNormalizedEventId INTEGER,
        TenantId INTEGER NOT NULL DEFAULT 0,
        SiteId INTEGER)", "SensorStates");
		Exec("CREATE INDEX IF NOT EXISTS IX_SensorStates_PanelZone ON SensorStates(PanelId, Partition, ZoneNumber)", "IX_SensorStates_PanelZone");
		Exec("CREATE INDEX IF NOT EXISTS IX_SensorStates_TenantActive ON SensorStates(TenantId, IsActive)", "IX_SensorStates_TenantActive");

		// ── Sites.UserId nullable (legacy NOT NULL cleanup) ────────────────
		if (QueryLong("SELECT COUNT(*) FROM pragma_table_info('Sites') WHERE name='UserId' AND \"notnull\"=1") > 0)
		{
			RebuildTable("Sites", Exec =>
			{
				// With legacy_alter_table ON, references in child tables keep pointing at
				// Sites_old after this rename; the repair pass below rewrites those tables.
				Exec(@"ALTER TABLE Sites RENAME TO Sites_old");
				Exec(@"CREATE TABLE Sites (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL DEFAULT '',
                Location TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                TenantId INTEGER NOT NULL DEFAULT 0,
                UserId TEXT,
                Latitude REAL,
                Longitude REAL)");
				Exec(@"INSERT INTO Sites (Id, Name, Location, Description, CreatedAt, TenantId, UserId, Latitude, Longitude) SELECT Id, Name, Location, Description, CreatedAt, TenantId, UserId, Latitude, Longitude FROM Sites_old");
				Exec("DROP TABLE Sites_old");
				// The index is recreated because DROP TABLE Sites_old removed the indexes that
				// moved with the renamed table.
				Exec("CREATE INDEX IF NOT EXISTS IX_Sites_TenantId ON Sites(TenantId)");
			});
		}

		// Repair pass: ANY table whose DDL references Sites_old (left by the legacy_alter_table
		// behaviour for FK-parent rebuilds that ran before this version).
		{
			// Runs on every start and finds nothing once repaired. It matches any table DDL
			// containing Sites_old, including a literal in a column default.
			using var cmd2 = migConn.CreateCommand();
			cmd2.CommandText =
				"SELECT name, sql FROM sqlite_schema WHERE type='table' AND sql LIKE '%Sites_old%'";
			var broken = new List<(string Name, string Sql)>();
			using (var r = cmd2.ExecuteReader())
			{
				while (r.Read()) broken.Add((r.GetString(0), r.GetString(1)));
			}

			if (broken.Count > 0)
			{
				log.LogInformation("Repairing {Count} table(s) with stale FK references to Sites_old…", broken.Count);
				RebuildTable("FK-repair", Fix =>
				{
					foreach (var (name, originalSql) in broken)
					{
						// Plain text substitution across the whole CREATE statement,
						// case-insensitive; every occurrence is replaced, not only the REFERENCES
						// clauses.
						var fixedSql = originalSql.Replace("Sites_old", "Sites", StringComparison.OrdinalIgnoreCase);
						Fix($"ALTER TABLE \"{name}\" RENAME TO \"{name}_stale\"");
						Fix(fixedSql);
						// SELECT * copies by column position, which holds because the new table is
						// the old DDL with only the table name changed.
						Fix($"INSERT INTO \"{name}\" SELECT * FROM \"{name}_stale\"");
						Fix($"DROP TABLE \"{name}_stale\"");
						log.LogInformation("Repaired FK references in table '{Table}'", name);
					}
				});
			}
		}

		// ── Sensors nullable SiteId + PersonId column ──────────────────────
		// Only legacy databases lack PersonId; on a fresh install EnsureCreated has already
		// built the current schema and the rebuild is skipped.
		if (QueryLong("SELECT COUNT(*) FROM pragma_table_info('Sensors') WHERE name='PersonId'") == 0)
		{
			RebuildTable("Sensors (nullable SiteId, add PersonId)", Exec =>
			{
				Exec("ALTER TABLE Sensors RENAME TO Sensors_old");
				Exec(@"CREATE TABLE Sensors (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL DEFAULT '',
                Description TEXT,
                Type INTEGER NOT NULL DEFAULT 0,
                Status INTEGER NOT NULL DEFAULT 0,
                CurrentValue REAL,
                Unit TEXT NOT NULL DEFAULT '',
                LastSeen TEXT NOT NULL DEFAULT (datetime('now')),
                MonitorUptime INTEGER NOT NULL DEFAULT 0,
                UptimeThresholdMinutes INTEGER,
                RtspUrl TEXT,
                SnapshotIntervalSeconds INTEGER,
                EdgeSecretHash TEXT,
                SnapshotArchiveIntervalSeconds INTEGER,
                SiteId INTEGER REFERENCES Sites(Id) ON DELETE CASCADE,
                PersonId INTEGER REFERENCES Persons(Id) ON DELETE CASCADE,
                Token TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000')");
				// PersonId is left out of the copy, so it is NULL for every existing row; the
				// Person-sensor back-fill near the end of Run creates the linked rows.
				Exec(@"INSERT INTO Sensors (Id, Name, Description, Type, Status, CurrentValue, Unit, LastSeen, MonitorUptime, UptimeThresholdMinutes, RtspUrl, SnapshotIntervalSeconds, EdgeSecretHash, SnapshotArchiveIntervalSeconds, SiteId, Token)
                   SELECT Id, Name, Description, Type, Status, CurrentValue, Unit, LastSeen, MonitorUptime, UptimeThresholdMinutes, RtspUrl, SnapshotIntervalSeconds, EdgeSecretHash, SnapshotArchiveIntervalSeconds, SiteId, Token FROM Sensors_old");
				Exec("DROP TABLE Sensors_old");
				Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_Token ON Sensors(Token)");
				// The index creates inside the rebuild take no label because this callback shadows
				// Exec with the raw executor, not the ledger helper.
				Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_SiteId ON Sensors(SiteId)");
				Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_PersonId ON Sensors(PersonId)");
			});
		}

		// ── SensorReadings location and unit columns ────────────────────────
		// Position associated with a reading is time-bound, not current-state. Units are stored
		// for provenance even though SI conversion usually happens during ingestion.
		Exec("ALTER TABLE SensorReadings ADD COLUMN Latitude REAL", "SensorReadings.Latitude");
		Exec("ALTER TABLE SensorReadings ADD COLUMN Longitude REAL", "SensorReadings.Longitude");
		Exec("ALTER TABLE SensorReadings ADD COLUMN Unit TEXT", "SensorReadings.Unit");

		// Incident notes (manually added notes on ongoing incidents).
		Exec(@"CREATE TABLE IF NOT EXISTS IncidentNotes (
        Id               INTEGER PRIMARY KEY AUTOINCREMENT,
        IncidentId       INTEGER NOT NULL,
        IsPersonIncident INTEGER NOT NULL DEFAULT 0,
        NoteType         INTEGER NOT NULL DEFAULT 0,
        AuthorId         TEXT NOT NULL DEFAULT '',
        AuthorName       TEXT NOT NULL DEFAULT '',
        Body             TEXT NOT NULL DEFAULT '',
        CreatedAt        TEXT NOT NULL,
        EventId          INTEGER,
        ParentNoteId     INTEGER)", "IncidentNotes");
		Exec("CREATE INDEX IF NOT EXISTS IX_IncidentNotes_Incident ON IncidentNotes(IncidentId, IsPersonIncident)", "IX_IncidentNotes_Incident");

		// Added for timeline items (Pulse gap → GapEnded note) and reply threading.
		// On a fresh install the columns arrive with CREATE TABLE above; the duplicate-column
		// error is then recorded as applied.
		Exec("ALTER TABLE IncidentNotes ADD COLUMN NoteType INTEGER NOT NULL DEFAULT 0", "IncidentNotes.NoteType");
		Exec("ALTER TABLE IncidentNotes ADD COLUMN EventId INTEGER", "IncidentNotes.EventId");
		Exec("ALTER TABLE IncidentNotes ADD COLUMN ParentNoteId INTEGER", "IncidentNotes.ParentNoteId");

		// WebAuthn passkeys — one row per registered credential. Created here
		// so every install (fresh or upgrade) has the table before the first passkey ceremony.
		Exec(@"CREATE TABLE IF NOT EXISTS UserCredentials (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UserId TEXT NOT NULL DEFAULT '',
        CredentialId BLOB NOT NULL,
        PublicKey BLOB NOT NULL,
        SignCount INTEGER NOT NULL DEFAULT 0,
        AaGuid TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
        UserHandle BLOB NOT NULL,
        Transports TEXT NOT NULL DEFAULT '[]',
        RegTime TEXT NOT NULL DEFAULT (datetime('now')),
        LastUsed TEXT NOT NULL DEFAULT (datetime('now')),
        FriendlyName TEXT)", "UserCredentials");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_UserCredentials_CredentialId ON UserCredentials(CredentialId)", "IX_UserCredentials_CredentialId");
		Exec("CREATE INDEX IF NOT EXISTS IX_UserCredentials_UserId ON UserCredentials(UserId)", "IX_UserCredentials_UserId");

		// ── Rules rebuild with TenantId column ────────────────────────────
		//
		// Rules rebuilt without a condition have ConditionJson = '{}'; the user must
		// re-save them in the condition-list rule editor.
		// Only legacy databases lack ConditionJson; on a fresh install EnsureCreated has
		// already created the current Rules schema and the rebuild is skipped.
		if (QueryLong("SELECT COUNT(*) FROM pragma_table_info('Rules') WHERE name='ConditionJson'") == 0)
		{
			RebuildTable("Rules (new rule engine schema)", Exec =>
			{
				Exec("ALTER TABLE Rules RENAME TO Rules_old");
				Exec(@"CREATE TABLE Rules (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TenantId INTEGER NOT NULL DEFAULT 0,
                SiteId INTEGER REFERENCES Sites(Id) ON DELETE CASCADE,
                Name TEXT NOT NULL DEFAULT '',
                Description TEXT,
                IsEnabled INTEGER NOT NULL DEFAULT 1,
                ConditionJson TEXT NOT NULL DEFAULT '{}',
                ThenActionsJson TEXT NOT NULL DEFAULT '[]',
                ElseActionsJson TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')))");
				Exec(@"INSERT INTO Rules (Id, TenantId, SiteId, Name, Description, IsEnabled, ConditionJson, ThenActionsJson, CreatedAt, UpdatedAt)
                   SELECT r.Id,
                          COALESCE(s.TenantId, 0),
                          r.SiteId,
                          r.Name,
                          r.Description,
                          r.IsEnabled,
                          '{}',
                          '[]',
                          r.CreatedAt,
                          r.CreatedAt
                   FROM Rules_old r
                   LEFT JOIN Sites s ON s.Id = r.SiteId");
				Exec("DROP TABLE Rules_old");
				Exec("CREATE INDEX IF NOT EXISTS IX_Rules_TenantId ON Rules(TenantId)");
			});

			// Listed after the rebuild commits.
			var disabled = new List<string>();
			// Reads only after COMMIT, so the list reflects what was stored. It also catches rules
			// that were already enabled with '{}' before the rebuild.
			using (var cmd = migConn.CreateCommand())
			{
				cmd.CommandText = "SELECT Name FROM Rules WHERE ConditionJson = '{}' AND IsEnabled = 1";
				using var r = cmd.ExecuteReader();
				while (r.Read()) disabled.Add(r.GetString(0));
			}
			if (disabled.Count > 0)
				log.LogWarning("{Count} rule(s) were migrated without conditions and will not fire until re-saved in the rule editor: {Names}",
					disabled.Count, string.Join(", ", disabled));
		}

		// ── Incidents rebuild with nullable sources and PersonId ──────────
		if (QueryLong("SELECT COUNT(*) FROM pragma_table_info('Incidents') WHERE name='PersonId'") == 0)
		{
			RebuildTable("Incidents (nullable SiteId/SensorId, add PersonId)", Exec =>
			{
				Exec("ALTER TABLE Incidents RENAME TO Incidents_old");
				Exec(@"CREATE TABLE Incidents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RuleId INTEGER NOT NULL REFERENCES Rules(Id) ON DELETE CASCADE,
                SiteId INTEGER REFERENCES Sites(Id) ON DELETE NO ACTION,
                SensorId INTEGER REFERENCES Sensors(Id) ON DELETE NO ACTION,
                PersonId INTEGER REFERENCES Persons(Id) ON DELETE NO ACTION,
                PersonName TEXT,
                Latitude REAL,
                Longitude REAL,
                RuleName TEXT NOT NULL DEFAULT '',
                SensorName TEXT NOT NULL DEFAULT '',
                EventDomain TEXT NOT NULL DEFAULT '',
                EventCount INTEGER NOT NULL DEFAULT 1,
                TriggerValue REAL,
                TriggerUnit TEXT NOT NULL DEFAULT '',
                TriggeredAt TEXT NOT NULL DEFAULT (datetime('now')),
                LastEventAt TEXT NOT NULL DEFAULT (datetime('now')),
                IsRead INTEGER NOT NULL DEFAULT 0,
                Severity INTEGER NOT NULL DEFAULT 0,
                Status INTEGER NOT NULL DEFAULT 0,
                Confidence INTEGER NOT NULL DEFAULT 0,
                ResolvedAt TEXT,
                ExternalReference TEXT)");
				// PersonId, PersonName, Latitude and Longitude are new and stay NULL for copied
				// rows.
				Exec(@"INSERT INTO Incidents (Id, RuleId, SiteId, SensorId, RuleName, SensorName, EventDomain, EventCount,
                          TriggerValue, TriggerUnit, TriggeredAt, LastEventAt, IsRead, Severity, Status, Confidence, ResolvedAt, ExternalReference)
                   SELECT Id, RuleId, SiteId, SensorId, RuleName, SensorName, EventDomain, EventCount,
                          TriggerValue, TriggerUnit, TriggeredAt, LastEventAt, IsRead, Severity, Status, Confidence, ResolvedAt, ExternalReference
                   FROM Incidents_old");
				Exec("DROP TABLE Incidents_old");
			});
		}

		// ── RuleVariables (new feature) ────────────────────────────────────
		Exec(@"CREATE TABLE IF NOT EXISTS RuleVariables (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId INTEGER NOT NULL DEFAULT 0,
        Key TEXT NOT NULL DEFAULT '',
        Value TEXT NOT NULL DEFAULT '',
        ExpiresAt TEXT,
        UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')))", "RuleVariables");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_RuleVariables_TenantKey ON RuleVariables(TenantId, Key)", "IX_RuleVariables_TenantKey");

		// ══════════════════════════════════════════════════════════════════
		// NEW INDEXES — must be idempotent and safe on every startup.
		//
		// IMPORTANT: keep these EVEN when you think they're already in the
		// EF model. EF Core reports index changes via PendingModelChangesWarning
		// but does NOT apply them at runtime. The migrator runs unconditionally
		// so these become real SQLite indexes.
		// ══════════════════════════════════════════════════════════════════

		// ── High-impact indexes ──────────────────────────────────────────────
		Exec("CREATE INDEX IF NOT EXISTS IX_RawRequests_SensorReadingId ON RawRequests(SensorReadingId)", "IX_RawRequests_SensorReadingId");
		Exec("CREATE INDEX IF NOT EXISTS IX_RawRequests_CameraImageId ON RawRequests(CameraImageId)", "IX_RawRequests_CameraImageId");
		Exec("CREATE INDEX IF NOT EXISTS IX_RawRequests_PersonEventId ON RawRequests(PersonEventId)", "IX_RawRequests_PersonEventId");
		Exec("CREATE INDEX IF NOT EXISTS IX_RawRequests_Timestamp ON RawRequests(Timestamp)", "IX_RawRequests_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_SensorReadings_SensorId_Timestamp ON SensorReadings(SensorId, Timestamp)", "IX_SensorReadings_SensorId_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_SensorReadings_Timestamp ON SensorReadings(Timestamp)", "IX_SensorReadings_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Timestamp ON NormalizedEvents(TenantId, Timestamp)", "IX_NormalizedEvents_Tenant_Timestamp");
		// The same statement and label as the one above, so the ledger skips it.
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Timestamp ON NormalizedEvents(Timestamp)", "IX_NormalizedEvents_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_Rule_Status_Domain ON Incidents(RuleId, Status, EventDomain)", "IX_Incidents_Rule_Status_Domain");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_SiteId ON Incidents(SiteId)", "IX_Incidents_SiteId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_SensorId ON Incidents(SensorId)", "IX_Incidents_SensorId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_PersonId ON Incidents(PersonId)", "IX_Incidents_PersonId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_Status_ResolvedAt ON Incidents(Status, ResolvedAt)", "IX_Incidents_Status_ResolvedAt");

		// ── Index on Sensors.SiteId for site-detail and explorer queries ──────
		Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_SiteId ON Sensors(SiteId)", "IX_Sensors_SiteId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Rules_TenantId ON Rules(TenantId)", "IX_Rules_TenantId");

		// ── Ongoing-incident key: check for duplicates only ──────────────────
		// The unique index is only created when no duplicate ongoing incidents exist.
		var staleDupes = QueryLong(@"SELECT COUNT(*) FROM (
    SELECT 1 FROM Incidents WHERE Status = 0
    GROUP BY RuleId, EventDomain, COALESCE(SiteId,0), COALESCE(SensorId,0), COALESCE(PersonId,0)
    HAVING COUNT(*) > 1)");
		if (staleDupes == 0)
		{
			// Partial index on Status = 0: only ongoing incidents need to be unique, so resolved
			// duplicates are allowed.
			Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_Incidents_OneOngoing ON Incidents(RuleId, EventDomain, COALESCE(SiteId,0), COALESCE(SensorId,0), COALESCE(PersonId,0)) WHERE Status = 0", "IX_Incidents_OneOngoing");
		}
		else
		{
			log.LogWarning(
				"{Count} group(s) of duplicate ongoing incidents exist; resolve the duplicates and the uniqueness index IX_Incidents_OneOngoing is created on the next start",
				staleDupes);
		}

		// ── TenantId on Incidents ────────────────────────────────────────
		// Back-fills legacy rows from their rule.
		Exec("ALTER TABLE Incidents ADD COLUMN TenantId INTEGER NOT NULL DEFAULT 0", "Incidents.TenantId");
		Exec("ALTER TABLE Incidents ADD COLUMN ResolvedBy TEXT", "Incidents.ResolvedBy");
		// Runs on every start, not under a label. The WHERE makes it touch only rows still at 0
		// whose rule exists, so repeated runs find nothing new; rules with TenantId 0 leave the
		// row at 0.
		using (var bfCmd = migConn.CreateCommand())
		{
			bfCmd.CommandText =
				@"UPDATE Incidents SET TenantId = (SELECT r.TenantId FROM Rules r WHERE r.Id = Incidents.RuleId)
WHERE TenantId = 0 AND EXISTS (SELECT 1 FROM Rules r WHERE r.Id = Incidents.RuleId)";
			// ExecuteNonQuery returns the number of rows changed; the line is logged only when at
			// least one row was filled.
			var filled = bfCmd.ExecuteNonQuery();
			if (filled > 0) log.LogInformation("Back-filled TenantId on {Count} incident(s)", filled);
		}
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_Tenant_Status ON Incidents(TenantId, Status)", "IX_Incidents_Tenant_Status");

		// ── Event search: composite (TenantId, EventType, Timestamp) ─────────
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Type_Timestamp ON NormalizedEvents(TenantId, EventType, Timestamp)", "IX_NormalizedEvents_Tenant_Type_Timestamp");

		// ── Event search: composite (TenantId, SiteId, Timestamp) ───────────
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Site_Timestamp ON NormalizedEvents(TenantId, SiteId, Timestamp)", "IX_NormalizedEvents_Tenant_Site_Timestamp");

		// ── Geofences (Places) ──
		Exec(@"CREATE TABLE IF NOT EXISTS Geofences (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId INTEGER NOT NULL,
        SiteId INTEGER,
        Name TEXT NOT NULL DEFAULT '',
        Kind INTEGER NOT NULL DEFAULT 0,
        CenterLat REAL NOT NULL DEFAULT 0,
        CenterLng REAL NOT NULL DEFAULT 0,
        RadiusMeters REAL NOT NULL DEFAULT 100,
        PolygonJson TEXT,
        CreatedAt TEXT NOT NULL DEFAULT (datetime('now')))", "Geofences");
		Exec("CREATE INDEX IF NOT EXISTS IX_Geofences_TenantId ON Geofences(TenantId)", "IX_Geofences_TenantId");

		// ── Rule engine: triggers, auto-resolve, rate limit, grouping, history ──
		Exec("ALTER TABLE Rules ADD COLUMN TriggerJson TEXT", "Rules.TriggerJson");
		Exec("ALTER TABLE Rules ADD COLUMN AutoResolveAfterMinutes INTEGER", "Rules.AutoResolveAfterMinutes");
		Exec("ALTER TABLE Rules ADD COLUMN ResolveOnRestore INTEGER NOT NULL DEFAULT 0", "Rules.ResolveOnRestore");
		Exec("ALTER TABLE Rules ADD COLUMN MinNotifyIntervalMinutes INTEGER", "Rules.MinNotifyIntervalMinutes");
		Exec("ALTER TABLE Rules ADD COLUMN IncidentGrouping INTEGER NOT NULL DEFAULT 0", "Rules.IncidentGrouping");
		Exec("ALTER TABLE Incidents ADD COLUMN Title TEXT", "Incidents.Title");
		Exec("ALTER TABLE Incidents ADD COLUMN DistinctSourceCount INTEGER NOT NULL DEFAULT 1", "Incidents.DistinctSourceCount");
		Exec("ALTER TABLE Incidents ADD COLUMN SourceIdsJson TEXT", "Incidents.SourceIdsJson");
		Exec(@"CREATE TABLE IF NOT EXISTS RuleFirings (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        RuleId INTEGER NOT NULL,
        TenantId INTEGER NOT NULL,
        FiredAt TEXT NOT NULL,
        ScopeKey TEXT NOT NULL DEFAULT '',
        IncidentId INTEGER,
        IsThen INTEGER NOT NULL DEFAULT 1,
        Notified INTEGER NOT NULL DEFAULT 0)", "RuleFirings");
		Exec("CREATE INDEX IF NOT EXISTS IX_RuleFirings_Rule_FiredAt ON RuleFirings(RuleId, FiredAt)", "IX_RuleFirings_Rule_FiredAt");
		Exec("CREATE INDEX IF NOT EXISTS IX_RuleFirings_FiredAt ON RuleFirings(FiredAt)", "IX_RuleFirings_FiredAt");

		// ── Tenant API keys (external API automation) ────────────────────────
		// Bearer credentials scoped to one tenant; authorisation flows through the owning
		// user's TenantUsers membership at request time.
		Exec(@"CREATE TABLE IF NOT EXISTS TenantApiKeys (
        Id               INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId         INTEGER NOT NULL REFERENCES Tenants(Id) ON DELETE CASCADE,
        Name             TEXT NOT NULL,
        KeyId            TEXT NOT NULL,
        SecretHash       TEXT NOT NULL,
        Scopes           TEXT NOT NULL DEFAULT '',
        CreatedByUserId  TEXT NOT NULL,
        CreatedAt        TEXT NOT NULL,
        ExpiresAt        TEXT,
        LastUsedAt       TEXT,
        LastUsedIp       TEXT,
        RevokedAt        TEXT,
        RevokedByUserId  TEXT)", "TenantApiKeys");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_TenantApiKeys_KeyId ON TenantApiKeys(KeyId)", "IX_TenantApiKeys_KeyId");
		Exec("CREATE INDEX IF NOT EXISTS IX_TenantApiKeys_TenantId ON TenantApiKeys(TenantId)", "IX_TenantApiKeys_TenantId");

		// ── Devices and gateways: device model + actuator platform ──
		// Plain column adds — never table rebuilds: Sensors is large and the column check
		// makes the add a no-op on a fresh install.  Devices/Gateways tables are first
		// created here.
		AddColumnIfMissing("Sensors", "DeviceId", "INTEGER");
		AddColumnIfMissing("Sensors", "Feature", "TEXT");
		AddColumnIfMissing("Sensors", "OutputJson", "TEXT");
		AddColumnIfMissing("Sensors", "StateJson", "TEXT");
		AddColumnIfMissing("Sensors", "StateUpdatedAt", "TEXT");
		Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_DeviceId ON Sensors(DeviceId)", "IX_Sensors_DeviceId");
		Exec(@"CREATE TABLE IF NOT EXISTS Devices (
        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId      INTEGER NOT NULL REFERENCES Tenants(Id) ON DELETE CASCADE,
        SiteId        INTEGER,
        GatewayId     INTEGER,
        Protocol      INTEGER NOT NULL DEFAULT 0,
        Address       TEXT NOT NULL DEFAULT '',
        Name          TEXT NOT NULL DEFAULT '',
        Manufacturer  TEXT,
        Model         TEXT,
        Firmware      TEXT,
        PowerSource   TEXT,
        Battery       REAL,
        LinkQuality   INTEGER,
        LastSeen      TEXT,
        Status        INTEGER NOT NULL DEFAULT 1,
        InterviewJson TEXT,
        CreatedAt     TEXT NOT NULL)", "Devices");
		Exec("CREATE INDEX IF NOT EXISTS IX_Devices_TenantId ON Devices(TenantId)", "IX_Devices_TenantId");
		Exec("CREATE INDEX IF NOT EXISTS IX_Devices_Gateway_Address ON Devices(GatewayId, Address)", "IX_Devices_Gateway_Address");
		Exec(@"CREATE TABLE IF NOT EXISTS Gateways (
        Id             INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId       INTEGER NOT NULL REFERENCES Tenants(Id) ON DELETE CASCADE,
        SiteId         INTEGER,
        Name           TEXT NOT NULL DEFAULT '',
        Kind           INTEGER NOT NULL DEFAULT 0,
        Host           INTEGER NOT NULL DEFAULT 0,
        SerialPort     TEXT,
        Token          TEXT NOT NULL,
        EdgeSecretHash TEXT,
        Enabled        INTEGER NOT NULL DEFAULT 1,
        LastSeen       TEXT,
        NetworkJson    TEXT,
        CreatedAt      TEXT NOT NULL)", "Gateways");
		Exec("CREATE INDEX IF NOT EXISTS IX_Gateways_TenantId ON Gateways(TenantId)", "IX_Gateways_TenantId");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_Gateways_Token ON Gateways(Token)", "IX_Gateways_Token");

		// ── Outbound device commands ────────────
		// One row per send: lifecycle parked/sent/succeeded/failed/timedOut, trigger
		// attribution, and the revert bookkeeping (RevertOfId links an automatic return
		// to the action that scheduled it).
		Exec(@"CREATE TABLE IF NOT EXISTS DeviceCommands (
        Id             INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId       INTEGER NOT NULL,
        SensorId       INTEGER NOT NULL REFERENCES Sensors(Id) ON DELETE CASCADE,
        DeviceId       INTEGER,
        CorrelationId  TEXT NOT NULL,
        Command        TEXT NOT NULL DEFAULT '',
        ArgsJson       TEXT,
        Source         INTEGER NOT NULL DEFAULT 0,
        UserId         TEXT,
        UserName       TEXT,
        RuleId         INTEGER,
        RuleName       TEXT,
        RequestedAt    TEXT NOT NULL,
        SentAt         TEXT,
        CompletedAt    TEXT,
        Status         INTEGER NOT NULL DEFAULT 0,
        Error          TEXT,
        PreviousValue  REAL,
        RevertAt       TEXT,
        RevertCommand  TEXT,
        RevertArgsJson TEXT,
        RevertOfId     INTEGER)", "DeviceCommands");
		Exec("CREATE INDEX IF NOT EXISTS IX_DeviceCommands_Sensor_RequestedAt ON DeviceCommands(SensorId, RequestedAt)", "IX_DeviceCommands_Sensor_RequestedAt");
		Exec("CREATE INDEX IF NOT EXISTS IX_DeviceCommands_RequestedAt ON DeviceCommands(RequestedAt)", "IX_DeviceCommands_RequestedAt");
		Exec("CREATE INDEX IF NOT EXISTS IX_DeviceCommands_RevertAt ON DeviceCommands(RevertAt)", "IX_DeviceCommands_RevertAt");

		// ── RawRequests purpose split ────────────────────────
		// RemoteIp carried two values via a Method sniff ("ADAPTER" hack), making
		// "all events from a given caller IP" miss every forwarded Grafana alert.
		// Client now holds the originating caller (real IP or asset source IP),
		// RemoteIp the network peer only.  NormalizedEventId gives every raw receive a
		// link to the event it produced.
		Exec("ALTER TABLE RawRequests ADD COLUMN Client TEXT", "RawRequests.Client");
		Exec("ALTER TABLE RawRequests ADD COLUMN NormalizedEventId INTEGER", "RawRequests.NormalizedEventId");
		Exec("CREATE INDEX IF NOT EXISTS IX_RawRequests_NormalizedEventId ON RawRequests(NormalizedEventId)", "IX_RawRequests_NormalizedEventId");
		// Backfill: rows already stored in adapter form move off RemoteIp
		Exec("UPDATE RawRequests SET Client = RemoteIp, RemoteIp = '' WHERE Client IS NULL AND Method IN ('MQTT', 'SMTP', 'Zigbee')", "RawRequests.Client-backfill");

		// ── Encryption key per alarm panel ───
		Exec("ALTER TABLE AlarmPanels ADD COLUMN EncryptionKey TEXT", "AlarmPanels.EncryptionKey");

		// ── Zones ──────────────────────────
		// Named containers inside a site, self-referencing via ParentZoneId (subzones).
		Exec(@"CREATE TABLE IF NOT EXISTS Zones (
        Id           INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId     INTEGER NOT NULL,
        SiteId       INTEGER NOT NULL REFERENCES Sites(Id) ON DELETE CASCADE,
        ParentZoneId INTEGER,
        Name         TEXT NOT NULL COLLATE NOCASE,
        Description  TEXT,
        BoundaryJson TEXT,
        CreatedAt    TEXT NOT NULL)", "Zones");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_Zones_Site_Name ON Zones(SiteId, Name)", "IX_Zones_Site_Name");
		Exec("CREATE INDEX IF NOT EXISTS IX_Zones_TenantId ON Zones(TenantId)", "IX_Zones_TenantId");

		// ── Sensors.ZoneId ─────────────────
		// Plain column add — never a table rebuild: Sensors is large and this is a
		// no-op on a fresh install where the table already exists with the column.
		AddColumnIfMissing("Sensors", "ZoneId", "INTEGER");
		Exec("CREATE INDEX IF NOT EXISTS IX_Sensors_ZoneId ON Sensors(ZoneId)", "IX_Sensors_ZoneId");

		// ── RFC-04 threshold orchestration: detection config + configured limits ──
		AddColumnIfMissing("Sensors", "DetectionJson", "TEXT");
		AddColumnIfMissing("Sensors", "HighLimit", "REAL");
		AddColumnIfMissing("Sensors", "LowLimit", "REAL");
		AddColumnIfMissing("Sensors", "LimitHysteresis", "REAL");
		AddColumnIfMissing("NormalizedEvents", "LimitValue", "REAL");
		AddColumnIfMissing("NormalizedEvents", "LimitDirection", "TEXT");

		// ── Camera clips ──────────────
		// Backend-produced video artifacts, built from the already-downloaded frame
		// primaries.  One row per clip request.
		Exec(@"CREATE TABLE IF NOT EXISTS CameraClips (
        Id                INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId          INTEGER NOT NULL,
        SensorId          INTEGER NOT NULL,
        Status            INTEGER NOT NULL DEFAULT 0,
        Source            INTEGER NOT NULL DEFAULT 0,
        RequestedStartUtc TEXT NOT NULL,
        RequestedEndUtc   TEXT NOT NULL,
        StartUtc          TEXT,
        DurationMs        INTEGER,
        SizeBytes         INTEGER NOT NULL DEFAULT 0,
        StorageKey        TEXT,
        VideoCodec        TEXT,
        PosterImageId     INTEGER,
        Note              TEXT,
        CreatedAt         TEXT NOT NULL,
        CompletedAt       TEXT)", "CameraClips");
		Exec("CREATE INDEX IF NOT EXISTS IX_CameraClips_SensorId ON CameraClips(SensorId)", "IX_CameraClips_SensorId");
		Exec("CREATE INDEX IF NOT EXISTS IX_CameraClips_CreatedAt ON CameraClips(CreatedAt)", "IX_CameraClips_CreatedAt");

		// Clip-completion timeline item: clip generators post a normal event carrying the
		// clip id so any consumer can offer playback.  Indexed on presence only: the set of
		// clip-carrying events is a tiny fraction of the table.
		Exec("ALTER TABLE NormalizedEvents ADD COLUMN CameraClipId INTEGER", "NormalizedEvents.CameraClipId");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_CameraClipId ON NormalizedEvents(CameraClipId) WHERE CameraClipId IS NOT NULL", "IX_NormalizedEvents_CameraClipId");

		// ── Indexes the one-store rewrite depends on ─
		// Per-subject queries: plotter reads, sensor detail, person timelines.
		// Redundancy checks probe by SensorReadingId.
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_SensorId_Timestamp ON NormalizedEvents(SensorId, Timestamp)", "IX_NormalizedEvents_SensorId_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_PersonId_Timestamp ON NormalizedEvents(PersonId, Timestamp)", "IX_NormalizedEvents_PersonId_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_SensorReadingId ON NormalizedEvents(SensorReadingId) WHERE SensorReadingId IS NOT NULL", "IX_NormalizedEvents_SensorReadingId");
		// Retention/export cuts by severity.
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Severity_Timestamp ON NormalizedEvents(TenantId, Severity, Timestamp)", "IX_NormalizedEvents_Tenant_Severity_Timestamp");
		// Domain stream.
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Domain_Timestamp ON NormalizedEvents(TenantId, Domain, Timestamp)", "IX_NormalizedEvents_Tenant_Domain_Timestamp");
		Exec("CREATE INDEX IF NOT EXISTS IX_NormalizedEvents_Tenant_Source_Timestamp ON NormalizedEvents(TenantId, SourceName, Timestamp)", "IX_NormalizedEvents_Tenant_Source_Timestamp");

		// ── Event-search term index ──────────────
		// One (TenantId, Kind, Term) row per distinct source/type value, maintained by
		// triggers below, so the filter dropdowns read this table instead of scanning
		// NormalizedEvents.
		Exec(@"CREATE TABLE IF NOT EXISTS EventSearchTerms (
    TenantId INTEGER NOT NULL,
    Kind     INTEGER NOT NULL,
    Term     TEXT    NOT NULL,
    CONSTRAINT PK_EventSearchTerms PRIMARY KEY (TenantId, Kind, Term))", "EventSearchTerms");
		// INSERT OR IGNORE against the composite primary key drops duplicates. The backfill runs
		// before the triggers are created, so events arriving between the two steps are not
		// captured.
		Exec(@"INSERT OR IGNORE INTO EventSearchTerms (TenantId, Kind, Term)
    SELECT DISTINCT TenantId, 0, SourceName FROM NormalizedEvents WHERE SourceName IS NOT NULL
    UNION
    SELECT DISTINCT TenantId, 1, EventType FROM NormalizedEvents", "EventSearchTerms.backfill");
		// Labels are based on array position, so triggers may only be appended; reordering or
		// inserting shifts the labels and the ledger then skips or reruns the wrong SQL.
		for (var ti = 0; ti < EventSearchIndex.Triggers.Length; ti++)
		{
			Exec(EventSearchIndex.Triggers[ti], $"EventSearchTerms.trigger{ti}");
		}

		// ── Incidents Home queries ─
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_Tenant_TriggeredAt ON Incidents(TenantId, TriggeredAt)", "IX_Incidents_Tenant_TriggeredAt");
		Exec("CREATE INDEX IF NOT EXISTS IX_Incidents_Site_TriggeredAt ON Incidents(SiteId, TriggeredAt)", "IX_Incidents_Site_TriggeredAt");

		// ── Schedules (on/off schedule engine) ───────────────────────
		Exec(@"CREATE TABLE IF NOT EXISTS Schedules (
        Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId           INTEGER NOT NULL,
        Name               TEXT NOT NULL COLLATE NOCASE,
        Description        TEXT,
        TimeZoneId         TEXT,
        DefinitionJson     TEXT NOT NULL,
        CreatedAt          TEXT NOT NULL,
        UpdatedAt          TEXT NOT NULL,
        EdgeProcessedUntil TEXT)", "Schedules");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_Schedules_Tenant_Name ON Schedules(TenantId, Name)", "IX_Schedules_Tenant_Name");

		// ── Arming profiles ──────────
		Exec(@"CREATE TABLE IF NOT EXISTS ArmingProfiles (
        Id           INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId     INTEGER NOT NULL,
        SiteId       INTEGER NOT NULL REFERENCES Sites(Id) ON DELETE CASCADE,
        Name         TEXT NOT NULL COLLATE NOCASE,
        AllowBypass  INTEGER NOT NULL DEFAULT 0,
        CreatedAt    TEXT NOT NULL,
        ArmedAt      TEXT,
        ArmedBy      TEXT,
        BypassedJson TEXT)", "ArmingProfiles");
		Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_ArmingProfiles_Site_Name ON ArmingProfiles(SiteId, Name)", "IX_ArmingProfiles_Site_Name");
		Exec("CREATE INDEX IF NOT EXISTS IX_ArmingProfiles_TenantId ON ArmingProfiles(TenantId)", "IX_ArmingProfiles_TenantId");
		Exec(@"CREATE TABLE IF NOT EXISTS ArmingProfileSensors (
        ProfileId INTEGER NOT NULL REFERENCES ArmingProfiles(Id) ON DELETE CASCADE,
        SensorId  INTEGER NOT NULL,
        PRIMARY KEY (ProfileId, SensorId))", "ArmingProfileSensors");
		Exec("CREATE INDEX IF NOT EXISTS IX_ArmingProfileSensors_SensorId ON ArmingProfileSensors(SensorId)", "IX_ArmingProfileSensors_SensorId");

		// ── Outbound delivery queue ───────
		Exec(@"CREATE TABLE IF NOT EXISTS OutboundDeliveries (
        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
        TenantId      INTEGER NOT NULL,
        Kind          INTEGER NOT NULL,
        State         INTEGER NOT NULL DEFAULT 0,
        PayloadJson   TEXT NOT NULL,
        Target        TEXT,
        RuleId        INTEGER,
        IncidentId    INTEGER,
        CreatedAt     TEXT NOT NULL,
        Attempts      INTEGER NOT NULL DEFAULT 0,
        NextAttemptAt TEXT NOT NULL,
        LastAttemptAt TEXT,
        LastError     TEXT,
        CompletedAt   TEXT)", "OutboundDeliveries");
		Exec("CREATE INDEX IF NOT EXISTS IX_OutboundDeliveries_State_NextAttemptAt ON OutboundDeliveries(State, NextAttemptAt)", "IX_OutboundDeliveries_State_NextAttemptAt");

		// ══════════════════════════════════════════════════════════════════
		// NON-SCHEMA BOOTSTRAP LOGIC
		//
		// These are idempotent data seeds / back-fills that run every startup.
		// ══════════════════════════════════════════════════════════════════

		// ── One-shot tenant migration — runs once per legacy user. ─────────
		{
			// Sensor tokens: fill empty ones
			var sensorsNoToken = db.Sensors.Where(s => s.Token == Guid.Empty).ToList();
			foreach (var s in sensorsNoToken) s.Token = Guid.NewGuid();
			if (sensorsNoToken.Count > 0) db.SaveChanges();

			var legacyUsers = db.Users.Where(u => u.CurrentTenantId == 0).ToList();
			foreach (var user in legacyUsers)
			{
				var tenant = new Tenant { Name = "My Organization" };
				db.Tenants.Add(tenant);
				// Saved first so that tenant.Id has its database value before it is used as a
				// foreign key.
				db.SaveChanges();
				db.TenantUsers.Add(new TenantUser { TenantId = tenant.Id, UserId = user.Id, Role = TenantRole.Owner });
				db.Sites.Where(s => s.UserId == user.Id).ToList().ForEach(s => s.TenantId = tenant.Id);
				// Persons without a tenant go to the new tenant only when there is exactly one
				// legacy user; with several, the owner cannot be told and they stay at 0, which
				// the error below reports.
				if (legacyUsers.Count == 1)
					db.Persons.Where(p => p.TenantId == 0).ToList().ForEach(p => p.TenantId = tenant.Id);
				user.CurrentTenantId = tenant.Id;
				db.SaveChanges();
				log.LogInformation("Created tenant {TenantId} for legacy user {Email}", tenant.Id, user.Email);
			}

			var orphanedPersons = db.Persons.Count(p => p.TenantId == 0);
			if (orphanedPersons > 0)
			{
				log.LogError(
					"{Count} person(s) have no tenant (TenantId = 0) and are invisible in the UI; assign them manually: UPDATE Persons SET TenantId = <id> WHERE TenantId = 0",
					orphanedPersons);
			}
		}

		// ── 4. Drop dead v0.14.x tables (no longer in EF model) ────────────
		foreach (var deadTable in new[]
			{
				"PersonIncidents", "PersonRuleActions", "PersonRules", "RuleActions", "CameraImages"
			})
			Exec("DROP TABLE IF EXISTS " + deadTable, "drop-" + deadTable);

		// ── 5. Back-fill PersonSensors for existing Person rows ────────────
		using (var bfCtx = dbFactory.CreateDbContext())
		{
			var persons = bfCtx.Persons.ToList();
			foreach (var person in persons)
			{
				var hasSensor = bfCtx.Sensors.Any(s => s.PersonId == person.Id && s.Type == SensorType.PulseTracker);
				if (!hasSensor)
				{
					bfCtx.Sensors.Add(new Sensor
					{
						Name = person.Name,
						Type = SensorType.PulseTracker,
						Status = SensorStatus.Online,
						Unit = "",
						PersonId = person.Id,
						Token = Guid.NewGuid()
					});
				}
			}

			bfCtx.SaveChanges();
		}

		// ── 6. SchemaInfo — record what this database now is ──────────────
		// One guarantee: SchemaInfo.Level >= SchemaLevel once migrations succeed.
		// Every binary refuses a database whose MinBinaryLevel is ahead of it.
		//
		// The upsert runs on every startup and only ever raises the recorded values.
		Exec(@"CREATE TABLE IF NOT EXISTS SchemaInfo (
        Id             INTEGER PRIMARY KEY CHECK (Id = 1),
        Level          INTEGER NOT NULL,
        MinBinaryLevel INTEGER NOT NULL,
        AppVersion     TEXT,
        UpdatedAt      TEXT NOT NULL)", "SchemaInfo");

		using (var schemaInfoCmd = migConn.CreateCommand())
		{
			// MAX keeps Level and MinBinaryLevel from going down when an older binary starts on
			// this database. AppVersion changes only when this binary's level is at least the
			// stored one, checked against the value before the update. For example, a stored Level
			// of 12 with this binary at 11 keeps 12 and keeps the stored AppVersion.
			schemaInfoCmd.CommandText =
				@"INSERT INTO SchemaInfo (Id, Level, MinBinaryLevel, AppVersion, UpdatedAt) VALUES (1, $level, $min, $ver, $now)
ON CONFLICT(Id) DO UPDATE SET
    AppVersion     = CASE WHEN $level >= Level THEN $ver ELSE AppVersion END,
    Level          = MAX(Level, $level),
    MinBinaryLevel = MAX(MinBinaryLevel, $min),
    UpdatedAt      = $now";
			var levelParam = schemaInfoCmd.CreateParameter();
			levelParam.ParameterName = "$level";
			levelParam.Value = SchemaLevel;
			schemaInfoCmd.Parameters.Add(levelParam);
			var minParam = schemaInfoCmd.CreateParameter();
			minParam.ParameterName = "$min";
			minParam.Value = MinBinaryLevel;
			schemaInfoCmd.Parameters.Add(minParam);
			var verParam = schemaInfoCmd.CreateParameter();
			verParam.ParameterName = "$ver";
			verParam.Value = Services.AppInfo.Version;
			schemaInfoCmd.Parameters.Add(verParam);
			var nowParam = schemaInfoCmd.CreateParameter();
			nowParam.ParameterName = "$now";
			// ISO 8601 round-trip format in invariant culture, so the stored text sorts and parses
			// the same on every host.
			nowParam.Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
			schemaInfoCmd.Parameters.Add(nowParam);
			schemaInfoCmd.ExecuteNonQuery();
		}

	} // end Run

}
