/*
 * Runs the Zigbee coordinators as a hosted background service and turns their radio events into
 * device records and sensor readings. On start it loads known devices and coordinator rows, starts
 * a retrying loop for each local serial coordinator, and keeps a placeholder runtime for each
 * edge-hosted one until AttachRemote supplies its radio. Radio events become work items in a
 * bounded channel that the single ExecuteAsync loop runs one at a time. Management actions go
 * through OnLoopAsync so their cache changes do not interleave with event handling. The device
 * cache, keyed by coordinator id and formatted address, holds status, interview data and sensor
 * bindings, and is written back in throttled updates. Commands look up a runtime by id and check
 * tenant and running state before touching its radio.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using EmberZNet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Devices;

namespace Cyrerix.Services.Zigbee;

public sealed class ZigbeeCoordinatorHost : BackgroundService, IDeviceTransport
{
    /// <summary>How often a device's last-seen time is written while new data
    /// keeps arriving.</summary>
    private static readonly TimeSpan DeviceTouchInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each operation creates and disposes its own context, because handlers on the event loop and
    /// the coordinator loops started with Task.Run reach the database at the same time.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    /// <summary>
    /// A new scope is created for each ingested value so that the scoped ingestion service gets a
    /// fresh instance.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly IZigbeeCoordinatorFactory _radios;
    private readonly SensorCache _sensors;
    private readonly IConfiguration _config;
    private readonly IHostEnvironment _env;
    private readonly ILogger<ZigbeeCoordinatorHost> _log;

    /// <summary>The longest join window, in seconds.</summary>
    public const int MaxJoinSeconds = 254;

    /// <summary>
    /// Keyed by coordinator row id, with entries for local and edge-hosted coordinators alike.
    /// ReloadCoreAsync adds and removes entries, and pages read snapshots of them through Runtimes
    /// and All.
    /// </summary>
    private readonly ConcurrentDictionary<int, CoordinatorRuntime> _coordinators = new();
    /// <summary>
    /// The address part is the text that ZigbeeAddress.Format produces, because event handlers look
    /// devices up that way. A device's entry is found only if its stored Address has the same form.
    /// The same address under two coordinators gives two separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<(int CoordinatorId, string Eui), KnownDevice> _devices = new();

    // Events are raised on the coordinators' own reader thread, and calls back
    // into the radio must not run inside it. The channel moves the work to this
    // loop; its reads stay in order, so events are handled as they arrived.
    private readonly Channel<Func<Task>> _work =
        Channel.CreateBounded<Func<Task>>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    /// <summary>
    /// Set at the start of ExecuteAsync before any coordinator starts. Runtime token sources are
    /// linked to it and radio commands are passed it, so host shutdown cancels both. Before
    /// ExecuteAsync runs it is the default token, which never cancels.
    /// </summary>
    private CancellationToken _stopping;
    /// <summary>
    /// Has a count of one, so only one reload runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _reload = new(1, 1);
    /// <summary>
    /// True only while the loop in ExecuteAsync is reading. OnLoopAsync checks it to choose between
    /// queueing work and running it directly.
    /// </summary>
    private volatile bool _loopRunning;

    public ZigbeeCoordinatorHost(IDbContextFactory<ApplicationDbContext> dbFactory,
        IServiceScopeFactory scopes, IZigbeeCoordinatorFactory radios,
        SensorCache sensors, IConfiguration config, IHostEnvironment env,
        ILogger<ZigbeeCoordinatorHost> log)
    {
        _dbFactory = dbFactory; _scopes = scopes; _radios = radios;
        _sensors = sensors; _config = config; _env = env;
        _log = log;
    }

    public DeviceProtocol Protocol => DeviceProtocol.Zigbee;

    /// <summary>
    /// Returns a sorted snapshot list, so callers can enumerate it while coordinators are being
    /// added or removed.
    /// </summary>
    public IReadOnlyList<CoordinatorRuntime> Runtimes(int tenantId)
        => _coordinators.Values.Where(g => g.TenantId == tenantId).OrderBy(g => g.Name).ToList();

    public IReadOnlyCollection<CoordinatorRuntime> All => _coordinators.Values.ToList();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Stored before ReloadAsync so that the token sources created there are linked to host
        // shutdown.
        _stopping = ct;
        try
        {
            // Devices are loaded before any radio starts, so that the first reports find their
            // entries in the cache instead of each querying the database.
            await LoadDevicesAsync();
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // Only database and invalid-operation failures are caught, and the loop below still
            // starts, so a later ReloadAsync can bring coordinators up. Any other exception ends
            // ExecuteAsync before the loop runs.
            _log.LogError(ex, "Zigbee: could not load coordinators and devices");
        }

        // Set before the first read so that OnLoopAsync begins queueing from here on.
        _loopRunning = true;
        try
        {
            // Items run strictly one after another in the order they were written, so a handler
            // waiting on the database delays every event behind it.
            await foreach (var work in _work.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await work();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failing item is logged and the loop moves on. Cancellation is not caught
                    // here and ends the loop through the outer catch.
                    _log.LogError(ex, "Zigbee: processing a device event failed");
                }
            }
        }
        catch (OperationCanceledException) { }

        // Cleared before the coordinators are stopped, so that any OnLoopAsync call from here on
        // runs its work directly instead of waiting on a loop that no longer reads.
        _loopRunning = false;
        foreach (var g in _coordinators.Values)
            await StopAsync(g);
    }

    /// <summary>Reconciles running coordinators with the rows. Serialized, so
    /// two reloads take turns rather than racing each other's work.</summary>
    public async Task ReloadAsync()
    {
        await _reload.WaitAsync();
        try { await ReloadCoreAsync(); }
        finally { _reload.Release(); }
    }

    private async Task ReloadCoreAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Disabled rows are fetched as well, so the check below can see that a running coordinator
        // has been disabled.
        var rows = await db.Coordinators
            .Where(g => g.Kind == CoordinatorKind.Zigbee)
            .AsNoTracking().ToListAsync();

        // Works on a snapshot because entries are removed during the pass.
        foreach (var (id, running) in _coordinators.ToList())
        {
            var row = rows.FirstOrDefault(r => r.Id == id);
            // A running coordinator is kept only if its row still exists, is enabled, and has the
            // same host and port. A null port counts as "", because edge placeholders store "" for
            // a missing port. For example, an edge row with no port matches a runtime whose
            // SerialPort is "".
            if (row is not null && row.Enabled && row.Host == running.Host
                && (row.SerialPort ?? "") == running.SerialPort)
            {
                running.Name = row.Name; // Display data updates without a restart.
                continue;
            }

            // Any other change stops the coordinator and drops it. The loops below then recreate
            // it from the new row in the same pass. For example, a port changed from COM3 to COM4
            // is stopped and then started again on COM4.
            await StopAsync(running);
            _coordinators.TryRemove(id, out _);
        }

        // Local adapters run here.
        foreach (var row in rows.Where(r => r.Enabled && r.Host == CoordinatorHost.Server
                                             && !string.IsNullOrWhiteSpace(r.SerialPort)))
        {
            // Skips coordinators that the first pass kept running.
            if (_coordinators.ContainsKey(row.Id)) continue;

            var runtime = new CoordinatorRuntime
            {
                Id = row.Id, TenantId = row.TenantId, Name = row.Name,
                Host = row.Host, SerialPort = row.SerialPort,
            };
            // Registered before its loop starts, so pages and a later reload can already see it.
            _coordinators[row.Id] = runtime;
            // Linked to host shutdown, so either the host stopping or StopAsync ends this
            // coordinator's loop.
            runtime.Cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            // Task.Run lets the reload return, and release its lock, while this loop keeps
            // retrying in the background.
            runtime.Loop = Task.Run(() => RunLocalAsync(runtime, runtime.Cts.Token));
        }

        // Edge-hosted coordinators run on an edge and attach when it connects.
        // Until then the runtime exists, so the page can say which radio is
        // missing.
        foreach (var row in rows.Where(r => r.Enabled && r.Host == CoordinatorHost.Edge
                                             && !_coordinators.ContainsKey(r.Id)))
        {
            // The placeholder has no radio, token source or loop, so StopAsync does nothing for it
            // except cancel and dispose nothing. AttachRemote fills in the radio later.
            _coordinators[row.Id] = new CoordinatorRuntime
            {
                Id = row.Id, TenantId = row.TenantId, Name = row.Name,
                Host = row.Host, SerialPort = row.SerialPort ?? "", State = CoordinatorRunState.Stopped,
                Error = "Waiting for the edge to connect.",
            };
        }
    }

    // --- Local (serial) coordinators ---------------------------------------

    private async Task RunLocalAsync(CoordinatorRuntime g, CancellationToken ct)
    {
        // The radio's saved network state lives beside the rest of the data.
        var dir = Path.Combine(DataPaths.DataDirFrom(_config, _env.ContentRootPath), "zigbee");
        // On non-Windows systems the directory is then limited to owner read, write and execute.
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The file name depends only on the coordinator id, so every retry and restart of this
        // coordinator reuses the same saved network state.
        var stateFile = Path.Combine(dir, $"gateway-{g.Id}.json");

        // Retry delay: it starts at 5 seconds, doubles after each failure up to 60 seconds (5, 10,
        // 20, 40, 60, 60…), and resets after a successful start.
        var delay = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            IZigbeeCoordinator? c = null;
            try
            {
                g.State = CoordinatorRunState.Starting;
                g.Error = null;

                // Each attempt builds a new radio instance, and Attach subscribes this runtime's
                // handlers to that instance.
                c = _radios.Create(g.SerialPort!, stateFile);
                // Handlers are attached before StartAsync so that events raised during startup are
                // not missed.
                Attach(g, c);
                await c.StartAsync(ct);
                // Radio is set only after StartAsync succeeds, so commands that need Running and a
                // radio never reach one that is still starting.
                g.Radio = c;
                g.State = CoordinatorRunState.Running;
                _log.LogInformation("Zigbee coordinator {Coordinator} ({Name}) running on {Port}, channel {Channel}, PAN 0x{Pan:X4}",
                    g.Id, g.Name, g.SerialPort, c.Network?.Channel, c.Network?.PanId);
                await RecordNetworkAsync(g);
                delay = TimeSpan.FromSeconds(5);

                // Waits here while the radio runs. Only cancellation ends the wait, which leads to
                // the break below and to disposal in finally.
                await Task.Delay(Timeout.Infinite, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Reached by failures in creating, starting or recording, and by cancellations
                // that do not come from this coordinator's token.
                g.State = CoordinatorRunState.Failed;
                g.Error = ex.Message;
                g.Radio = null;
                _log.LogWarning("Zigbee coordinator {Coordinator} on {Port} failed: {Message}; retrying in {Delay}s",
                    g.Id, g.SerialPort, ex.Message, delay.TotalSeconds);

                // The failed instance is disposed before waiting, so the next attempt starts from
                // a fresh instance.
                if (c is not null) await DisposeQuietlyAsync(c);

                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { break; }
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
            }
            finally
            {
                // Once stopping, the radio is released.
                if (ct.IsCancellationRequested && c is not null) await DisposeQuietlyAsync(c);
            }
        }

        // Reached only once the token is cancelled, either by a reload removing the coordinator or
        // by host shutdown.
        g.State = CoordinatorRunState.Stopped;
        g.Radio = null;
    }

    /// <summary>Attaches a coordinator an edge connected, so the rest treats
    /// it like one here. Returns the runtime, or null if this server has no
    /// record of the coordinator being edge-hosted.</summary>
    public CoordinatorRuntime? AttachRemote(int coordinatorId, IZigbeeCoordinator radio, string remoteIp = "")
    {
        // Only runtimes that ReloadCoreAsync created as edge-hosted can take a remote radio. An
        // unknown id or a local coordinator returns null.
        if (!_coordinators.TryGetValue(coordinatorId, out var g)
            || g.Host != CoordinatorHost.Edge)
            return null;

        // The handlers are subscribed on this radio instance, so each new edge connection gets its
        // own subscriptions.
        Attach(g, radio);
        g.Radio = radio;
        g.RemoteIp = remoteIp;
        g.State = CoordinatorRunState.Running;
        g.Error = null;

        // A remote coordinator reports when its network changes; record it
        // each time.
        if (radio is RemoteZigbeeCoordinator remote)
            remote.NetworkChanged += () => _ = RecordNetworkAsync(g);

        return g;
    }

    /// <summary>Marks an edge-hosted coordinator as gone, if this radio is
    /// still the one attached. A newer connection may have taken over; that
    /// one must not be reported away.</summary>
    public void DetachRemote(int coordinatorId, IZigbeeCoordinator radio)
    {
        if (!_coordinators.TryGetValue(coordinatorId, out var g)) return;
        // Compares object identity, so a stale connection closing after a newer one has attached
        // leaves the newer radio in place.
        if (!ReferenceEquals(g.Radio, radio)) return;

        g.Radio = null;
        g.RemoteIp = "";
        g.State = CoordinatorRunState.Stopped;
        g.Error = "The edge is not connected.";
        // The join window is cleared because no radio is attached any more to keep it open.
        g.JoinOpenUntil = null;
    }

    private void Attach(CoordinatorRuntime g, IZigbeeCoordinator c)
    {
        // Each handler captures the runtime, not the radio, and only queues the work, so it
        // returns to the radio's thread at once.
        c.DeviceReported += (_, e) => Enqueue(() => OnReportAsync(g, e));
        c.DeviceInterviewed += (_, e) => Enqueue(() => OnInterviewedAsync(g, e));
        c.DeviceLeft += (_, e) => Enqueue(() => OnLeftAsync(g, e));
        // A join is only logged. The device record is created by the first report or interview
        // through EnsureDeviceAsync.
        c.DeviceJoined += (_, e) =>
        {
            if (e.IsJoining)
                _log.LogInformation("Zigbee coordinator {Coordinator}: device {Eui} joined", g.Id, ZigbeeAddress.Format(e.Eui64));
        };
    }

    private void Enqueue(Func<Task> work)
    {
        // The channel drops its oldest waiting item when 10,000 are queued, so TryWrite returns
        // false only after the writer has been completed.
        if (!_work.Writer.TryWrite(work))
            _log.LogWarning("Zigbee: event queue closed; event dropped");
    }

    private static async Task StopAsync(CoordinatorRuntime g)
    {
        // Cancels, then waits at most 10 seconds for the loop before disposing the token source.
        // Edge placeholders have neither, so nothing happens for them.
        g.Cts?.Cancel();
        if (g.Loop is not null)
        {
            try { await g.Loop.WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
        }
        g.Cts?.Dispose();
    }

    private async Task DisposeQuietlyAsync(IZigbeeCoordinator c)
    {
        // Disposal errors are logged only at debug level, so they do not hide the failure that led
        // to disposal.
        try { await c.DisposeAsync(); }
        catch (Exception ex) { _log.LogDebug(ex, "Zigbee: disposing a coordinator failed"); }
    }

    /// <summary>
    /// Writes the radio's network as JSON together with a new LastSeen in a single UPDATE. A PAN id
    /// of 0x1A2B is stored as "0x1A2B", and a missing network stores null. Only database update
    /// errors are caught. Other errors reach the caller, which in RunLocalAsync counts as a failed
    /// start and triggers a retry.
    /// </summary>
    private async Task RecordNetworkAsync(CoordinatorRuntime g)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var n = g.Network;
            var json = n is null
                ? null
                : JsonSerializer.Serialize(new { pan = $"0x{n.PanId:X4}", channel = n.Channel, coordinator = n.CoordinatorEui64 });
            var now = DateTime.UtcNow;
            await db.Coordinators.Where(x => x.Id == g.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.NetworkJson, json)
                    .SetProperty(x => x.LastSeen, now));
        }
        catch (DbUpdateException ex)
        {
            _log.LogWarning(ex, "Zigbee: could not record the network of coordinator {Coordinator}", g.Id);
        }
    }

    // --- Devices and their readings ----------------------------------------

    private sealed class KnownDevice
    {
        public int Id;
        public int TenantId;
        public DeviceStatus Status;
        public ZigbeeInterview Interview = new();
        public string? Model;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first report after loading always writes.
        /// </summary>
        public DateTime LastTouch;
        /// <summary>
        /// True when interview attributes changed since they were last written, which forces the
        /// next report to write them.
        /// </summary>
        public bool Dirty;
        public double? Battery;
        public int? Lqi;
        /// <summary>
        /// Holds only bindings whose feature text parses. Each binding tells OnReportAsync which
        /// sensor gets which value.
        /// </summary>
        public List<(int SensorId, ZigbeeFeature Feature, SensorType Type)> Sensors = new();
    }

    private async Task LoadDevicesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var devices = await db.Devices.AsNoTracking()
            .Where(d => d.Protocol == DeviceProtocol.Zigbee && d.CoordinatorId != null)
            .ToListAsync();
        // Loads all linked sensor rows in one query and matches them to devices in memory below.
        var sensorRows = await db.Sensors.AsNoTracking()
            .Where(s => s.DeviceId != null && s.Feature != null)
            .Select(s => new { s.Id, s.DeviceId, s.Feature, s.Type })
            .ToListAsync();

        foreach (var d in devices)
            _devices[(d.CoordinatorId!.Value, d.Address)] = ToKnown(d,
                sensorRows.Where(s => s.DeviceId == d.Id)
                    .Select(s => (s.Id, s.Feature!, s.Type)));
    }

    /// <summary>
    /// Feature strings that do not parse become null and are filtered out by OfType, so a bad
    /// binding is skipped instead of failing the load.
    /// </summary>
    private static KnownDevice ToKnown(Device d, IEnumerable<(int Id, string Feature, SensorType Type)> sensorRows)
        => new()
        {
            Id = d.Id,
            TenantId = d.TenantId,
            Status = d.Status,
            Model = d.Model,
            Interview = ZigbeeInterview.Parse(d.InterviewJson),
            Battery = d.Battery,
            Lqi = d.LinkQuality,
            Sensors = sensorRows
                .Select(s => ZigbeeFeature.TryParse(s.Feature, out var f) ? (s.Id, f, s.Type) : ((int, ZigbeeFeature, SensorType)?)null)
                .OfType<(int, ZigbeeFeature, SensorType)>()
                .ToList(),
        };

    /// <summary>Runs work on the event loop and waits for it, for the
    /// management actions that must not interleave with event handling. Runs
    /// the work directly while the host is stopped, so a removal cannot
    /// deadlock against a loop that is no longer reading.</summary>
    private async Task OnLoopAsync(Func<Task> work)
    {
        // With the loop stopped there is nothing to serialise against, so the work runs on the
        // caller's thread.
        if (!_loopRunning)
        {
            await work();
            return;
        }

        // Continuations run asynchronously, so the caller's code after the await does not run
        // inline on the loop thread and hold up the next item.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(async () =>
        {
            try { await work(); done.TrySetResult(); }
            catch (Exception ex) { done.TrySetException(ex); }
        });
        // Rethrows any exception from the work to the caller.
        await done.Task;
    }

    /// <summary>Rebuilds one device's cached sensor bindings after the user
    /// changes them, without restarting the network.</summary>
    public Task ReloadDeviceAsync(int deviceId) => OnLoopAsync(() => ReloadDeviceCoreAsync(deviceId));

    private async Task ReloadDeviceCoreAsync(int deviceId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == deviceId);

        // Removes every entry with this device id, whatever its key, so a changed coordinator or
        // address leaves no stale entry behind.
        foreach (var (key, _) in _devices.Where(kv => kv.Value.Id == deviceId).ToList())
            _devices.TryRemove(key, out _);

        // A deleted device, or one with no coordinator, stays out of the cache.
        if (device?.CoordinatorId is not { } c) return;

        var sensorRows = await db.Sensors.AsNoTracking()
            .Where(s => s.DeviceId == deviceId && s.Feature != null)
            .Select(s => new { s.Id, s.Feature, s.Type })
            .ToListAsync();
        _devices[(c, device.Address)] = ToKnown(device,
            sensorRows.Select(s => (s.Id, s.Feature!, s.Type)));
    }

    private async Task<KnownDevice> EnsureDeviceAsync(CoordinatorRuntime g, string eui, string? manufacturer, string? model)
    {
        // Cache hits skip the database, so the device's row is read at most once until its entry
        // is removed.
        if (_devices.TryGetValue((g.Id, eui), out var known))
            return known;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.Devices.FirstOrDefaultAsync(d => d.CoordinatorId == g.Id && d.Address == eui);
        if (row is null)
        {
            // New devices start as Discovered with no sensors, so their reports are not ingested
            // until their status is Active.
            row = new Device
            {
                TenantId = g.TenantId,
                CoordinatorId = g.Id,
                Protocol = DeviceProtocol.Zigbee,
                Address = eui,
                Name = model ?? ("Zigbee " + eui[^4..]),
                Manufacturer = manufacturer,
                Model = model,
                Status = DeviceStatus.Discovered,
                LastSeen = DateTime.UtcNow,
            };
            db.Devices.Add(row);
            await db.SaveChangesAsync();
            _log.LogInformation("Zigbee coordinator {Coordinator}: new device {Eui} ({Model}) waiting to be added to a place",
                g.Id, eui, model ?? "unknown model");
        }

        // An entry created here has no sensor bindings, even if the database row has some.
        // Bindings appear after ReloadDeviceAsync.
        known = ToKnown(row, Array.Empty<(int, string, SensorType)>());
        _devices[(g.Id, eui)] = known;
        return known;
    }

    private async Task OnInterviewedAsync(CoordinatorRuntime g, DeviceInterviewedEventArgs e)
    {
        var eui = ZigbeeAddress.Format(e.Eui64);
        var known = await EnsureDeviceAsync(g, eui, e.Manufacturer, e.Model);

        // An interview that reports no endpoints keeps the endpoints already known.
        known.Interview.Endpoints = e.Endpoints.Count > 0 ? e.Endpoints.ToList() : known.Interview.Endpoints;
        known.Model ??= e.Model;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // A fresh tracked row, so the changes below are saved in a single SaveChanges.
        var row = await db.Devices.FirstOrDefaultAsync(d => d.Id == known.Id);
        // If the row was deleted in the meantime, the cache changes above stay but nothing is
        // saved.
        if (row is null) return;

        row.Manufacturer = e.Manufacturer ?? row.Manufacturer;
        row.Model = e.Model ?? row.Model;
        // A device returning after leaving becomes Active again if it has sensor bindings;
        // otherwise it becomes Discovered.
        if (row.Status == DeviceStatus.Left)
            row.Status = known.Sensors.Count > 0 ? DeviceStatus.Active : DeviceStatus.Discovered;
        row.InterviewJson = known.Interview.ToJson();
        row.LastSeen = DateTime.UtcNow;

        // An interview reads the attributes again, so it refreshes the power
        // source too.
        var power = g.Radio?.GetDeviceSnapshots().FirstOrDefault(s => s.Eui64 == e.Eui64)?.PowerSource;
        // Kept unchanged when no radio is attached or its snapshots do not include this device.
        if (power is not null) row.PowerSource = power;

        known.Status = row.Status;
        // Cleared because the interview JSON is saved with this row.
        known.Dirty = false;
        await db.SaveChangesAsync();
    }

    private async Task OnLeftAsync(CoordinatorRuntime g, DeviceLeftEventArgs e)
    {
        var eui = ZigbeeAddress.Format(e.Eui64);
        // Unknown devices are ignored, and so are leaves flagged Removed.
        if (!_devices.TryGetValue((g.Id, eui), out var known) || e.Removed) return;

        // Any status other than Active stops OnReportAsync from ingesting this device's values.
        known.Status = DeviceStatus.Left;
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.Devices.Where(d => d.Id == known.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.Status, DeviceStatus.Left));
        _log.LogInformation("Zigbee coordinator {Coordinator}: device {Eui} left the network", g.Id, eui);
    }

    private async Task OnReportAsync(CoordinatorRuntime g, DeviceReportEventArgs r)
    {
        var eui = ZigbeeAddress.Format(r.Eui64);
        // A report from an unknown device creates a Discovered record.
        var known = await EnsureDeviceAsync(g, eui, null, null);
        var now = DateTime.UtcNow;

        // Stored in the cache on every report, but written only by TouchAsync.
        known.Lqi = r.Lqi;

        if (r.Kind == DeviceReportKind.Attribute && r.Raw is not null)
        {
            // Numeric attributes accumulate, so a device offers what it measures
            // rather than only what its interview file anticipated.
            if (ZigbeeInterview.Remembers(r.ClusterId, r.AttributeId)
                && ZigbeeFeatures.Num(r.Raw) is { } raw)
            {
                var key = ZigbeeInterview.AttributeKey(r.Endpoint, r.ClusterId, r.AttributeId);
                // Only a new or changed value marks the entry dirty, so repeating the same reading
                // does not force writes.
                if (!known.Interview.Attributes.TryGetValue(key, out var prior) || prior != raw)
                {
                    known.Interview.Attributes[key] = raw;
                    known.Dirty = true;
                }
            }

            // Battery percentage arrives in half-percent steps; 0xFF means unknown.
            if (r.ClusterId == 0x0001
                && r.AttributeId == 0x0021
                && r.Raw is byte v and not 0xFF)
            {
                // For example, a raw value of 151 gives 75.5, which Math.Round rounds half to even
                // as 76, while 149 gives 74.5, which rounds to 74.
                known.Battery = Math.Round(v / 2.0);
            }
        }

        // Writing on every report would hit the database constantly; once a
        // minute, or when the interview changed, keeps the last-seen time current.
        if (known.Dirty || now - known.LastTouch > DeviceTouchInterval)
            await TouchAsync(known, now);

        // Devices that are Discovered or Left still get their last-seen time updated but feed no
        // sensors.
        if (known.Status != DeviceStatus.Active) return;

        foreach (var (sensorId, feature, type) in known.Sensors)
        {
            var value = ZigbeeFeatures.Map(feature, type, r, known.Interview);
            // A null value means this report does not carry that binding's feature.
            if (value is null) continue;
            await IngestAsync(g, sensorId, value, eui, feature, r.Formatted);
        }
    }

    private async Task TouchAsync(KnownDevice known, DateTime now)
    {
        // LastTouch and Dirty are updated before the write, so a failed write is not retried until
        // the next interval or the next interview change.
        known.LastTouch = now;
        var interview = known.Dirty ? known.Interview.ToJson() : null;
        known.Dirty = false;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // A null interview keeps the stored column as it is, so JSON is sent only when
            // something changed.
            await db.Devices.Where(d => d.Id == known.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.LastSeen, now)
                    .SetProperty(d => d.LinkQuality, known.Lqi)
                    .SetProperty(d => d.Battery, known.Battery)
                    .SetProperty(d => d.InterviewJson, d => interview ?? d.InterviewJson));
        }
        catch (DbUpdateException ex)
        {
            _log.LogWarning(ex, "Zigbee: could not update device {DeviceId}", known.Id);
        }
    }

    /// <summary>Runs one value through the shared ingestion pipeline that
    /// the other protocols use too.</summary>
    private async Task IngestAsync(CoordinatorRuntime g, int sensorId, ZigbeeValue value, string eui, ZigbeeFeature feature, string? body)
    {
        using var scope = _scopes.CreateScope();
        var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
        var source = new IngestSource("Zigbee", g.RemoteIp, feature.Key, "", body, eui);

        switch (value)
        {
            case ZigbeeValue.Reading r:
                // Readings are sent with the sensor's token from the cache, while states are sent
                // with the sensor id.
                var entry = _sensors.GetById(sensorId);
                if (entry is null) break; // Unlinked between read and send.
                await ingestion.IngestSensorAsync(entry.Token, r.Value, source, null, r.EventCode);
                break;
            case ZigbeeValue.State st:
                await ingestion.IngestStateAsync(sensorId, st.Report, source);
                break;
        }
    }

    // --- Commands -----------------------------------------------------------

    /// <inheritdoc/>
    public async Task<string?> PermitJoinAsync(int coordinatorId, int tenantId, int seconds)
    {
        // A coordinator that belongs to another tenant gets the same answer as one that does not
        // exist.
        if (!_coordinators.TryGetValue(coordinatorId, out var g) || g.TenantId != tenantId)
            return "Coordinator not found.";
        if (g.Radio is not { } radio || g.State != CoordinatorRunState.Running)
            return "The coordinator is not running.";

        // Clamping keeps the value inside a byte: -5 becomes 0, which closes the window, and 300
        // becomes 254.
        var window = (byte)Math.Clamp(seconds, 0, MaxJoinSeconds);
        try
        {
            if (window == 0) await radio.CloseJoinWindowAsync(_stopping);
            else await radio.OpenJoinWindowAsync(window, _stopping);

            // Stored so pages can show when the window closes. Closing the window clears it.
            g.JoinOpenUntil = window == 0 ? null : DateTime.UtcNow.AddSeconds(window);
            _log.LogInformation("Zigbee coordinator {Coordinator}: joining {State} ({Seconds} s)",
                coordinatorId, window == 0 ? "closed" : "open", window);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Zigbee coordinator {Coordinator}: permit join failed", coordinatorId);
            return "The coordinator did not accept the request: " + ex.Message;
        }
    }

    /// <inheritdoc/>
    public async Task<string?> RemoveDeviceAsync(int deviceId, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var device = await db.Devices.FirstOrDefaultAsync(
            d => d.Id == deviceId && d.TenantId == tenantId
                 && d.Protocol == DeviceProtocol.Zigbee);
        if (device is null) return "Device not found.";

        // The network first, so a leave request goes out while the device's
        // record still exists; then this database's record.
        if (device.CoordinatorId is { } c
            && _coordinators.TryGetValue(c, out var g)
            && g.Radio is { } radio)
        {
            try { await radio.RemoveDeviceAsync(device.Address, _stopping); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Zigbee: leave request to {Eui} failed; removing it anyway", device.Address);
            }
        }

        // The ids are read before the unlinking update, because afterwards a query by DeviceId
        // would return nothing.
        var sensorIds = await db.Sensors.Where(s => s.DeviceId == device.Id)
            .Select(s => s.Id).ToListAsync();

        // The device's sensors stay, unlinked from it.
        await db.Sensors.Where(s => s.DeviceId == device.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DeviceId, (int?)null).SetProperty(x => x.Feature, (string?)null));
        db.Devices.Remove(device);
        await db.SaveChangesAsync();

        // The cache entry is removed on the loop so it cannot disappear while a handler is using
        // it. If the device reports again later, EnsureDeviceAsync creates a new Discovered record
        // for it.
        await OnLoopAsync(() =>
        {
            foreach (var key in _devices.Where(kv => kv.Value.Id == deviceId).Select(kv => kv.Key).ToList())
                _devices.TryRemove(key, out _);
            return Task.CompletedTask;
        });

        // Unlink each of the device's sensors from the cache, keeping the
        // sensor itself: it stays where the user put it, waiting to be linked
        // to something else.
        foreach (var sensorId in sensorIds)
        {
            var e = _sensors.GetById(sensorId);
            // Register is given a copy with DeviceId cleared, so the cached sensor entry is
            // replaced rather than removed.
            if (e is not null) _sensors.Register(e with { DeviceId = null });
        }

        _log.LogInformation("Zigbee device {DeviceId} ({Eui}) removed", deviceId, device.Address);
        return null;
    }

    /// <inheritdoc/>
    public async Task<TransportResult> SendAsync(OutboundCommand cmd, CancellationToken ct)
    {
        // A missing coordinator id, an unknown coordinator and one belonging to another tenant all
        // get the same failure.
        if (cmd.CoordinatorId is not { } c || !_coordinators.TryGetValue(c, out var g)
            || g.TenantId != cmd.Sensor.TenantId)
            return TransportResult.Failed("The device's Zigbee coordinator is not configured.");
        if (g.Radio is not { } radio || g.State != CoordinatorRunState.Running)
            return TransportResult.Failed($"The Zigbee coordinator {g.Name} is not running.");

        var eui = cmd.DeviceAddress;
        // Fails if there is no device address or the stored feature text does not parse.
        if (eui is null || !ZigbeeFeature.TryParse(cmd.Feature, out var feature))
            return TransportResult.Failed("The output is not linked to a Zigbee device function.");

        var status = await ZigbeeFeatures.ExecuteAsync(radio, eui, feature, cmd.Sensor.Type, cmd.Command, cmd.Args, ct);
        var result = ZigbeeFeatures.ToTransportResult(status);

        // A siren has no attribute to say it is sounding, so the commands that
        // start and stop it also set the state it exposes.
        if (result.Outcome == TransportOutcome.Acknowledged && feature.Kind == ZigbeeFeatureKind.Siren)
        {
            if (cmd.Command == "warn")
            {
                Enqueue(() => IngestAsync(g, cmd.Sensor.Id, Sounding(1), eui, feature, "warning started"));
                // Without a given duration the sounding state is reset after 30 seconds.
                var duration = cmd.Args.DurationSeconds ?? 30;
                // OnlyOnRanToCompletion means a delay cancelled by host shutdown never queues the
                // reset. Going through the queue keeps these states in order with the device's
                // reports.
                _ = Task.Delay(TimeSpan.FromSeconds(duration), _stopping).ContinueWith(
                    _ => Enqueue(() => IngestAsync(g, cmd.Sensor.Id, Sounding(0), eui, feature, "warning ended")),
                    TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            else if (cmd.Command == "stop")
            {
                Enqueue(() => IngestAsync(g, cmd.Sensor.Id, Sounding(0), eui, feature, "warning stopped"));
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a state value: 1 for sounding, 0 for silent.
    /// </summary>
    private static ZigbeeValue Sounding(double v) => new ZigbeeValue.State(new OutputStateReport(v, new JsonObject(), null));
}
