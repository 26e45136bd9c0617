/*
 * Builds the application's data services in a plain ServiceCollection, without a web host, over a
 * SQLite file in a new temp directory, and runs the schema migration before any test uses them.
 * Tests read and write through Data, open their own contexts with Db, and insert rows that have no
 * service method with AddAsync and the helpers built on it. Dispose releases the provider and the
 * SQLite connections before deleting the directory.
 */
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrerix.Tests.Data;

/// <summary>
/// The SensorDataService registered as Program.cs registers it, over a fresh SQLite file in a temp
/// data directory that SchemaMigrator.Run has built.
/// </summary>
public sealed class DataServiceHost : IDisposable
{
    /// <summary>
    /// Each instance gets its own directory, and with it its own database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cyrerix-data-").FullName;
    private readonly ServiceProvider _services;

    public SensorDataService Data { get; }
    public IServiceProvider Services => _services;

    public DataServiceHost()
    {
        // Pooling is off, so a disposed connection closes the database file instead of keeping it
        // open in a pool.
        var connectionString = $"Data Source={Path.Combine(_dir, "cyrerix.db")};Pooling=False";
        // One SqliteConnectionSettings instance is used as an interceptor by both registrations
        // below.
        var sqliteSettings = new SqliteConnectionSettings();
        void UseDatabase(DbContextOptionsBuilder options) => options.UseSqlite(connectionString).AddInterceptors(sqliteSettings);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Cyrerix:DataDir"] = _dir }).Build());
        // The content root and the configured data directory are both the temp directory.
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = _dir, EnvironmentName = "Production" });
        services.AddDbContextFactory<ApplicationDbContext>(UseDatabase);
        // The options are registered with singleton lifetime so that the singleton context factory
        // from the previous line can consume them alongside the scoped context.
        services.AddDbContext<ApplicationDbContext>(UseDatabase, ServiceLifetime.Scoped, ServiceLifetime.Singleton);
        services.AddSingleton<SensorCache>();
        services.AddSingleton<TenantTokenCache>();
        services.AddSingleton<SiteBucketCache>();
        services.AddSingleton<SiteCountCache>();
        services.AddSingleton<LatestSnapshotCache>();
        services.AddSingleton<BlobStorageService>();
        services.AddSingleton<SensorDataService>();
        services.AddSingleton<IncidentUpdateService>();
        services.AddSingleton<WriteBuffer>();
        services.AddSingleton<RuleCache>();
        services.AddSingleton<SensorUpdateService>();
        services.AddSingleton<PersonUpdateService>();
        services.AddSingleton<HeartbeatService>();
        _services = services.BuildServiceProvider();

        // The migrator needs a scoped context, so a scope is opened and then disposed once the
        // schema is built; Data is resolved only after that.
        using (var scope = _services.CreateScope())
            SchemaMigrator.Run(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(),
                scope.ServiceProvider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>(), NullLogger.Instance);
        Data = _services.GetRequiredService<SensorDataService>();
    }

    /// <summary>
    /// Each call returns a new context that the caller must dispose.
    /// </summary>
    public ApplicationDbContext Db() =>
        _services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContext();

    /// <summary>Rows the service has no write method for (tenants, incidents) go in directly.</summary>
    public async Task<T> AddAsync<T>(T row) where T : class
    {
        await using var db = Db();
        db.Add(row);
        await db.SaveChangesAsync();
        // The row is returned after SaveChangesAsync, so generated keys such as Id are set on it.
        return row;
    }

    public async Task<(int A, int B)> TwoTenantsAsync() =>
        ((await AddAsync(new Tenant { Name = "A" })).Id, (await AddAsync(new Tenant { Name = "B" })).Id);

    /// <summary>
    /// Without a type and unit, the sensor is a Temperature sensor in °C.
    /// </summary>
    public async Task<Sensor> SensorAsync(int tenantId, Site site, string name, SensorType type = SensorType.Temperature, string unit = "°C") =>
        await Data.CreateSensorAsync(new Sensor { Name = name, Type = type, Unit = unit, SiteId = site.Id }, tenantId);

    public Task<Incident> IncidentAsync(int tenantId, int ruleId, DateTime at, IncidentSeverity severity,
        int? siteId = null, int? personId = null, IncidentStatus status = IncidentStatus.Ongoing, string domain = "Intrusion") =>
        AddAsync(new Incident
        {
            TenantId = tenantId, RuleId = ruleId, RuleName = "Rule " + ruleId, SiteId = siteId, PersonId = personId,
            SensorName = "sensor", PersonName = personId is null ? null : "recorded", Title = "t", SourceIdsJson = "[]",
            EventDomain = domain, TriggeredAt = at, LastEventAt = at, Severity = severity, Status = status,
        });

    public void Dispose()
    {
        // The provider is disposed first, then all pools are cleared, so no open connection holds
        // the file when the directory is deleted.
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
