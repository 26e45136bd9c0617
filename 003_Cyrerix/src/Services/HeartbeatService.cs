using Microsoft.EntityFrameworkCore;

using Cyrerix.Data;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services;

/// <summary>
/// Writes a single timestamp row to SQLite every 10 seconds. The startup gap check compares the
/// last recorded heartbeat against the current time: a gap of more than 30 s indicates the server
/// was offline and the affected endpoints are displayed on the next Command View visit.
/// </summary>
public sealed class HeartbeatService : BackgroundService
{
	/// <summary>
	/// Strictly greater than 30 s, so a gap of exactly three missed beats at the 10 s interval is
	/// not reported as downtime.
	/// </summary>
	private static readonly TimeSpan GapThreshold = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan BeatInterval = TimeSpan.FromSeconds(10);

	/// <summary>
	/// How long a detected gap stays visible on Command View. Downtime from yesterday is
	/// yesterday's news.
	/// </summary>
	public static readonly TimeSpan GapRetention = TimeSpan.FromHours(24);

	/// <summary>The loop's name in the background-loop health registry.</summary>
	public const string LoopName = "heartbeat";

	private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
	private readonly ILogger<HeartbeatService> _log;
	private readonly ServiceLiveness? _liveness;

	/// <summary>
	/// Detects system-clock steps while the service runs — an operator (or NTP) moving the
	/// clock back would corrupt every retention cutoff until it corrected, silently. Observed
	/// once per heartbeat, which doubles as the detector's clock-poll tick.
	/// </summary>
	public ClockJumpDetector Clock { get; }

	private (DateTime From, DateTime To)? _downtimeGap;

	/// <summary>
	/// Set at startup if the last heartbeat was more than GapThreshold ago.
	/// The gap stays visible on Command View until the operator dismisses the card — or 24 hours
	/// pass, whichever comes first.
	/// </summary>
	public (DateTime From, DateTime To)? DowntimeGap
	{
		// The gap expires 24 hours after the restart that found it, not after it began, so a
		// week-long outage still shows for a full day.
		get => _downtimeGap is { Item2: var to } && DateTime.UtcNow - to < GapRetention
			? _downtimeGap : null;
		private set => _downtimeGap = value;
	}

	/// <summary>
	/// Completes once the startup gap check has recorded its verdict in <see cref="DowntimeGap"/>.
	/// Consumers that display the gap should await this first; otherwise "the last check found
	/// nothing" is indistinguishable from "the check has not finished".
	/// </summary>
	public Task StartupCheckCompleted => _startupDone.Task;
	/// <summary>
	/// Continuations run asynchronously so a waiter on StartupCheckCompleted does not resume inline
	/// on the heartbeat loop's thread.
	/// </summary>
	private readonly TaskCompletionSource _startupDone =
		new(TaskCreationOptions.RunContinuationsAsynchronously);

	public HeartbeatService(IDbContextFactory<ApplicationDbContext> dbFactory,
		ILogger<HeartbeatService> log, ServiceLiveness? liveness = null, TimeProvider? clock = null)
	{
		_dbFactory = dbFactory;
		_log = log;
		_liveness = liveness;
		Clock = new ClockJumpDetector(clock);
	}

	protected override async Task ExecuteAsync(CancellationToken ct)
	{
		// The check reads the old row before the first beat overwrites it; writing first would
		// always leave a gap of zero.
		await CheckStartupGapAsync();
		// Set even when the check failed and logged, because it never throws; a waiter then sees
		// no gap rather than hanging.
		_startupDone.TrySetResult();

		// One beat per tick, the clock observed first.
		await ResilientLoop.RunAsync(LoopName, LoopImportance.Optional, BeatInterval,
			async _ =>
			{
				// Every beat observes the clock. The heartbeat IS the detector's tick.
				ObserveClock();
				await WriteHeartbeatAsync();
			}, _log, ct, _liveness);
	}

	/// <summary>
	/// Samples the clock and logs a warning when a step is seen.
	/// </summary>
	internal void ObserveClock()
	{
		// Observe returns null when no step was seen, so a steady clock logs nothing.
		if (Clock.Observe() is { } jump)
			_log.LogWarning("Clock check: {Description}", ClockJumpDetector.Describe(jump));
	}

	private async Task CheckStartupGapAsync()
	{
		// Taken before the database is opened, so the gap ends at process start and does not
		// include the time the query took.
		var now = DateTime.UtcNow;

		try
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			await db.Database.OpenConnectionAsync();
			var conn = db.Database.GetDbConnection();
			await using var cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT LastBeat FROM SystemHeartbeat WHERE Id = 1";
			var result = await cmd.ExecuteScalarAsync();

			// Only a stored string is parsed; a missing row (first ever start) or an unparsable
			// value leaves DowntimeGap null.
			if (result is string s
				&& DateTime.TryParse(s, null,
					System.Globalization.DateTimeStyles.AssumeUniversal
					| System.Globalization.DateTimeStyles.AdjustToUniversal, out var last))
			{
				var gap = now - last;
				if (gap > GapThreshold)
				{
					DowntimeGap = (last, now);
					_log.LogWarning(
						"Server offline gap detected: {Gap:g} (from {From:u} to {To:u})",
						gap, last, now);
				}
			}
		}
		catch (Exception ex)
		{
			_log.LogError(ex, "HeartbeatService: startup gap check failed");
		}
	}

	private async Task WriteHeartbeatAsync()
	{
		try
		{
			await using var db = await _dbFactory.CreateDbContextAsync();
			// Upsert on the fixed Id 1 keeps the table to one row; the round-trip "o" format is
			// the string the startup check parses back.
			await db.Database.ExecuteSqlRawAsync(
				"INSERT INTO SystemHeartbeat (Id, LastBeat) VALUES (1, {0}) ON CONFLICT(Id) DO UPDATE SET LastBeat = excluded.LastBeat",
				DateTime.UtcNow.ToString("o"));
		}
		catch (Exception ex)
		{
			_log.LogError(ex, "HeartbeatService: failed to write heartbeat");
		}
	}

	/// <summary>Clear the downtime banner after the operator has acknowledged it.</summary>
	public void AcknowledgeDowntime() => DowntimeGap = null;
}
