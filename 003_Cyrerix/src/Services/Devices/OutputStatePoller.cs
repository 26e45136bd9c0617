using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>
/// The heartbeat of HTTP outputs: it asks each of them that has a status URL, at
/// its own interval, what it is doing, and files every answer as what the output
/// reported. A device that keeps failing is asked less and less often.
/// </summary>
public sealed class OutputStatePoller : BackgroundService
{
    /// <summary>
    /// How many asks run at once at most.
    /// </summary>
    private const int MaxConcurrent = 4;

    /// <summary>
    /// How often the list of pollable sensors is taken from the sensor cache.
    /// </summary>
    private static readonly TimeSpan CandidateRefresh = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The delays after a command at which the output is asked again, instead of
    /// waiting for its interval.
    /// </summary>
    private static readonly TimeSpan[] AfterCommand = [
        TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(4)
    ];

    /// <summary>The most a failing output is waited for.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    private readonly SensorCache _sensors;
    private readonly OutputHttpClient _client;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly IConfiguration _config;
    private readonly ILogger<OutputStatePoller> _log;

    /// <summary>
    /// One slot per sensor: when it is due, how many asks in a row have failed,
    /// and the instants asked for after a command.
    /// </summary>
    private readonly ConcurrentDictionary<int, Schedule> _schedule = new();

    private readonly SemaphoreSlim _slots = new(MaxConcurrent, MaxConcurrent);

