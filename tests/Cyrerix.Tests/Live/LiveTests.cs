/*
 * Subscribes to the host's SensorUpdateService announcements and, for each one, re-reads the
 * announced sensor through a fresh database context, queuing the tenant, sensor id, current value
 * and status on a channel. Each test triggers a change and awaits those tuples through NextAsync:
 * a reading posted while a WriteBuffer runs, a CyrerixWorker pass over sensors silent for ten
 * minutes, and a usage count of people with Pulse. The queued value and status are what the
 * database holds when the handler runs, not anything the announcement itself carries.
 */
using System.Threading.Channels;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Tests.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Cyrerix.Tests.Live;

/// <summary>
/// What live pages see: each sensor announcement, re-read from the database as the dashboard, the
/// sensor list and the place page re-read it.
/// </summary>
public sealed class LiveTests : IDisposable
{
    private readonly DataServiceHost _host = new();
    /// <summary>
    /// Unbounded, so TryWrite in the event handler cannot be refused for lack of room and no
    /// announcement is dropped while a test has not yet read.
    /// </summary>
    private readonly Channel<(int TenantId, int SensorId, double? Value, SensorStatus Status)> _seen = Channel.CreateUnbounded<(int, int, double?, SensorStatus)>();

    /// <summary>
    /// Subscribed in the constructor, and xUnit builds a new instance per test, so each test has
    /// its own host and its own subscription.
    /// </summary>
    public LiveTests() => _host.Services.GetRequiredService<SensorUpdateService>().SensorUpdated += async (tenantId, sensorId) =>
    {
        await using var db = _host.Db();
        var s = await db.Sensors.SingleAsync(x => x.Id == sensorId);
        _seen.Writer.TryWrite((tenantId, sensorId, s.CurrentValue, s.Status));
    };

    public void Dispose() => _host.Dispose();

    private async Task<(int TenantId, int SensorId, double? Value, SensorStatus Status)> NextAsync()
    {
        // Five seconds bounds the wait: an announcement that never comes cancels the read and
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return await _seen.Reader.ReadAsync(timeout.Token);
    }

    [Fact]
    public async Task AReadingIsAnnouncedOnceTheSensorCarriesItsValueAndStatus()
    {
        var tenant = (await _host.AddAsync(new Tenant { Name = "A" })).Id;
        var probe = await _host.SensorAsync(tenant, await _host.Data.CreateSiteAsync(new Site { Name = "Depot", TenantId = tenant }), "Probe");
        var buffer = _host.Services.GetRequiredService<WriteBuffer>();
        // The buffer is started before the reading is added and stopped only after the
        // announcement has been read.
        await buffer.StartAsync(CancellationToken.None);

        await _host.Data.AddReadingAsync(probe.Id, 21.5);
        Assert.Equal((tenant, probe.Id, 21.5, SensorStatus.Online), await NextAsync());
        await buffer.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task TheWorkerAnnouncesTheSensorsItTurnsOfflineOrUnknown()
    {
        var tenant = (await _host.AddAsync(new Tenant { Name = "A" })).Id;
        var site = await _host.Data.CreateSiteAsync(new Site { Name = "Depot", TenantId = tenant });
        // Ten minutes of silence is well past the gateway's two-minute uptime threshold.
        var silent = DateTime.UtcNow.AddMinutes(-10);
        var gateway = await _host.AddAsync(new Sensor { Name = "Gateway", SiteId = site.Id, MonitorUptime = true,
            UptimeThresholdMinutes = 2, Status = SensorStatus.Online, LastSeen = silent });
        // Unlike the gateway, the probe does not monitor uptime; the test expects it announced as
        // Unknown rather than Offline.
        var probe = await _host.AddAsync(new Sensor { Name = "Probe", SiteId = site.Id, Status = SensorStatus.Online, LastSeen = silent });

        var worker = ActivatorUtilities.CreateInstance<CyrerixWorker>(_host.Services);
        await worker.StartAsync(CancellationToken.None);
        // The two announcements may come in either order, so they are sorted by sensor id before
        // comparing, which relies on the gateway, added first, having the lower id.
        var seen = new[] { await NextAsync(), await NextAsync() };
        await worker.StopAsync(CancellationToken.None);
        Assert.Equal([(tenant, gateway.Id, null, SensorStatus.Offline), (tenant, probe.Id, null, SensorStatus.Unknown)],
            seen.OrderBy(s => s.SensorId));
    }

    [Fact]
    public async Task UsageCountsThePeopleWithPulseAsPulseUsers()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        await _host.Data.CreatePersonAsync(new Person { Name = "Ann", TenantId = a, PulseEnabled = true });
        await _host.Data.CreatePersonAsync(new Person { Name = "Bob", TenantId = a });
        await _host.Data.CreatePersonAsync(new Person { Name = "Cat", TenantId = b, PulseEnabled = true });

        var usage = await _host.Data.GetUsageStatsAsync(a);
        // Ann and Bob belong to tenant a and only Ann has Pulse; Cat, in tenant b, must not be
        // counted, giving (2, 1).
        Assert.Equal((2, 1), (usage.PersonCount, usage.PulseActivations));
    }
}
