/*
 * Stands up one Cyrerix server over a database seeded with rule scenarios, and gives tests helpers
 * to drive it and watch it. InitializeAsync starts the server once and disposes it. It then writes
 * each scenario's tenant, site, sensors and rules straight into the SQLite file through Db.
 * Finally it starts the server again, with SMTP, webhook and scheduler settings aimed at the two
 * sinks. Tests post readings with PostAsync and poll the database with WaitAsync, and outgoing
 * webhooks queue in HookSink for NextAsync. Both sinks exist before InitializeAsync runs, so their
 * port and URL can go into the seeded rules and the settings.
 */
using System.Collections.Specialized;
using System.Net;
using System.Threading.Channels;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Tests.Account;
using Cyrerix.Tests.Server;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Tests.Rules;

/// <summary>A tenant with one site and its sensors, as stored.</summary>
public sealed record Place(int TenantId, int SiteId, Sensor[] Sensors);

/// <summary>
/// One server over stored rules: a first start builds the schema, each job gets its own tenant,
/// site, sensors and rules, then the server starts again over them — mailing to an in-test SMTP
/// sink, calling webhooks on an in-test listener, with the rule scheduler ticking at once.
/// </summary>
public sealed class RulesServer : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary directory for each fixture instance; it is the server's data directory,
    /// holds the database file and is deleted in DisposeAsync.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-rules-").FullName;
    public SmtpSink Mail { get; } = new();
    public HookSink Hooks { get; } = new();
    public ServerProcess Server { get; private set; } = null!;
    public Place Limits { get; private set; } = null!;
    public Place Outbound { get; private set; } = null!;
    public Place Timer { get; private set; } = null!;
    public Place Arming { get; private set; } = null!;
    public int ProfileId { get; private set; }
    public Place Hall { get; private set; } = null!;
    public Place Quiet { get; private set; } = null!;
    public Place People { get; private set; } = null!;
    public Person Alice { get; private set; } = null!;

    /// <summary>
    /// Each call opens a new context that the caller must dispose; Pooling=False lets the database
    /// file close together with the context.
    /// </summary>
    public ApplicationDbContext Db() => new(new DbContextOptionsBuilder<ApplicationDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dataDir, "cyrerix.db")};Pooling=False").Options);

    public async Task InitializeAsync()
    {
        // The first start only lays down the schema. Disposing it kills the process, so the rows
        // below are written while no server runs and the second start reads them from its
        // beginning.
        await using (await ServerProcess.StartAsync(_dataDir)) { }
        using (var db = Db())
        {
            // A HighLimit of 30 with a hysteresis of 2, beside a rule that fires above 30 and has
            // resolveOnRestore set.
            Limits = Seed(db, "Limits", new Sensor { Name = "Freezer", Type = SensorType.Temperature, Unit = "°C", HighLimit = 30, LimitHysteresis = 2 });
            db.Add(NewRule(Limits, "Freezer warm", new ThresholdCondition { Operator = ComparisonOperator.Gt, Value = 30 },
                [Act(ActionType.CreateIncident, new CreateIncidentConfig { TitleTemplate = "{{incident.sensor}} at {{incident.value}}" })],
                resolveOnRestore: true));

            // Four THEN actions, in this order. A High incident comes first, then a webhook to the
            // sink with a query string and two extra headers, one of them Host. Next is a webhook
            // to a host that is not in the Webhooks:AllowedHosts list given at the second start,
            // and last an email.
            Outbound = Seed(db, "Outbound", new Sensor { Name = "Boiler", Type = SensorType.Temperature, Unit = "°C" });
            db.Add(NewRule(Outbound, "Boiler hot", new ThresholdCondition { Operator = ComparisonOperator.Gt, Value = 90 },
            [
                Act(ActionType.CreateIncident, new CreateIncidentConfig { Severity = IncidentSeverity.High }),
                Act(ActionType.WebhookCall, new WebhookActionConfig { Url = Hooks.Url + "alarm?k=1", Headers = { ["X-Test"] = "yes", ["Host"] = "elsewhere.example" } }),
                Act(ActionType.WebhookCall, new WebhookActionConfig { Url = "http://127.0.0.2:9/refused" }),
                Act(ActionType.EmailNotification, new EmailActionConfig { To = ["ops@example.test"] }),
            ]));

            // Online, with LastSeen ten minutes back against a two-minute uptime threshold, so the
            // gateway has been silent longer than both that threshold and the rule's five minutes.
            Timer = Seed(db, "Timer", new Sensor { Name = "Gateway", Type = SensorType.Temperature,
                MonitorUptime = true, UptimeThresholdMinutes = 2, Status = SensorStatus.Online, LastSeen = DateTime.UtcNow.AddMinutes(-10) });
            // The sensor Id is already known because Seed saved; scoped: false stores no trigger
            // scope at all.
            db.Add(NewRule(Timer, "Gateway down", new SensorOfflineDurationCondition { SensorId = Timer.Sensors[0].Id, MinMinutes = 5 },
                [Act(ActionType.CreateIncident)], resolveOnRestore: true, scoped: false));

            // Sensors[0] is the key switch and Sensors[1] the back door, which starts online at 0.
            Arming = Seed(db, "Arming", new Sensor { Name = "Key switch", Type = SensorType.Door },
                new Sensor { Name = "Back door", Type = SensorType.DoorContact, Status = SensorStatus.Online, CurrentValue = 0 });
            var profile = new ArmingProfile { TenantId = Arming.TenantId, SiteId = Arming.SiteId, Name = "Night" };
            db.Add(profile);
            // Saved here so the profile has an Id for the profile-sensor link and for the arm
            // config.
            db.SaveChanges();
            ProfileId = profile.Id;
            // Only the back door belongs to the profile.
            db.Add(new ArmingProfileSensor { ProfileId = profile.Id, SensorId = Arming.Sensors[1].Id });
            // One config object serves both the arm action in THEN and the disarm action in ELSE
            // of a rule that holds for a key switch reading of 1 or more.
            var place = new ArmPlaceConfig { ProfileId = profile.Id };
            db.Add(NewRule(Arming, "Key switch", new ThresholdCondition { Operator = ComparisonOperator.Gte, Value = 1 },
                [Act(ActionType.ArmPlace, place)], [Act(ActionType.DisarmPlace, place)], sensor: 0));
            // Groups the profile-armed condition with a reading equal to 1, scoped to the back
            // door by index 1.
            db.Add(NewRule(Arming, "Intruder", new LogicalGroup { Nodes = [new ProfileArmedCondition(), new ThresholdCondition { Operator = ComparisonOperator.Eq, Value = 1 }] },
                [Act(ActionType.CreateIncident)], sensor: 1));

            // The PIR's LastSeen is ten minutes old against a one-minute uptime threshold; the
            // temperature sensor is a second sensor on the same site.
            Hall = Seed(db, "Hall", new Sensor { Name = "Hall PIR", Type = SensorType.PirMotion,
                MonitorUptime = true, UptimeThresholdMinutes = 1, Status = SensorStatus.Online, LastSeen = DateTime.UtcNow.AddMinutes(-10) },
                new Sensor { Name = "Freezer", Type = SensorType.Temperature });
            // Holds with no ids turns the gate on and leaves the sensor list empty.
            db.Add(Holds(NewRule(Hall, "Hall PIR offline", new SensorOfflineDurationCondition { SensorId = Hall.Sensors[0].Id, MinMinutes = 1 },
                [Act(ActionType.CreateIncident), Act(ActionType.EmailNotification, new EmailActionConfig { To = ["hall@example.test"] })])));
            Quiet = Seed(db, "Quiet", new Sensor { Name = "Door", Type = SensorType.DoorContact }, new Sensor { Name = "Freezer", Type = SensorType.Temperature });
            // One condition object feeds both rules below: no door-contact event within two
            // minutes.
            var noDoor = new HistoryCondition { Types = [SensorType.DoorContact], MustBeAbsent = true, WithinMinutes = 2 };
            db.Add(Holds(NewRule(Quiet, "No door event", noDoor, [Act(ActionType.CreateIncident)])));
            // Differs from the rule above only in its name and in picking the door sensor for its
            // scope.
            db.Add(Holds(NewRule(Quiet, "No event of the door", noDoor, [Act(ActionType.CreateIncident)]), Quiet.Sensors[0].Id));
            People = Seed(db, "People", new Sensor { Name = "Freezer", Type = SensorType.Temperature });
            // A LastSeen ten minutes back is past the rule's five-minute limit; the second person
            // has no LastSeen set.
            Alice = new Person { Name = "Alice", TenantId = People.TenantId, PulseEnabled = true, LastSeen = DateTime.UtcNow.AddMinutes(-10) };
            db.AddRange(Alice, new Person { Name = "Bob", TenantId = People.TenantId, PulseEnabled = true });
            // Saved so the person has an Id for the condition.
            db.SaveChanges();
            db.Add(Holds(NewRule(People, "Alice not reporting", new PersonLastSeenCondition { PersonId = Alice.Id, OlderThanMinutes = 5 },
                [Act(ActionType.CreateIncident)])));
            db.SaveChanges();
        }
        // ServerProcess.Run turns these colon keys into environment variables. Mail goes to the
        // sink's port without TLS, and webhooks are allowed only to 127.0.0.1. The scheduler
        // starts at once and ticks every 5 s.
        Server = await ServerProcess.StartAsync(_dataDir, new Dictionary<string, string>
        {
            ["Notifications:Smtp:Host"] = "127.0.0.1",
            ["Notifications:Smtp:Port"] = Mail.Port.ToString(),
            ["Notifications:Smtp:EnableSsl"] = "false",
            ["Webhooks:AllowedHosts:0"] = "127.0.0.1",
            ["Rules:SchedulerStartDelaySeconds"] = "0",
            ["Rules:TickSeconds"] = "5",
        });
    }

    /// <summary>
    /// Each place gets its own new tenant and site. Saving inserts the tenant, site and sensors
    /// together, and fills in their Ids. The returned Place therefore carries real keys and the
    /// same Sensor objects.
    /// </summary>
    private static Place Seed(ApplicationDbContext db, string name, params Sensor[] sensors)
    {
        var site = new Site { Name = name + " site", Tenant = new Tenant { Name = name } };
        foreach (var s in sensors) s.Site = site;
        db.AddRange(sensors);
        db.SaveChanges();
        return new Place(site.TenantId, site.Id, sensors);
    }

    /// <summary>A rule as the editor stores it: condition, a trigger scope on one of the place's sensors (or none), THEN and ELSE.</summary>
    private static Rule NewRule(Place place, string name, ConditionNode condition, RuleActionItem[] then, RuleActionItem[]? @else = null,
        bool resolveOnRestore = false, bool scoped = true, int sensor = 0)
    {
        // The trigger is limited to one sensor picked by index, 0 unless given, so sensor: 1 on
        // Arming picks the back door; with scoped false the scope is null.
        var rule = new Rule { TenantId = place.TenantId, Name = name, ResolveOnRestore = resolveOnRestore };
        rule.SetCondition(condition);
        rule.SetTriggerScope(scoped ? new TriggerScope { SensorIds = [place.Sensors[sensor].Id] } : null);
        rule.SetThenActions(then);
        rule.SetElseActions(@else);
        return rule;
    }

    /// <summary>The rule started when its condition holds, as the editor stores that kind: the gate on, and the sensors picked, if any.</summary>
    private static Rule Holds(Rule rule, params int[] sensorIds)
    {
        // Replaces the scope NewRule set; with no ids the list is empty, and with
        // Quiet.Sensors[0].Id it holds that one id.
        rule.SetTriggerScope(new TriggerScope { WhenConditionHolds = true, SensorIds = [.. sensorIds] });
        return rule;
    }

    private static RuleActionItem Act(ActionType type, object? config = null)
    {
        // Without a config, the action keeps what RuleCatalog gave it for its type.
        var action = RuleCatalog.CreateAction(type);
        if (config is not null) action.SetConfigObject(config);
        return action;
    }

    /// <summary>Posts a reading to the ingest endpoint; the rules have run when it answers.</summary>
    public async Task PostAsync(Sensor sensor, double value)
    {
        // The sensor's token in the path picks the sensor. A value of 31 sends {"value":31}, and
        // any answer but 200 fails the test.
        var response = await Server.Http.PostAsync($"/ingest/{sensor.Token}",
            new StringContent($"{{\"value\":{value}}}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>Polls the database until `read` finds something, up to 30 s.</summary>
    public async Task<T> WaitAsync<T>(Func<ApplicationDbContext, T?> read) where T : class
    {
        // Each try opens a fresh context, so rows the server wrote since the last try are seen.
        // Tries come 250 ms apart, and the first non-null result returns. The deadline is checked
        // after the read, so at least one read always happens, and a timeout carries the server
        // log.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(250))
        {
            using (var db = Db())
                if (read(db) is { } found) return found;
            if (DateTime.UtcNow > until) throw new TimeoutException("Nothing turned up in 30 s:\n" + Server.Log);
        }
    }

    public async Task DisposeAsync()
    {
        // Server stays null when InitializeAsync failed before its second start. Stopping the
        // process and clearing SQLite pools first frees the database file so the directory can be
        // deleted.
        if (Server is not null) await Server.DisposeAsync();
        Mail.Dispose();
        Hooks.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, recursive: true);
    }
}

/// <summary>An HTTP listener on a loopback port that answers 200 and keeps each request.</summary>
public sealed class HookSink : IDisposable
{
    /// <summary>
    /// Headers is the request's header collection as the listener received it.
    /// </summary>
    public sealed record Call(string Method, string Path, NameValueCollection Headers, string Body);

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Unbounded, so the listener loop never waits to write; NextAsync takes calls in arrival
    /// order.
    /// </summary>
    private readonly Channel<Call> _calls = Channel.CreateUnbounded<Call>();

    /// <summary>
    /// HttpListener prefixes must end with a slash; the Boiler webhook URL is built by appending to
    /// this.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{ServerProcess.FreePort()}/";

    public HookSink()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Runs while the listener is open. Each request's body is read to the end and the call
        // queued before the empty 200 goes out. So when the server sees the answer, the call is
        // already waiting.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                using var body = new StreamReader(ctx.Request.InputStream);
                _calls.Writer.TryWrite(new Call(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, ctx.Request.Headers, await body.ReadToEndAsync()));
                ctx.Response.Close();
            }
        });
    }

    /// <summary>The next request, waiting up to 30 s.</summary>
    public async Task<Call> NextAsync()
    {
        // After 30 s the read is cancelled and throws OperationCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await _calls.Reader.ReadAsync(cts.Token);
    }

    /// <summary>
    /// Closing stops the listener, and the loop's pending GetContextAsync then ends with an
    /// exception.
    /// </summary>
    public void Dispose() => _listener.Close();
}