    public OutputStatePoller(SensorCache sensors, OutputHttpClient client,
        IServiceScopeFactory scopes, TimeProvider time, IConfiguration config, ILogger<OutputStatePoller> log)
    {
        _sensors = sensors;
        _client = client;
        _scopes = scopes;
        _time = time;
        _config = config;
        _log = log;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Asks this output again shortly after a command has been written, so what
    /// the device then reports is what arrives.
    /// </summary>
    public void PollSoon(int sensorId)
    {
        // A schedule created here is due at once.
        var schedule = _schedule.GetOrAdd(sensorId, _ => new Schedule { Next = Now });
        lock (schedule)
        {
            // Clearing first means a second command restarts the follow-ups after itself. Without
            // it the asks would stack to four.
            schedule.Boosts.Clear();
            foreach (var wait in AfterCommand) schedule.Boosts.Enqueue(Now + wait);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Polling is on unless the setting is explicitly false.
        if (!_config.GetValue("Outputs:Polling", true)) return;
        // The ticker is one tick a second: the clock decides when each is due,
        // and an ask is never made on the heartbeat, but in its own task.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _time);
        var candidates = new List<SensorCache.Entry>();
        // MinValue makes the first tick load the candidate list.
        var refreshed = DateTime.MinValue;
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            try
            {
                var now = Now;
                if (now - refreshed >= CandidateRefresh)
                {
                    candidates = _sensors.All.Where(e =>
                        e.ResolvedOutput?.Http?.State?.Url is { Length: > 0 }).ToList();
                    refreshed = now;
                    // A device removed from the list keeps no claim on a slot.
                    foreach (var id in _schedule.Keys.Where(k => candidates.All(c => c.Id != k)).ToList())
                        _schedule.TryRemove(id, out _);
                }

                // Outputs still waiting for a post-command ask are polled even if the last refresh
                // left them out of the list.
                foreach (var entry in candidates.Concat(PokedOutsideTheList(candidates)))
                {
                    if (!IsDue(entry, now)) continue;
                    // When every slot is taken the entry is skipped, not waited for, so the tick
                    // never stalls. Its Next is left unchanged, so it is still due and is tried
                    // again on the next tick.
                    if (_slots.CurrentCount == 0) continue;
                    // Only this loop takes slots and a free one was just seen, so this wait
                    // returns at once. It still takes ct so that shutdown ends it.
                    await _slots.WaitAsync(ct);
                    // CancellationToken.None makes the task start even during shutdown, so the
                    // slot taken above is always released in its finally. The ask itself still
                    // receives ct.
                    _ = Task.Run(async () =>
                    {
                        try { await PollAsync(entry, ct); }
                        catch (Exception exception) when (exception is not OperationCanceledException)
                        {
                            _log.LogError(exception, "Polling output {SensorId} failed", entry.Id);
                        }
                        finally { _slots.Release(); }
                    }, CancellationToken.None);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _log.LogError(exception, "Output state poller tick failed");
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Outputs with asks pending after a command that are not in the list of
    /// candidates.
    /// </summary>
    private IEnumerable<SensorCache.Entry> PokedOutsideTheList(List<SensorCache.Entry> candidates) =>
        _schedule.Where(kv => kv.Value.Boosts.Count > 0 && candidates.All(c => c.Id != kv.Key))
            .Select(kv => _sensors.GetById(kv.Key)).OfType<SensorCache.Entry>()
            .Where(e => e.ResolvedOutput?.Http?.State?.Url is { Length: > 0 });

    private bool IsDue(SensorCache.Entry entry, DateTime now)
    {
        // An output seen for the first time is due on its first check.
        var schedule = _schedule.GetOrAdd(entry.Id, _ => new Schedule { Next = now });
        lock (schedule)
        {
            if (schedule.Boosts.Count > 0)
            {
                // While the earliest boost is still ahead, the output is due only on its regular
                // schedule.
                if (schedule.Boosts.Peek() > now) return schedule.Next <= now;
                // The earliest boost has passed: this ask serves it, and the
                // schedule goes on from now.
                schedule.Boosts.Dequeue();
                // Setting Next to now makes the check below true, so the boost is served on this
                // tick.
                schedule.Next = now;
            }
            return schedule.Next <= now;
        }
    }

    /// <summary>
    /// One ask and its reading. The next ask is set first, so a device that does
    /// not answer is not asked every second while it is failing.
    /// </summary>
    internal async Task PollAsync(SensorCache.Entry entry, CancellationToken ct)
    {
        var output = entry.ResolvedOutput;
        if (output?.Http is not { State.Url.Length: > 0 } profile) return;

        var schedule = _schedule.GetOrAdd(entry.Id, _ => new Schedule { Next = Now });
        // The interval is clamped to 5 to 3600 seconds. A configured 0 gives 5 s and 7200 gives
        // 3600 s.
        var interval = TimeSpan.FromSeconds(Math.Clamp(profile.State.IntervalSeconds, 5, 3600));
        // Next is moved forward before the request goes out, so a slow answer cannot make the next
        // tick start a second ask for the same output.
        lock (schedule) schedule.Next = Now + interval;

        var request = StateRequest(profile, profile.State, entry.Id, entry.Name);
        var response = await _client.SendAsync(request, profile.RelayId, entry.TenantId, ct);
        // A non-success status and an answer with no readable state are both counted as failures.
        var report = response.Ok ? Interpret(entry.Type, output, response.Body, profile.State.JsonPath) : null;
        if (report is null)
        {
            Failed(entry, schedule, interval, response.Error ?? (response.Ok
                ? "the answer holds no state (check the path)" : $"HTTP {response.Status}"));
            return;
        }

        var failures = 0;
        lock (schedule)
        {
            // Failures are read and reset under the lock so that a concurrent Failed cannot be
            // lost between the two steps.
            failures = schedule.Failures;
            schedule.Failures = 0;
            schedule.Next = Now + interval;
        }
        // Recovery is logged only after at least three failures, which pairs it with the single
        // warning given at the third.
        if (failures >= 3)
            _log.LogInformation("HTTP output {SensorId} ({Name}) answers again", entry.Id, entry.Name);

        // Its own scope: the cached entry may belong to another tenant's context.
        using var scope = _scopes.CreateScope();
        var events = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
        // The source IP is filled in only when the host is a literal address, with IPv6 brackets
        // removed. A host name gives an empty string.
        var ip = Uri.TryCreate(request.Url, UriKind.Absolute, out var u)
                 && System.Net.IPAddress.TryParse(u.Host.Trim('[', ']'), out var address)
            ? IngestSource.IpOf(address) : "";
        await events.IngestStateAsync(entry.Id, report, new IngestSource(
            "Http", ip, $"output/{entry.Id}/state", "",
            OutputHttpTemplate.Brief(response.Body, 1000), "poll"));
    }

    /// <summary>
    /// The request for asking an output what it is doing: its own address and its
    /// own method and body, with the profile's content type, headers and timeout.
    /// </summary>
    internal static OutputHttpRequest StateRequest(HttpOutputProfile profile, HttpStateProfile state,
        int sensorId, string name)
    {
        var values = OutputHttpTemplate.StateValues(sensorId, name);
        // With no method set, GET is used.
        var method = string.IsNullOrWhiteSpace(state.Method) ? "GET" : state.Method.Trim();
        var url = OutputHttpTemplate.Render((state.Url ?? "").Trim(), values, TemplateTarget.Url);
        var body = state.Body is null ? null
            : OutputHttpTemplate.Render(state.Body, values, OutputHttpTemplate.TargetOfBody(profile.ContentType));
        // With no profile headers, no header dictionary is passed.
        var headers = profile.Headers?.ToDictionary(h => h.Key,
            h => OutputHttpTemplate.Render(h.Value, values, TemplateTarget.Text));
        return new OutputHttpRequest(method, url, body, profile.ContentType, headers, profile.TimeoutSeconds);
    }

    /// <summary>
    /// The same ask once, for a "read it now" from the dialog: what the answer
    /// says, what was found at the path, and what that reads as.
    /// </summary>
    public async Task<StateProbe> ProbeAsync(HttpOutputProfile profile, SensorType type,
        int sensorId, string name, int tenantId, CancellationToken ct)
    {
        if (profile.State is not { Url.Length: > 0 } state)
            return new StateProbe(null, null, null, null, "No status URL is set.");

        var output = OutputCatalog.Resolve(type, new OutputSpec { Http = profile });
        if (output is null) return new StateProbe(null, null, null, null, "Not an output.");

        var response = await _client.SendAsync(
            StateRequest(profile, state, sensorId, name), profile.RelayId, tenantId, ct);
        // A transport error ends the probe before any status or body is reported.
        if (response.Error is { } failure)
            return new StateProbe(null, null, null, null, failure);

        var answer = OutputHttpTemplate.Brief(response.Body, 300);
        if (!response.Ok)
            return new StateProbe(response.Status, answer, null, null, $"The device answered HTTP {response.Status}.");

        var found = OutputStatePath.Extract(response.Body, state.JsonPath);
        // A path that finds nothing is told apart from a value that is found but cannot be parsed
        // below.
        if (found is null)
            return new StateProbe(response.Status, answer, null, null, "The path leads nowhere in this answer.");

        var report = Interpret(type, output, response.Body, state.JsonPath);
        if (report is null)
            return new StateProbe(response.Status, answer, OutputHttpTemplate.Brief(found, 100), null,
                "That is not a state Cyrerix understands for this kind of output.");

        // A single value is formatted for the output type, falling back to its invariant-culture
        // text. An attribute-only report is listed as key and value pairs.
        var reading = report.Value is { } v ? OutputCatalog.FormatState(type, v, output.Options)
                          ?? v.ToString(CultureInfo.InvariantCulture)
                      : string.Join(", ", report.Attributes.Select(a => $"{a.Key} {a.Value}"));
        return new StateProbe(response.Status, answer, OutputHttpTemplate.Brief(found, 100), reading, null);
    }

    /// <summary>
    /// What an answer reads as for this kind of output: the value at the path,
    /// parsed as the output's state.
    /// </summary>
    internal static OutputStateReport? Interpret(SensorType type, ResolvedOutput output, string body, string? jsonPath)
    {
        var found = OutputStatePath.Extract(body, jsonPath);
        // The extracted text is handed to the parser as UTF-8 bytes.
        return found is null ? null : OutputStateParser.Parse(type, output, System.Text.Encoding.UTF8.GetBytes(found));
    }

    private void Failed(SensorCache.Entry entry, Schedule schedule, TimeSpan interval, string why)
    {
        int failures;
        lock (schedule)
        {
            failures = ++schedule.Failures;
            // Twice as long a wait with every failure, to a bound: a device being
            // mended is checked, a forgotten one no longer every few seconds.
            var backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, interval.Ticks * (1L << Math.Min(failures, 6))));
            schedule.Next = Now + backoff;
        }
        // The warning is given exactly once, at the third consecutive failure. Every other failure
        // is logged at debug level.
        if (failures == 3)
            _log.LogWarning("HTTP output {SensorId} ({Name}) does not give its state: {Why}", entry.Id, entry.Name, why);
        else _log.LogDebug("HTTP output {SensorId}: status poll failed ({Failures}): {Why}", entry.Id, failures, why);
    }

    /// <summary>
    /// What the clock decides, per output: when the next ask is, how many asks
    /// in a row have failed, and the instants asked again after a command.
    /// </summary>
    private sealed class Schedule
    {
        public DateTime Next;
        public int Failures;
        public readonly Queue<DateTime> Boosts = new();
    }

    /// <summary>
    /// The result of a one-off ask: the HTTP status, a brief of the answer, what
    /// was found at the path, what it reads as, and an error if there was one.
    /// </summary>
    public sealed record StateProbe(int? Status, string? Answer, string? Found, string? Reading, string? Error);
}
