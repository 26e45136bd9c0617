/*
 * Builds a host with the Zigbee coordinator host, the write buffer and the ingestion services over
 * a SQLite file in a temporary directory, with a ZigbeeRadio listening on loopback. The radio's
 * lines and the host's own log lines go into one shared log that failing tests print. The fixture
 * builds the host and its schema but does not start it. The first test drives EmberZNetCoordinator
 * directly against its own radio and covers forming, restoring and reconnecting. The second starts
 * the host and follows a device from joining through adoption, readings and an acknowledged switch
 * command.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;
using Cyrerix.Services.Zigbee;
using Cyrerix.Stubs;
using EmberZNet;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrerix.Tests.Zigbee;

/// <summary>
/// The Zigbee side of the server as Program.cs composes it (the coordinator host, the write buffer and the ingestion
/// pipeline it feeds) over a fresh SQLite file, with the coordinator radio stand-in from stubs/ on a loopback port.
/// </summary>
public sealed class ZigbeeServer : IAsyncLifetime
{
    /// <summary>
    /// Holds the database and any coordinator state for this fixture; DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cyrerix-zigbee-").FullName;
    /// <summary>
    /// The radio callback, LogSink and the Log getter all lock this writer, so lines from different
    /// sources never interleave mid-line.
    /// </summary>
    private readonly StringWriter _log = new();
    public ZigbeeRadio Radio { get; }
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// The radio is given port 0, and callers read the listening port back from Radio.Port rather
    /// than assuming one.
    /// </summary>
    public ZigbeeServer() => Radio = new(0, TimeSpan.FromSeconds(1), line => { lock (_log) _log.WriteLine("radio: " + line); });
    /// <summary>
    /// Stays null until InitializeAsync builds the host.
    /// </summary>
    public IHost Host { get; private set; } = null!;
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();
    public ApplicationDbContext Db() => Get<IDbContextFactory<ApplicationDbContext>>().CreateDbContext();

    public async Task InitializeAsync()
    {
        // Started first, so a coordinator pointing at Radio.Port can connect as soon as the host
        // starts.
        Radio.Start();
        // DisableDefaults drops the default configuration sources and logging providers, so only
        // the in-memory settings and LogSink apply.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = _dir, EnvironmentName = "Production", DisableDefaults = true,
        });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Cyrerix:DataDir"] = _dir });
        // Pooling=False, together with ClearAllPools on dispose, keeps the database file from
        // staying open when the directory is deleted.
        var connectionString = $"Data Source={Path.Combine(_dir, "cyrerix.db")};Pooling=False";
        var sqliteSettings = new SqliteConnectionSettings();
        // The factory and the scoped context share one option setup, so both carry the SQLite
        // interceptor.
        void UseDatabase(DbContextOptionsBuilder options) => options.UseSqlite(connectionString).AddInterceptors(sqliteSettings);
        builder.Logging.AddProvider(new LogSink(this));
        var s = builder.Services;
        s.AddDbContextFactory<ApplicationDbContext>(UseDatabase);
        // Options are registered as singletons because the singleton context factory consumes
        // them; scoped options would fail the ValidateOnBuild check.
        s.AddDbContext<ApplicationDbContext>(UseDatabase, ServiceLifetime.Scoped, ServiceLifetime.Singleton);
        s.AddHttpClient();
        s.AddSingleton(TimeProvider.System);
        // Every listed type is registered as a concrete singleton; a constructor dependency
        // missing from this list makes Build throw.
        foreach (var type in new[]
        {
            typeof(SensorCache), typeof(TenantTokenCache), typeof(SiteBucketCache), typeof(SiteCountCache), typeof(TenantTimeZones),
            typeof(LatestSnapshotCache), typeof(BlobStorageService), typeof(SensorDataService), typeof(SensorUpdateService),
            typeof(IncidentUpdateService), typeof(PersonUpdateService), typeof(WriteBuffer), typeof(EventNormalizationService),
            typeof(SensorLimitTracker), typeof(RuleCache), typeof(NotificationService), typeof(SmtpMailer), typeof(RuleActionExecutor),
            typeof(RuleEvaluationEngine), typeof(OutboundActionQueue), typeof(OutputStateStore), typeof(CommandTracker),
            typeof(DeviceCommandUpdateService), typeof(ZigbeeCoordinatorHost), typeof(ZigbeeDeviceService),
        })
            s.AddSingleton(type);
        s.AddSingleton(sp => new OutboundUrlPolicy(sp.GetRequiredService<IConfiguration>()));
        s.AddSingleton<IZigbeeCoordinatorFactory, EmberZNetCoordinatorFactory>();
        s.AddScoped<EventIngestionService>();
        // Hosted services resolve the already registered singletons, so Get<WriteBuffer>() and
        // Get<ZigbeeCoordinatorHost>() return the running instances.
        s.AddHostedService(sp => sp.GetRequiredService<WriteBuffer>());
        s.AddHostedService(sp => sp.GetRequiredService<ZigbeeCoordinatorHost>());
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateOnBuild = true }));
        Host = builder.Build();
        // The schema exists before any test starts the host or opens a context.
        using (var scope = Host.Services.CreateScope())
            SchemaMigrator.Run(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(),
                scope.ServiceProvider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>(), NullLogger.Instance);
    }

    /// <summary>The host's log, kept to show when a test fails.</summary>
    private sealed class LogSink(ZigbeeServer f) : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Framework categories are silenced, so the captured log holds only the application's and
        /// the coordinator's lines.
        /// </summary>
        public ILogger CreateLogger(string category) => category.StartsWith("Microsoft") ? NullLogger.Instance : this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            // A line looks like "Warning: message text exception message", with the exception part
            // empty when there is none.
            lock (f._log) f._log.WriteLine($"{level}: {format(state, ex)} {ex?.Message}");
        }
        public void Dispose() { }
    }

    /// <summary>
    /// The host stops before its radio goes away, and pools are cleared before the directory delete
    /// so no handle holds the file.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        Radio.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}

public sealed class ZigbeeTests(ZigbeeServer f) : IClassFixture<ZigbeeServer>
{
    [Fact]
    public async Task TheCoordinatorFormsItsNetworkOverTcpAndKeepsItAcrossARestartAndALostLink()
    {
        // A private radio, so this test can kill and replace it without touching the fixture's
        // radio.
        var radio = new ZigbeeRadio(0, TimeSpan.FromSeconds(1));
        radio.Start();
        var port = $"tcp:127.0.0.1:{radio.Port}";
        // The state file sits in its own temporary directory, which the end of the test removes.
        var state = Path.Combine(Directory.CreateTempSubdirectory("cyrerix-zigbee-").FullName, "gateway.json");

        EmberNetworkParameters formed;
        await using (var c = new EmberZNetCoordinator(port, stateFilePath: state))
        {
            await c.StartAsync();
            formed = await c.GetNetworkParametersAsync();
            Assert.Equal(13, c.EzspProtocolVersion);
            Assert.InRange(formed.RadioChannel, 11, 26);
            Assert.NotEqual(0xFFFF, formed.PanId);
        }

        // A coordinator disposed before it started leaves the saved network as it is.
        var saved = File.ReadAllText(state);
        // Dispose runs without StartAsync; the comparison checks that the file content is
        // unchanged.
        await new EmberZNetCoordinator(port, stateFilePath: state).DisposeAsync();
        Assert.Equal(saved, File.ReadAllText(state));

        // The radio kept its network: the next start brings it up (networkInit, NETWORK_UP) instead of forming again.
        await using (var c = new EmberZNetCoordinator(port, f.Get<ILoggerFactory>().CreateLogger("Coordinator"), stateFilePath: state))
        {
            await c.StartAsync();
            var restored = await c.GetNetworkParametersAsync();
            Assert.Equal((formed.PanId, formed.RadioChannel), (restored.PanId, restored.RadioChannel));
            // A group command goes out as a multicast, which the radio takes.
            await c.SetGroupOnOffAsync(0x0001, true);
            // This coordinator logs through the host's logger factory, so its messages reach f.Log
            // even though the host is not running.
            Assert.DoesNotContain("SendGroupCommand", f.Log);

            // The radio goes away (its end of the stream closes) and another takes its place on the port:
            // the coordinator reconnects and forms its network again with the same channel and PAN.
            var up = new TaskCompletionSource();
            // Subscribed before the radio is disposed, so a NetworkIsUp raised during reconnection
            // is not missed.
            c.StackStatusChanged += (_, e) => { if (e.Status == EmberStatus.NetworkIsUp) up.TrySetResult(); };
            radio.Dispose();
            radio = new ZigbeeRadio(int.Parse(port[(port.LastIndexOf(':') + 1)..]), TimeSpan.FromSeconds(1));
            radio.Start();
            // Bounded at 20 seconds so a coordinator that never reconnects fails the test instead
            // of hanging it.
            await up.Task.WaitAsync(TimeSpan.FromSeconds(20));
            var reformed = await c.GetNetworkParametersAsync();
            Assert.Equal((formed.PanId, formed.RadioChannel), (reformed.PanId, reformed.RadioChannel));
        }
        radio.Dispose();
        Directory.Delete(Path.GetDirectoryName(state)!, recursive: true);
    }

    [Fact]
    public async Task ADeviceJoinsItsReportsBecomeReadingsAndItAcknowledgesItsOutputWithTheNewState()
    {
        int tenantId, siteId, coordinatorId;
        using (var db = f.Db())
        {
            var tenant = new Tenant { Name = "Zigbee" };
            // Saved first so the tenant's generated Id exists for the site and coordinator rows.
            db.Add(tenant);
            db.SaveChanges();
            var site = new Site { Name = "Plant", TenantId = tenant.Id };
            var coordinator = new Coordinator { TenantId = tenant.Id, Name = "Radio", Kind = CoordinatorKind.Zigbee,
                Host = CoordinatorHost.Server, SerialPort = $"tcp:127.0.0.1:{f.Radio.Port}", Enabled = true };
            db.AddRange(site, coordinator);
            db.SaveChanges();
            (tenantId, siteId, coordinatorId) = (site.TenantId, site.Id, coordinator.Id);
        }
        // Started only now, so the coordinator row is already in the database when the coordinator
        // host loads its coordinators.
        await f.Host.StartAsync();
        var host = f.Get<ZigbeeCoordinatorHost>();
        // Polls until the host reports this coordinator as Running, which requires its network to
        // be up.
        var runtime = await Eventually(() => host.All.SingleOrDefault(g => g.Id == coordinatorId && g.State == CoordinatorRunState.Running));
        Assert.InRange(runtime.Network!.Channel, 11, 26);

        Assert.Null(await host.PermitJoinAsync(coordinatorId, tenantId, 60));
        // A device row appears on discovery; a non-null InterviewJson means its interview
        // finished.
        var device = await Eventually(() => Query(db => db.Devices.SingleOrDefault(d => d.CoordinatorId == coordinatorId && d.InterviewJson != null)));
        Assert.Equal((DeviceStatus.Discovered, "Stand-in plug"), (device.Status, device.Model));
        // The adopt dialog offers each type a function can be bound as once.
        Assert.All(ZigbeeDeviceService.Suggestions(device), s => Assert.Equal(s.Alternatives.Distinct(), s.Alternatives));

        var sensors = await f.Get<ZigbeeDeviceService>().AdoptAsync(tenantId, device.Id, siteId, "Plug",
        [
            new AdoptFeature(new ZigbeeFeature(1, ZigbeeFeatureKind.Temperature), SensorType.Temperature, "Plug temperature"),
            new AdoptFeature(new ZigbeeFeature(1, ZigbeeFeatureKind.OnOff), SensorType.Switch, "Plug switch"),
        ]);
        // sensors[0] is the temperature feature, the first in the adopt list; any report from the
        // device within 30 seconds satisfies the query.
        var reading = await Eventually(() => Query(db => db.SensorReadings.FirstOrDefault(r => r.SensorId == sensors[0].Id)));
        Assert.InRange(reading.Value, 15, 30);

        // Switching the output: the plug acknowledges it, and its report of the new state becomes the switch's value.
        var entry = f.Get<SensorCache>().GetById(sensors[1].Id)!;
        // Sent through the host to the coordinator by device address and feature, with a deadline
        // 30 seconds out.
        var result = await host.SendAsync(new OutboundCommand(Guid.NewGuid(), 0, entry, OutputCatalog.Resolve(SensorType.Switch, (string?)null)!,
            OutputCommands.On, new CommandArgs(), DateTime.UtcNow.AddSeconds(30), device.Address, sensors[1].Feature, coordinatorId,
            DeviceProtocol.Zigbee), CancellationToken.None);
        Assert.Equal(TransportOutcome.Acknowledged, result.Outcome);
        // The acknowledgement alone does not prove anything: the sensor's CurrentValue must become
        // 1 through the device's later state report.
        await Eventually(() => Query(db => db.Sensors.SingleOrDefault(s => s.Id == sensors[1].Id && s.CurrentValue == 1)));

        // A coordinator on an edge keeps the radio the edge attached when the coordinators are reloaded.
        var (edge, _) = await f.Get<ZigbeeDeviceService>().CreateEdgeCoordinatorAsync(tenantId, "Edge", siteId);
        // The attached coordinator targets port 1, where nothing listens; after ReloadAsync the
        // edge entry must still report Running.
        Assert.NotNull(host.AttachRemote(edge.Id, f.Get<IZigbeeCoordinatorFactory>().Create("tcp:127.0.0.1:1", Path.Combine(Path.GetTempPath(), "cyrerix-edge-radio.json"))));
        await host.ReloadAsync();
        Assert.Equal(CoordinatorRunState.Running, host.All.Single(g => g.Id == edge.Id).State);
    }

    /// <summary>
    /// Each query opens a fresh context, so rows written by the host's own contexts become visible.
    /// </summary>
    private T? Query<T>(Func<ApplicationDbContext, T?> query)
    {
        using var db = f.Db();
        return query(db);
    }

    private async Task<T> Eventually<T>(Func<T?> find) where T : class
    {
        // Checks every 200 ms for up to 30 seconds, about 150 attempts, and returns the first
        // non-null result.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            if (find() is { } found) return found;
            // The failure message carries the whole captured log, which is the only trace of what
            // the host and the radio did.
            Assert.True(DateTime.UtcNow < until, "Not found in time. Log:\n" + f.Log);
        }
    }
}
