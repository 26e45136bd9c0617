using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace EmberZNet;

public sealed class EmberZNetCoordinator : IAsyncDisposable
{
    private readonly AshLayer _ash;
    private readonly EzspClient _ezsp;
    private readonly ILogger? _log;
    private bool _started;
    private int _zclSeq, _zdoSeq, _zoneIdCounter;
    private volatile bool _disposed;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private CancellationTokenSource? _joinWindowCts; // currently-armed join-window auto-close timer
    private EmberNetworkParameters? _lastNetworkParams;
    private int _reconnecting;                 // supervisor guard (0/1)

    // ── Persistence (network key + params + devices) ──
    private readonly string? _statePath;
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private int _stateDirty;                   // 0/1 — write on next flush
    private byte[]? _persistedNetworkKey;      // 16-byte key reused across form cycles
    private EmberNetworkParameters? _persistedParams;  // PAN / channel / EPID restored on start

    // Broadcast address constants (Zigbee spec)
    public const ushort BroadcastAllRouters  = 0xFFFC; // 65532
    public const ushort BroadcastNonSleepy   = 0xFFFD; // 65533
    public const ushort BroadcastAllDevices  = 0xFFFF; // 65535

    // Profile IDs
    public const ushort ZdoProfileId  = 0x0000;
    public const ushort HaProfileId   = 0x0104;

    /// <summary>
    /// Clusters bound to the coordinator during the interview (when the device implements them).
    /// </summary>
    private static readonly ushort[] BindClusters =
    [
        0x0402, // TemperatureMeasurement
        0x0405, // RelativeHumidity
        0x0403, // PressureMeasurement
        0x0006, // OnOff
        0x0008, // LevelControl
        0x0406, // OccupancySensing
        0x0001, // PowerConfiguration (battery)
        0x0500, // IASZone
        0x0101, // DoorLock
        0x0102, // WindowCovering
        0x0201, // Thermostat
        0x0202, // FanControl
        0x0300, // ColorControl
        0x0400, // IlluminanceMeasurement
        0x0702, // Metering
        0x0B04, // ElectricalMeasurement
    ];

    /// <summary>Standard attribute sets read once per cluster during the interview (ZCL 0x00/0x01).</summary>
    private static readonly (ushort Cluster, ushort[] Attrs)[] InterviewReads =
    [
        (0x0500, [0x0000, 0x0001, 0x0002]),         // IAS Zone: ZoneState, ZoneType, ZoneStatus
        (0x0702, [0x0300, 0x0301, 0x0302, 0x0400]), // Metering: UnitOfMeasure, Multiplier, Divisor, InstantaneousDemand
        (0x0B04, [0x0604, 0x0605, 0x050B]),         // ElectricalMeasurement: PowerMultiplier, PowerDivisor, ActivePower
        (0x0101, [0x0000]),                         // DoorLock: LockState
        (0x0102, [0x0008]),                         // WindowCovering: CurrentLiftPercentage
        (0x0201, [0x0000, 0x0012, 0x001C]),         // Thermostat: LocalTemperature, OccupiedHeatingSetpoint, SystemMode
        (0x0006, [0x0000]),                         // OnOff
        (0x0008, [0x0000]),                         // LevelControl: CurrentLevel
    ];

    /// <summary>
    /// Standard attribute reporting configurations that most HA battery-device
    /// quirks rely upon. Configured opportunistically on each interviewed device
    /// (errors are swallowed for clusters the device doesn't implement).
    /// </summary>
    private static readonly (ushort ClusterId, ZclReportConfig[] Records)[] CommonReportings =
    [
        (0x0402, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x29, MinInterval = 30, MaxInterval = 300, ReportableChange = [0x32, 0x00] }]), // temp 0.50°C
        (0x0405, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x21, MinInterval = 30, MaxInterval = 300, ReportableChange = [0x64, 0x00] }]), // humidity 1.00%
        (0x0403, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x29, MinInterval = 30, MaxInterval = 600, ReportableChange = [0x01, 0x00] }]), // pressure +1
        (0x0006, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x10, MinInterval = 0,  MaxInterval = 0xFFFF }]),                              // OnOff state (no change thr, max never)
        (0x0500, [new ZclReportConfig { AttrId = 0x0002, DataType = 0x19, MinInterval = 0,  MaxInterval = 0xFFFF }]),                              // IAS Zone status: every flip
        (0x0406, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x18, MinInterval = 0,  MaxInterval = 0xFFFF }]),                              // Occupancy: every flip
        (0x0001, [new ZclReportConfig { AttrId = 0x0021, DataType = 0x20, MinInterval = 60, MaxInterval = 3600, ReportableChange = [0x02] }]),      // battery 2%
        (0x0008, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x20, MinInterval = 1,  MaxInterval = 3600, ReportableChange = [0x01] }]),      // level 1
        (0x0101, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x30, MinInterval = 0,  MaxInterval = 3600 }]),                                 // DoorLock state
        (0x0102, [new ZclReportConfig { AttrId = 0x0008, DataType = 0x20, MinInterval = 1,  MaxInterval = 3600, ReportableChange = [0x01] }]),      // CurrentLiftPercentage 1%
        (0x0201, [
            new ZclReportConfig { AttrId = 0x0000, DataType = 0x29, MinInterval = 30, MaxInterval = 600, ReportableChange = [0x14, 0x00] },  // LocalTemperature 0.20°C
            new ZclReportConfig { AttrId = 0x0012, DataType = 0x29, MinInterval = 0,  MaxInterval = 3600, ReportableChange = [0x0A, 0x00] },  // OccupiedHeatingSetpoint 0.10°C
            new ZclReportConfig { AttrId = 0x001C, DataType = 0x30, MinInterval = 0,  MaxInterval = 3600 }]),                                   // SystemMode
        (0x0202, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x30, MinInterval = 0, MaxInterval = 3600 }]),                                 // FanMode
        (0x0300, [new ZclReportConfig { AttrId = 0x0007, DataType = 0x21, MinInterval = 1,  MaxInterval = 3600, ReportableChange = [0x0A, 0x00] }]), // ColorTemperature 10 mireds
        (0x0400, [new ZclReportConfig { AttrId = 0x0000, DataType = 0x21, MinInterval = 10, MaxInterval = 600, ReportableChange = [0xF4, 0x01] }]), // illuminance +500
        (0x0702, [new ZclReportConfig { AttrId = 0x0400, DataType = 0x2A, MinInterval = 5,  MaxInterval = 300, ReportableChange = [0x01, 0x00, 0x00] }]), // InstantaneousDemand +1
        (0x0B04, [new ZclReportConfig { AttrId = 0x050B, DataType = 0x29, MinInterval = 5,  MaxInterval = 300, ReportableChange = [0x01, 0x00] }]), // ActivePower +1
    ];

    /// <summary>
    /// The coordinator's own ZCL server (input) clusters, registered on endpoint 1.
    /// </summary>
    private static readonly ushort[] CoordinatorInputClusters =
    [
        0x0000, // Basic
        0x0402, 0x0405, 0x0403,         // temperature / humidity / pressure
        0x0006, 0x0008,                 // OnOff / LevelControl
        0x0406, 0x0001,                 // Occupancy / PowerConfiguration
        0x0500,                         // IAS Zone
        0x0101, 0x0102,                 // DoorLock / WindowCovering
        0x0201, 0x0202,                 // Thermostat / FanControl
        0x0300,                         // ColorControl
        0x0400,                         // Illuminance
        0x0702, 0x0B04                  // Metering / ElectricalMeasurement
    ];

    public ushort NodeId { get; private set; }
    public ulong Eui64 { get; private set; }

    // ── EZSP stack capability info — populated during StartAsync ──────────────
    public byte EzspProtocolVersion => _ezsp.EzspVersion;
    public byte EzspStackType => _ezsp.StackType;
    public ushort EzspStackVersion => _ezsp.StackVersion;

    // Atomic wrapping sequence counters, safe under concurrent calls.
    private byte NextZclSeq() => (byte)(Interlocked.Increment(ref _zclSeq) - 1);
    private byte NextZdoSeq()    => (byte)(Interlocked.Increment(ref _zdoSeq) - 1);
    private byte NextZoneId()    => (byte)(Interlocked.Increment(ref _zoneIdCounter) - 1);

    public event EventHandler<IncomingMessageEventArgs>? MessageReceived;
    public event EventHandler<DeviceJoinedEventArgs>? DeviceJoined;
    public event EventHandler<StackStatusEventArgs>? StackStatusChanged;
    public event EventHandler<EnergyScanResultEventArgs>? EnergyScanResult;
    public event EventHandler<DeviceReportEventArgs>? DeviceReported;
    public event EventHandler<DeviceInterviewedEventArgs>? DeviceInterviewed;
    public event EventHandler<DeviceLeftEventArgs>? DeviceLeft;

    // ── Tracked devices (keyed by EUI-64), plus NodeId lookup for incoming messages ──
    private readonly ConcurrentDictionary<ulong, ZigbeeDevice> _devices = new();
    private readonly ConcurrentDictionary<ushort, ulong> _nodeToEui = new();
    public IReadOnlyDictionary<ulong, ZigbeeDevice> Devices => _devices;

    /// <summary>Node IDs currently mid-interview (Active_EP_rsp or Simple_Desc still in flight).</summary>
    private readonly ConcurrentDictionary<ushort, byte> _interrogating = new();

    // Pending ZDO requests keyed by ZDO sequence number, and pending ZCL commands keyed by ZCL sequence number.
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<(ushort, byte[])>> _pendingZdo = new();
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<(byte, byte, byte[])>> _pendingZclResponse = new();

    public bool TryGetDeviceByNodeId(ushort nodeId, out ZigbeeDevice? device)
    {
        device = null;
        return _nodeToEui.TryGetValue(nodeId, out var eui) && _devices.TryGetValue(eui, out device);
    }

    /// <summary>Register (or refresh) a device we've seen join / announce / send traffic.</summary>
    private ZigbeeDevice RegisterDevice(ushort nodeId, ulong eui64)
    {
        var now = DateTimeOffset.UtcNow;
        // The new mapping is written before the sweep so the sweep can skip it by key while
        // removing older short addresses for the same EUI-64.
        _nodeToEui[nodeId] = eui64;
        // Drop any stale nodeId→eui mapping that pointed at a different EUI64 on this short address.
        foreach (var kv in _nodeToEui)
            if (kv.Value == eui64 && kv.Key != nodeId) _nodeToEui.TryRemove(kv.Key, out _);

        // Existing entries are updated in place rather than replaced, so state, outputs and group
        // memberships survive a short-address change.
        var dev = _devices.AddOrUpdate(eui64,
            _ => new ZigbeeDevice { NodeId = nodeId, Eui64 = eui64, JoinedAt = now, LastSeen = now },
            (_, d) =>
            {
                if (d.NodeId != nodeId)
                    _log?.LogInformation("Device 0x{E:X16} short address 0x{Old:X4} → 0x{New:X4}",
                        eui64, d.NodeId, nodeId);
                d.NodeId = nodeId;
                d.LastSeen = now;
                return d;
            });
        MarkDirty();
        return dev;
    }

    // Named group registry — members are added via AddDeviceToGroupAsync (ZCL 0x0004) and
    // also tracked here so Groups reflects live state.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ushort, GroupInfo> _groups = new();
    private readonly object _groupsLock = new();
    public IReadOnlyDictionary<ushort, GroupInfo> Groups => _groups;

    public EmberZNetCoordinator(string portName, ILogger? logger = null,
        int baudRate = 115200, string? stateFilePath = null)
        : this(new AshLayer(portName, baudRate, logger), logger, stateFilePath) { }

    internal EmberZNetCoordinator(AshLayer ash, ILogger? logger = null, string? stateFilePath = null)
    {
        _log = logger;
        _statePath = stateFilePath;
        _ash = ash;
        _ezsp = new EzspClient(_ash, logger);

        _ash.StateChanged += OnAshStateChanged;
        _ezsp.MessageReceived += (_, e) => OnIncomingMessage(e);
        _ezsp.StackStatusChanged += (_, e) => StackStatusChanged?.Invoke(this, e);
        _ezsp.EnergyScanResult += (_, e) => EnergyScanResult?.Invoke(this, e);
        _ezsp.DeviceJoined += (_, e) =>
        {
            if (e.IsJoining)
            {
                RegisterDevice(e.NodeId, e.Eui64);
                // The interview runs unawaited on the coordinator token so that the join event is
                // not held up; disposal cancels it.
                _ = InterrogateNewDeviceAsync(e.NodeId, _cts.Token);
            }
            else
            {
                Raise(DeviceLeft, new DeviceLeftEventArgs { Eui64 = e.Eui64, NodeId = e.NodeId }, nameof(DeviceLeft));
            }
            DeviceJoined?.Invoke(this, e);
        };
    }

    /// <summary>Invoke an event with an explicit sender so downstream code can identify us.</summary>
    private void Raise<T>(EventHandler<T>? handler, T args, string name)
    {
        if (handler is null) return;
        try { handler(this, args); }
        catch (Exception ex) { _log?.LogError(ex, "{Event} handler threw", name); }
    }

    /// <summary>
    /// Connect to the NCP, negotiate EZSP, configure the stack and bring the network up
    /// (restored from NCP flash or newly formed). Starts the watchdog and state-save loops.
    /// </summary>
    public async Task StartAsync(EmberNetworkParameters? networkParams = null, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The init lock also serialises ReconnectOnceAsync, so a reconnect cannot run partway
        // through start-up.
        await _initLock.WaitAsync(ct);
        try
        {
            if (_started) return;
            _log?.LogInformation("EmberZNet coordinator starting on {P}...", _ash.GetType().Name);

            // State must load before the parameters are chosen, so a persisted PAN, channel and
            // key win over defaults.
            await LoadStateAsync(ct);
            // Persisted values overwrite PAN, channel and EPID even when the caller passes
            // parameters.
            _lastNetworkParams = ApplyPersistedParams(networkParams ?? new EmberNetworkParameters());

            await _ash.ConnectAsync(5000, ct);
            // Short pause after the link comes up before the first EZSP exchange.
            await Task.Delay(300, ct);
            await _ezsp.NegotiateVersionAsync(desiredVersion: 4, ct);
            _log?.LogInformation("EZSP protocol v{P}  stackType=0x{T:X2}  stackVersion=0x{V:X4}",
                EzspProtocolVersion, EzspStackType, EzspStackVersion);

            var (manufacturerId, firmwareVersion) = await GetXncpInfoAsync(ct);
            if (manufacturerId != 0 || firmwareVersion != 0)
                _log?.LogInformation("NCP firmware: manufacturerId=0x{M:X4}  version=0x{V:X4}",
                    manufacturerId, firmwareVersion);
            else
                _log?.LogInformation("NCP firmware: XNCP info not available (standard NCP build)");

            await ConfigureStackAsync(ct);
            await ConfigureTrustCenterPoliciesAsync(ct);
            // The endpoint is registered before the network comes up, and again on every
            // reconnect, because it sits in NCP memory and not in flash.
            await AddEndpointAsync(1, 0x0104, 0x0104, 0, CoordinatorInputClusters, null, ct);
            await SetupNetworkAsync(_lastNetworkParams, ct);
            NodeId = await GetNodeIdAsync(ct);
            Eui64 = await GetEui64Async(ct);

            // Read back the parameters actually in use so they are persisted.
            try
            {
                var actual = await GetNetworkParametersAsync(ct);
                _lastNetworkParams.PanId = actual.PanId;
                _lastNetworkParams.RadioChannel = actual.RadioChannel;
                // The EPID is taken only when the NCP gives all 8 bytes, so a short read leaves
                // the existing value.
                if (actual.ExtendedPanId is { Length: 8 })
                    _lastNetworkParams.ExtendedPanId = actual.ExtendedPanId;
                MarkDirty();
            }
            catch (Exception ex)
            {
                _log?.LogDebug("GetNetworkParameters read-back failed: {M}", ex.Message);
            }

            _log?.LogInformation("Coordinator ready. NodeId=0x{N:X4} EUI64=0x{E:X16}", NodeId, Eui64);
            _started = true;
        }
        finally { _initLock.Release(); }

        // The background loops start outside the lock and only after a successful start, so a
        // failed start leaves none running.
        _ = WatchdogLoopAsync(_cts.Token);
        if (_statePath is not null)
        {
            // Marked dirty so the first save loop tick writes the key and parameters even when
            // nothing else has changed.
            MarkDirty();
            _ = SaveLoopAsync(_cts.Token);
        }
    }

    private async Task ConfigureStackAsync(CancellationToken ct)
    {
        _log?.LogDebug("Configuring EZSP stack...");
        await SetConfigAsync(0x0C, 2, ct);
        await SetConfigAsync(0x0B, 5, ct);
        await SetConfigAsync(0x01, 64, ct);
        await SetConfigAsync(0x02, 16, ct);
        await SetConfigAsync(0x03, 20, ct);
        await SetConfigAsync(0x04, 32, ct);
        await SetConfigAsync(0x05, 16, ct);
        await SetConfigAsync(0x06, 8, ct);
        await SetConfigAsync(0x07, 16, ct);
        await SetConfigAsync(0x08, 8, ct);
        await SetConfigAsync(0x10, 30, ct);
        await SetConfigAsync(0x11, 32, ct);
        await SetConfigAsync(0x18, 7680, ct);
    }

    /// <summary>Write an EZSP configuration value.</summary>
    public async Task SetConfigAsync(byte configId, ushort value, CancellationToken ct = default)
    {
        // Value is written low byte first; for example 7680 (0x1E00) goes out as 0x00, 0x1E.
        var payload = new byte[] { configId, (byte)(value & 0xFF), (byte)(value >> 8) };
        var resp = await _ezsp.SendAsync(EzspCmd.SetConfigurationValue, payload,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false);
        if (resp.Parameters.Length > 0 && resp.Parameters[0] != 0)
            _log?.LogWarning("SetConfig(0x{Id:X2}={V}) returned status 0x{S:X2} — skipping (may be compile-time constant)",
                            configId, value, resp.Parameters[0]);
    }

    /// <summary>Read an EZSP configuration value.</summary>
    public async Task<ushort> GetConfigAsync(byte configId, CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.GetConfigurationValue, [configId],
            timeoutMs: 3000, ct: ct).ConfigureAwait(false);
        CheckStatus(resp, $"GetConfig(0x{configId:X2})");
        // The value follows the one-byte status.
        return EzspEncoding.ReadU16(resp.Parameters, 1);
    }

    /// <summary>Set an EZSP policy decision (e.g. allow join/key requests).</summary>
    public async Task SetPolicyAsync(byte policyId, byte decisionId, CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.SetPolicy,
            [policyId, decisionId], timeoutMs: 3000, ct: ct).ConfigureAwait(false);
        if (resp.Parameters.Length > 0 && resp.Parameters[0] != 0)
            _log?.LogWarning("SetPolicy(0x{P:X2}=0x{D:X2}) returned status 0x{S:X2}",
                policyId, decisionId, resp.Parameters[0]);
        else
            _log?.LogDebug("SetPolicy(0x{P:X2}=0x{D:X2}) OK", policyId, decisionId);
    }

    private async Task ConfigureTrustCenterPoliciesAsync(CancellationToken ct)
    {
        await SetPolicyAsync(0x05, 0x51, ct);
        await SetPolicyAsync(0x06, 0x60, ct);
        await SetPolicyAsync(0x00, 0x01, ct);
    }

    /// <summary>Send EZSP addEndpoint with the endpoint descriptor fields.</summary>
    public async Task AddEndpointAsync(byte endpoint, ushort profileId, ushort deviceId,
        byte deviceVersion = 0, ushort[]? inputClusters = null, ushort[]? outputClusters = null,
        CancellationToken ct = default)
    {
        inputClusters ??= [0x0000]; // Basic server
        outputClusters ??= [];

        // Fixed part: endpoint 1, profile 2, device ID 2, version 1 and two count bytes, 8 in all.
        var payload = new byte[8 + inputClusters.Length * 2 + outputClusters.Length * 2];
        int o = 0;
        payload[o++] = endpoint;
        EzspEncoding.WriteU16(payload, o, profileId); o += 2;
        EzspEncoding.WriteU16(payload, o, deviceId);  o += 2;
        payload[o++] = deviceVersion;
        // Counts are single bytes, so more than 255 clusters in a list would be cut off.
        payload[o++] = (byte)inputClusters.Length;
        payload[o++] = (byte)outputClusters.Length;
        foreach (var c in inputClusters) { EzspEncoding.WriteU16(payload, o, c); o += 2; }
        foreach (var c in outputClusters) { EzspEncoding.WriteU16(payload, o, c); o += 2; }

        var resp = await _ezsp.SendAsync(EzspCmd.AddEndpoint, payload,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false);
        if (resp.Parameters.Length > 0 && resp.Parameters[0] != 0)
            _log?.LogWarning("AddEndpoint({E}) returned 0x{S:X2} — skipping (endpoint may be pre-registered in firmware)",
                            endpoint, resp.Parameters[0]);
        else
            _log?.LogDebug("Endpoint {E} registered (profile=0x{P:X4})", endpoint, profileId);
    }

    /// <summary>
    /// networkInit → NETWORK_UP, fall back to form on failure.
    /// </summary>
    private async Task SetupNetworkAsync(EmberNetworkParameters networkParams, CancellationToken ct)
    {
        var networkUpTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before networkInit is sent so a NETWORK_UP that arrives
        // straight away is not missed.
        void OnStatus(object? s, StackStatusEventArgs e)
        {
            if (e.Status == EmberStatus.NetworkIsUp)
                networkUpTcs.TrySetResult(true);
            else if (e.Status == EmberStatus.NetworkIsDown || e.Status == EmberStatus.NotJoined)
                networkUpTcs.TrySetResult(false);
        }
        StackStatusChanged += OnStatus;
        try
        {
            // A 2-byte bitmask body is required for v13+; older builds accept a 1-byte body.
            int bodyLen = _ezsp.EzspVersion >= 13 ? 2 : 1;
            var initResp = await _ezsp.SendAsync(EzspCmd.NetworkInit,
                new byte[bodyLen], timeoutMs: 3000, ct: ct).ConfigureAwait(false);
            // An empty reply reads as 0x00 and so counts as a possibly-up network.
            var initStatus = (EmberStatus)(initResp.Parameters.Length > 0 ? initResp.Parameters[0] : (byte)0);
            _log?.LogDebug("NetworkInit response: 0x{V:X2} ({S})", (byte)initStatus, initStatus);

            // networkInit returns:
            //   0x00 SUCCESS / 0x0C NETWORK_UP — an existing network may come up; wait for it
            //   anything else — no usable network, form a new one
            byte s = (byte)initStatus;
            bool networkPossiblyUp = s == (byte)EmberStatus.Success
                                  || s == 0x0C;

            if (networkPossiblyUp)
            {
                _log?.LogInformation("NetworkInit=0x{V:X2} — possible existing network, waiting for NETWORK_UP...", s);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(10_000);
                bool restored;
                try   { restored = await networkUpTcs.Task.WaitAsync(timeout.Token); }
                catch (OperationCanceledException) { restored = false; }

                // Returning here skips forming, so the stored key and parameters in the NCP are
                // kept.
                if (restored) { _log?.LogInformation("Network restored from NCP flash."); return; }
                _log?.LogWarning("NETWORK_UP not received after networkInit=0x{V:X2} — will reform.", s);
            }
            else
            {
                _log?.LogInformation("No existing network (networkInit=0x{V:X2}), forming new...", s);
            }
        }
        finally { StackStatusChanged -= OnStatus; }

        // If the NCP is in a transient/wedged state (STATE_TRANSITION, JOINING, LEAVING),
        // any attempt to formNetwork with explicit parameters returns INVALID_CALL.
        // Force a clean state with leaveNetwork and wait briefly before proceeding.
        var state = await GetNetworkStatusAsync(ct);
        _log?.LogDebug("Network state before form: {S}", state);
        if (state != EmberNetworkStatus.NoNetwork)
        {
            _log?.LogDebug("NCP in {S} state — issuing leaveNetwork and waiting for NETWORK_DOWN.", state);
            await ForceLeaveAndWaitAsync(ct);
        }

        // Security state has to be set before formNetwork, since the form uses it.
        await SetSecurityStateAsync(ct);
        await FormNetworkAsync(networkParams, ct);
    }

    /// <summary>
    /// Fires leaveNetwork and waits (up to 5 s) for NETWORK_DOWN. Used when the NCP is
    /// wedged in STATE_TRANSITION / JOINING / LEAVING and formNetwork would return
    /// INVALID_CALL. leaveNetwork itself may return non-SUCCESS if the NCP was already
    /// idle — that's fine, the network-down event still tells us the state is safe.
    /// </summary>
    private async Task ForceLeaveAndWaitAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStatus(object? s, StackStatusEventArgs e)
        {
            if (e.Status == EmberStatus.NetworkIsDown || e.Status == EmberStatus.NotJoined)
                tcs.TrySetResult(true);
        }
        StackStatusChanged += OnStatus;
        try
        {
            try { await LeaveNetworkAsync(ct); }
            catch (Exception ex) { _log?.LogDebug("LeaveNetwork: {M}", ex.Message); }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(5_000);
            await tcs.Task.WaitAsync(timeout.Token);
            _log?.LogDebug("Network-down confirmed.");
        }
        catch (OperationCanceledException)
        {
            _log?.LogDebug("Timed out waiting for NETWORK_DOWN after leave.");
        }
        finally { StackStatusChanged -= OnStatus; }
    }

    /// <summary>
    /// Configures the initial security state for a Z3/Zigbee-Pro network.
    /// </summary>
    private async Task SetSecurityStateAsync(CancellationToken ct)
    {
        // Reuse the persisted key across restarts so paired devices keep working;
        // only mint a fresh random key the first time.
        _persistedNetworkKey ??= GenerateRandomKey();
        MarkDirty();

        var state = new EmberInitialSecurityState
        {
            Bitmask = EmberInitialSecurityBitmask.TrustCenterGlobalLinkKey
                    | EmberInitialSecurityBitmask.HavePreconfiguredKey
                    | EmberInitialSecurityBitmask.HaveNetworkKey,
            PreconfiguredKey = "ZigBeeAlliance09"u8.ToArray(), // the Zigbee 3.0 global trust-centre link key
            NetworkKey = (byte[])_persistedNetworkKey.Clone(),
            NetworkKeySequenceNumber = 0,
        };

        var resp = await _ezsp.SendAsync(EzspCmd.SetInitialSecurityState,
            state.Serialize(), timeoutMs: 3000, ct: ct).ConfigureAwait(false);

        if (resp.Parameters.Length > 0 && resp.Parameters[0] != 0)
        {
            var s = resp.Parameters[0];
            // This status throws because continuing would form a network with a security setup the
            // NCP rejected.
            if (s == 0x5C)
                throw new EmberZNetException(
                    "SetInitialSecurityState: SECURITY_CONFIGURATION_INVALID (0x5C)");

            _log?.LogWarning("SetInitialSecurityState returned 0x{S:X2} — continuing (may be already configured)", s);
        }
        else
        {
            _log?.LogDebug("Security state configured (Z3/ZigbeePro)");
        }
    }

    public async Task FormNetworkAsync(EmberNetworkParameters nwkParams, CancellationToken ct = default)
    {
        var payload = nwkParams.Serialize();
        CheckStatus(await _ezsp.SendAsync(EzspCmd.FormNetwork, payload,
            timeoutMs: 10_000, ct: ct).ConfigureAwait(false), "FormNetwork");

        _log?.LogInformation("Network formed on channel={C} PAN=0x{P:X4}",
            nwkParams.RadioChannel, nwkParams.PanId);
    }

    public async Task LeaveNetworkAsync(CancellationToken ct = default)
    {
        CheckStatus(await _ezsp.SendAsync(EzspCmd.LeaveNetwork,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false), "LeaveNetwork");
    }

    public async Task<EmberNetworkStatus> GetNetworkStatusAsync(CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.NetworkState, timeoutMs: 3000, ct: ct)
            .ConfigureAwait(false);
        return resp.Parameters.Length > 0
            ? (EmberNetworkStatus)(resp.Parameters[0] <= 4 ? resp.Parameters[0] : 0)
            : EmberNetworkStatus.NoNetwork;
    }

    public async Task PermitJoiningAsync(byte durationSeconds, CancellationToken ct = default)
    {
        byte[] payload = [durationSeconds];
        CheckStatus(await _ezsp.SendAsync(EzspCmd.PermitJoining, payload,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false), "PermitJoining");

        _log?.LogInformation(durationSeconds == 0 ? "Permit joining CLOSED" :
            "Permit joining OPEN for " + (durationSeconds == 255 ? "∞" : durationSeconds.ToString()) + "s");
    }

    /// <summary>
    /// Join window — opens the coordinator and all routers for <paramref name="durationSeconds"/>
    /// and closes it automatically when the time is up.
    /// </summary>
    public async Task OpenJoinWindowAsync(byte durationSeconds, CancellationToken ct = default)
    {
        // Trust-center policy: allow joins and rejoins for the duration of the window.
        await SetPolicyAsync(0x00, 0x03, ct).ConfigureAwait(false);

        CheckStatus(await _ezsp.SendAsync(EzspCmd.PermitJoining, [durationSeconds],
            timeoutMs: 3000, ct: ct).ConfigureAwait(false), "PermitJoining");

        // Broadcast Mgmt_Permit_Joining_req with the same duration so all routers open too.
        byte seq = NextZdoSeq();
        // Mgmt_Permit_Joining_req body: TSN, duration, then TC significance set to 1.
        byte[] mgmtPermit = [seq, durationSeconds, 0x01];
        await SendBroadcastAsync(BroadcastAllRouters, 0x00, 0x00, ZdoProfileId, 0x0036,
            mgmtPermit, 0x00, 0x00, ct).ConfigureAwait(false);

        _log?.LogInformation("Join window OPEN for {D}s (coordinator + all routers)", durationSeconds);

        // Replace any existing timer — one join window at a time on the mesh.
        var oldCts = Interlocked.Exchange(ref _joinWindowCts,
            CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct));
        oldCts?.Cancel();
        oldCts?.Dispose();
        // _joinWindowCts is read back after the swap, so a concurrent open in between can hand
        // this timer the newer window's token.
        var timerCt = _joinWindowCts!.Token;

        // Auto-close the window when it times out.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(
                    System.TimeSpan.FromSeconds(durationSeconds), timerCt)
                    .ConfigureAwait(false);
                await CloseJoinWindowAsync(timerCt).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { /* replaced by a newer window or shutdown */ }
            catch (System.Exception ex) { _log?.LogDebug("Join-window auto-close: {M}", ex.Message); }
        });
    }

    /// <summary>Close the join window on the coordinator and all routers.</summary>
    public async Task CloseJoinWindowAsync(CancellationToken ct = default)
    {
        // The status is not checked here, so closing goes on to the routers and the policy even if
        // the coordinator refuses.
        await _ezsp.SendAsync(EzspCmd.PermitJoining, [0x00], timeoutMs: 3000, ct: ct);

        byte[] mgmtPermit = [NextZdoSeq(), 0x00, 0x01];
        await SendBroadcastAsync(BroadcastAllRouters, 0x00, 0x00, ZdoProfileId, 0x0036,
            mgmtPermit, 0x00, 0x00, ct);

        await SetPolicyAsync(0x00, 0x01, ct);
        _log?.LogInformation("Join window CLOSED");
    }

    /// <summary>
    /// Read XNCP info (manufacturer ID + version) from the NCP firmware.
    /// Returns zeros when the NCP reports a failure or the call fails (standard NCP build).
    /// </summary>
    public async Task<(ushort ManufacturerId, ushort FirmwareVersion)> GetXncpInfoAsync(
        CancellationToken ct = default)
    {
        try
        {
            var resp = await _ezsp.SendAsync(EzspCmd.GetXncpInfo, timeoutMs: 3000, ct: ct)
                .ConfigureAwait(false);
            // Needs status 1, manufacturer ID 2 and version 2, which is 5 bytes.
            if (resp.Parameters.Length < 5) // status(1) + mfgId(2) + fwVer(2)
                return (0, 0);
            if (resp.Parameters[0] != 0)
                return (0, 0);
            return (EzspEncoding.ReadU16(resp.Parameters, 1), EzspEncoding.ReadU16(resp.Parameters, 3));
        }
        catch
        {
            return (0, 0);
        }
    }

    public async Task<ushort> GetNodeIdAsync(CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.GetNodeId, timeoutMs: 3000, ct: ct)
            .ConfigureAwait(false);
        return EzspEncoding.ReadU16(resp.Parameters, 0);
    }

    public async Task<ulong> GetEui64Async(CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.GetEui64, timeoutMs: 3000, ct: ct)
            .ConfigureAwait(false);
        return EzspEncoding.ReadU64(resp.Parameters, 0);
    }

    public async Task<EmberNetworkParameters> GetNetworkParametersAsync(CancellationToken ct = default)
    {
        var resp = await _ezsp.SendAsync(EzspCmd.GetNetworkParameters, timeoutMs: 3000, ct: ct)
            .ConfigureAwait(false);

        var p = resp.Parameters;
        if (p.Length < 14)
            throw new InvalidOperationException("GetNetworkParameters: short response");

        return new EmberNetworkParameters
        {
            ExtendedPanId  = p[2..10],
            PanId          = EzspEncoding.ReadU16(p, 10),
            RadioTxPower   = (sbyte)p[12],
            RadioChannel   = p[13]
        };
    }

    /// <summary>
    /// Send a unicast ZCL frame wrapped in an APS frame.
    /// </summary>
    public async Task<EmberStatus> SendUnicastAsync(
        ushort destination,
        byte sourceEndpoint,
        byte destEndpoint,
        ushort profileId,
        ushort clusterId,
        byte[] payload,
        byte sequence = 0,
        CancellationToken ct = default)
    {
        int payloadLen = payload.Length;
        // 15 bytes of header plus one length byte, then the payload.
        var apsFrame = new byte[16 + payloadLen];
        int i = 0;
        apsFrame[i++] = 0x00; // msgType = unicast
        EzspEncoding.WriteU16(apsFrame, i, destination); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, profileId); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, clusterId); i += 2;
        apsFrame[i++] = sourceEndpoint;
        apsFrame[i++] = destEndpoint;
        EzspEncoding.WriteU16(apsFrame, i, 0x0140); i += 2; // options: RETRY + HAS_DESTINATION_ENDPOINT
        EzspEncoding.WriteU16(apsFrame, i, 0); i += 2;       // groupId
        apsFrame[i++] = sequence;
        // A radius of 0 lets the stack use its default hop limit.
        apsFrame[i++] = 0x00; // radius
        apsFrame[i++] = (byte)payloadLen;
        Buffer.BlockCopy(payload, 0, apsFrame, i, payloadLen);

        var resp = await _ezsp.SendAsync(EzspCmd.SendUnicast, apsFrame,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false);

        var status = resp.Parameters.Length > 0
            ? (EmberStatus)resp.Parameters[0] : EmberStatus.InternalError;

        if (status != EmberStatus.Success)
            _log?.LogWarning("SendUnicast to 0x{D:X4} failed: {S}", destination, status);

        return status;
    }

    /// <summary>Send a broadcast ZCL frame.</summary>
    public async Task<EmberStatus> SendBroadcastAsync(
        ushort destination,
        byte sourceEndpoint,
        byte destEndpoint,
        ushort profileId,
        ushort clusterId,
        byte[] payload,
        byte sequence = 0,
        byte radius = 0,
        CancellationToken ct = default)
    {
        int payloadLen = payload.Length;
        var apsFrame = new byte[16 + payloadLen];
        int i = 0;
        // Unlike the unicast frame, this one starts with the destination and has no message-type
        // byte, so the length goes at offset 14.
        EzspEncoding.WriteU16(apsFrame, i, destination); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, profileId); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, clusterId); i += 2;
        apsFrame[i++] = sourceEndpoint;
        apsFrame[i++] = destEndpoint;
        EzspEncoding.WriteU16(apsFrame, i, 0x0000); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, 0); i += 2;
        apsFrame[i++] = sequence;
        apsFrame[i++] = radius;
        apsFrame[i++] = 0x00;
        // The length byte is written at i without advancing i, and the payload goes at i + 1.
        apsFrame[i + 0] = (byte)payloadLen;
        Buffer.BlockCopy(payload, 0, apsFrame, i + 1, payloadLen);

        var resp = await _ezsp.SendAsync(EzspCmd.SendBroadcast, apsFrame,
            timeoutMs: 3000, ct: ct).ConfigureAwait(false);

        return resp.Parameters.Length > 0
            ? (EmberStatus)resp.Parameters[0] : EmberStatus.InternalError;
    }

    private void OnIncomingMessage(IncomingMessageEventArgs e)
    {
        var now = DateTimeOffset.UtcNow;

        // Update sender's LastSeen / LastRssi / LastLqi from any incoming traffic.
        if (TryGetDeviceByNodeId(e.Sender, out var sender) && sender is not null)
        {
            sender.LastSeen = now;
            sender.LastRssi = e.Rssi;
            sender.LastLqi  = e.Lqi;
        }
        else if (!_interrogating.ContainsKey(e.Sender))
        {
            // Device we don't know — first-contact, kick off a fresh interrogation.
            _log?.LogInformation("First contact from 0x{N:X4} (unknown short address) — interrogating", e.Sender);
            _ = InterrogateNewDeviceAsync(e.Sender, _cts.Token);
        }

        // Resolve any pending ZDO request whose seq byte matches this response's TSN.
        // ZDO responses arrive on Profile=0 with bit 15 of the cluster set
        // (e.g. NwkAddrRsp 0x8000, ActiveEpRsp 0x8005, MgmtLqiRsp 0x8031).
        if (e.ProfileId == 0x0000 && (e.ClusterId & 0x8000) != 0)
        {
            // The first payload byte of a ZDO response is the TSN echoed from the request, which
            // SendZdoRequestAsync used as the key; an unmatched TSN is passed on to
            // MessageReceived without resolving anything.
            if (e.Payload.Length >= 1 && _pendingZdo.TryRemove(e.Payload[0], out var pending))
                pending.TrySetResult((e.ClusterId, e.Payload));
            MessageReceived?.Invoke(this, e);
            return;
        }

        // IAS Zone Enroll Request — respond with Zone Enroll Response
        if (e.ClusterId == 0x0500 && e.ProfileId != 0x0000)
        {
            var zclFrame = ZclFrame.Parse(e.Payload);
            // Zone Enroll Request is command 0x01 sent from the device to the coordinator.
            if (zclFrame?.FrameType == ZclFrameType.ClusterSpecific && zclFrame.Command == 0x01)
            {
                _log?.LogInformation("IAS Zone Enroll Request from 0x{N:X4} — responding", e.Sender);
                _ = HandleIasZoneEnrollAsync(e.Sender, e.SourceEndpoint);
            }
        }

        // ZCL Read Attributes Response — capture Basic cluster fields for vendor/model/SWBuild.
        if (e.ClusterId == 0x0000 && e.ProfileId != 0x0000 &&
            TryGetDeviceByNodeId(e.Sender, out var dev) && dev is not null)
        {
            var zcl = ZclFrame.Parse(e.Payload);
            if (zcl?.FrameType == ZclFrameType.ProfileWide && zcl.Command == 0x01)  // Read Attributes Response
            {
                var recs = ZclParser.ParseReadAttributeResponse(zcl.Payload);
                foreach (var r in recs)
                {
                    if (r.Status != 0 || r.Value is null) continue;
                    switch (r.AttributeId)
                    {
                        case 0x0004: dev.Manufacturer = r.Value.ToString() ?? string.Empty; break; // Manufacturer Name
                        case 0x0005: dev.Model        = r.Value.ToString() ?? string.Empty; break; // Model Identifier
                        case 0x0006: dev.DateCode     = r.Value.ToString() ?? string.Empty; break; // Date Code
                        // Power source is a one-byte enum, so the value is converted to a byte
                        // before it is named.
                        case 0x0007: dev.PowerSource  = ZclParser.PowerSourceName(Convert.ToByte(r.Value)); break;
                        case 0x4000: dev.SWBuild      = r.Value.ToString() ?? string.Empty; break; // SW Build ID
                    }
                }
                MarkDirty();
            }
        }

        // Configure Reporting Response (Cluster=any, ZCL profile, command 0x07) —
        // status byte=0 means device accepted all records; nonzero indicates refusal.
        if (e.ProfileId != 0x0000)
        {
            var zcl = ZclFrame.Parse(e.Payload);
            if (zcl != null && zcl.FrameType == ZclFrameType.ProfileWide && zcl.Command == 0x07)
            {
                // An empty payload is read as status 0 (success).
                byte status = zcl.Payload.Length > 0 ? zcl.Payload[0] : (byte)0x00;
                if (status == 0)
                    _log?.LogDebug("Configure Reporting OK from 0x{N:X4} {C}",
                        e.Sender, ZclParser.ClusterName(e.ClusterId));
                else
                    _log?.LogWarning("Configure Reporting from 0x{N:X4} {C} → status 0x{S:X2}",
                        e.Sender, ZclParser.ClusterName(e.ClusterId), status);
            }
        }

        // Resolve pending ZCL command responses (Default Response = cmd 0x0B, Write Attributes Response = cmd 0x04,
        // or any cluster-specific response).
        if (e.ProfileId != 0x0000)
        {
            var zcl = ZclFrame.Parse(e.Payload);
            if (zcl is { Direction: true })
            {
                bool isResponse = false;
                byte zclCmdId = zcl.Command;
                byte attrId   = 0xFF;

                // Default Response payload is command ID then status, so zclCmdId is replaced by
                // the echoed command and attrId carries the status.
                if (zcl.FrameType == ZclFrameType.ProfileWide && zcl.Command == 0x0B && zcl.Payload.Length >= 2)
                {
                    zclCmdId = zcl.Payload[0];
                    attrId   = zcl.Payload[1];
                    isResponse = true;
                }
                else if (zcl.FrameType == ZclFrameType.ProfileWide && zcl.Command == 0x04 && zcl.Payload.Length >= 1)
                {
                    attrId   = zcl.Payload[0]; // first record's status in the write response
                    isResponse = true;
                }
                else if (zcl.FrameType == ZclFrameType.ClusterSpecific && zcl.Payload.Length >= 1)
                {
                    attrId   = zcl.Payload[0]; // first payload byte of the cluster-specific response
                    isResponse = true;
                }

                // Responses are matched only by ZCL sequence byte, not by sender or cluster, so
                // with 256 sequence values a late reply from another device reusing the same byte
                // can complete the wrong waiter.
                if (isResponse && _pendingZclResponse.TryRemove(zcl.Sequence, out var respPend))
                    respPend.TrySetResult((zclCmdId, attrId, zcl.Payload));
            }
        }

        // Generic ZCL parse → update TrackedDevice.State for all known cluster families.
        if (TryGetDeviceByNodeId(e.Sender, out var tracked) && tracked is not null)
        {
            TrackState(tracked, e);
            // Per-device sensor convenience events.
            if (DeviceReported is not null)
            {
                foreach (var r in DeviceReports.Decode(tracked.Eui64, e, now))
                    Raise(DeviceReported, r, nameof(DeviceReported));
            }
        }

        MessageReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Parse common ZCL cluster attribute reports / read responses and stuff the
    /// values into the device's <see cref="ZigbeeDevice.State"/> dictionary, keyed
    /// "cluster_name.attr_name".
    /// </summary>
    private void TrackState(ZigbeeDevice dev, IncomingMessageEventArgs e)
    {
        if (e.ProfileId == 0x0000) return; // ZDO — handled separately

        var zcl = ZclFrame.Parse(e.Payload);
        if (zcl is null) return;

        var now = DateTimeOffset.UtcNow;
        var cluster = ZclParser.ClusterName(e.ClusterId);

        if (zcl.FrameType == ZclFrameType.ProfileWide &&
            (zcl.Command == 0x01 || zcl.Command == 0x0A))
        {
            var records = zcl.Command == 0x0A
                ? ZclParser.ParseAttributeReport(zcl.Payload)
                : ZclParser.ParseReadAttributeResponse(zcl.Payload);

            foreach (var r in records)
            {
                if (r.Status != 0 || r.Value is null) continue;
                Set(ZclParser.AttributeName(e.ClusterId, r.AttributeId),
                    ZclParser.FormatValue(e.ClusterId, r.AttributeId, r.DataType, r.Value),
                    r.Value, r.AttributeId);
            }
            return;
        }

        if (zcl.FrameType == ZclFrameType.ClusterSpecific &&
            e.ClusterId == 0x0500 && zcl.Command == 0x00 &&
            zcl.Payload.Length >= 2)
        {
            // Zone Status Change Notification (U16 zoneStatus + ...)
            ushort zs = (ushort)(zcl.Payload[0] | (zcl.Payload[1] << 8));
            Set("ZoneStatus", ZclParser.FormatZoneStatusFlags(zs), zs, 0x0002);
            return;
        }

        if (zcl.FrameType == ZclFrameType.ClusterSpecific && e.ClusterId == 0x0006)
        {
            // OnOff cluster commands sent by the device (physical switch, remote, etc.).
            string label = zcl.Command switch
            {
                0x00 => "OFF",
                0x01 => "ON",
                0x02 => "TOGGLE",
                _    => $"cmd=0x{zcl.Command:X2}"
            };
            Set("OnOff", label, label, 0);
        }

        void Set(string attrName, string value, object raw, ushort attrId = 0)
        {
            // Keys are the cluster name and attribute name, so a later report overwrites the
            // earlier value.
            dev.State[$"{cluster}.{attrName}"] = new DeviceStateValue
            {
                Value = value,
                Raw   = raw,
                ClusterId = e.ClusterId,
                AttributeId = attrId,
                UpdatedAt = now,
            };
            MarkDirty();
        }
    }

    public async Task StartEnergyScanAsync(
        uint channelMask = 0x07FFF800,
        byte scanDuration = 3,
        CancellationToken ct = default)
    {
        byte[] payload = new byte[6];
        payload[0] = 0x00; // scanType = ENERGY
        EzspEncoding.WriteU32(payload, 1, channelMask);
        payload[5] = scanDuration;

        CheckStatus(await _ezsp.SendAsync(EzspCmd.StartScan, payload,
            timeoutMs: 5000, ct: ct).ConfigureAwait(false), "StartScan");
    }

    // ── Diagnostics ────────────────────────────────────────────────────────

    /// <summary>
    /// Send an EZSP echo frame and confirm the adapter returns the same payload.
    /// Used as a heartbeat: if this works the EZSP transport is alive. It doesn't
    /// exercise the radio stack itself.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            byte[] data = [0xDE, 0xAD, 0xBE, 0xEF]; // arbitrary recognizable bytes
            var resp = await _ezsp.SendAsync(EzspCmd.Echo, data,
                timeoutMs: 3000, ct: ct).ConfigureAwait(false);
            // Only the echoed payload is checked; any difference counts as a dead link.
            return resp.Parameters.AsSpan().SequenceEqual(data);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Manually rebuild the cached cluster/endpoint map for a device — same as
    /// what runs automatically on join, but callable on demand.
    /// </summary>
    public Task ConfigureDeviceAsync(ushort nodeId, ulong eui64 = 0, CancellationToken ct = default)
    {
        if (eui64 != 0) RegisterDevice(nodeId, eui64);
        return InterrogateNewDeviceAsync(nodeId, ct);
    }

    /// <summary>
    /// Device Interview — walk Active_EP_rsp + Simple_Desc_req for every endpoint,
    /// read Basic cluster for Manufacturer/Model/SWBuild, bind critical clusters to
    /// the coordinator's EUI-64, configure attribute reporting, and detect controllable
    /// outputs (OnOff / Level / Color / WindowCovering / Lock / Thermostat / IAS Warning).
    /// Invoked automatically on join and first contact. Tries up to 4 times, waiting
    /// 1.5/10/15/20 s before each attempt so a device whose routing hasn't settled yet
    /// gets another chance.
    /// </summary>
    private const int InterviewMaxAttempts = 4;

    private async Task InterrogateNewDeviceAsync(ushort nodeId, CancellationToken ct = default)
    {
        // TryAdd is the guard that keeps a join and a first-contact message for the same node from
        // starting two interviews at once.
        if (!_interrogating.TryAdd(nodeId, 0)) return;

        try
        {
            for (int attempt = 1; attempt <= InterviewMaxAttempts; attempt++)
            {
                try
                {
                    // Settle delay: first attempt quick (just give radio a second), subsequent
                    // attempts back off so a device that was briefly unreachable after join
                    // has time to re-route before we probe it again.
                    var settle = attempt == 1 ? System.TimeSpan.FromSeconds(1.5)
                                              : System.TimeSpan.FromSeconds(5 * attempt);
                    await System.Threading.Tasks.Task.Delay(settle, ct).ConfigureAwait(false);

                    // Step 1: discover active endpoints via ZDO Active_EP_req (0x0005)
                    var activeEndpoints = await DiscoverActiveEndpointsAsync(nodeId, ct).ConfigureAwait(false);

                    if (activeEndpoints is null || activeEndpoints.Length == 0)
                    {
                        _log?.LogDebug("Interrogate 0x{N:X4}: no Active_EP_rsp (attempt {A}/{M})",
                            nodeId, attempt, InterviewMaxAttempts);
                        continue;
                    }

                    _log?.LogInformation("Device 0x{N:X4} exposes endpoint(s) {E}",
                        nodeId, string.Join(",", activeEndpoints));

                    // Step 2 + 3: for each endpoint, Simple_Desc_req then auto-bind + reporting.
                    await ConfigureEndpointsAsync(nodeId, activeEndpoints, ct).ConfigureAwait(false);
                    // Returning here skips the failure warning; the finally still frees the node
                    // for a later interview.
                    return; // success — interview done
                }
                catch (System.OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    _log?.LogDebug("Interrogation attempt {A} for 0x{N:X4}: {M}", attempt, nodeId, ex.Message);
                }
            }

            _log?.LogWarning(
                "Interrogation of 0x{N:X4} did not complete after {M} attempts — device may be sleepy/unreachable",
                nodeId, InterviewMaxAttempts);
        }
        finally
        {
            // Always removed, even on cancellation, so a later first-contact message can start a
            // new interview.
            _interrogating.TryRemove(nodeId, out _);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  Core ZCL/ZDO sending primitives
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Interview each endpoint: read its Simple Descriptor and Basic cluster,
    /// run the standard interview reads, write the IAS CIE address, bind reportable
    /// clusters to the coordinator's EUI-64, configure reporting and record the
    /// controllable outputs.
    /// </summary>
    private async Task ConfigureEndpointsAsync(ushort nodeId, byte[] endpoints, CancellationToken ct = default)
    {
        // Use the tracked device's EUI-64 when known; otherwise ask the device and register it.
        TryGetDeviceByNodeId(nodeId, out var trackedDev);
        ulong deviceEui64 = trackedDev?.Eui64 ?? 0;
        if (deviceEui64 == 0)
        {
            deviceEui64 = await DiscoverEui64Async(nodeId, ct).ConfigureAwait(false);
            if (deviceEui64 != 0) trackedDev = RegisterDevice(nodeId, deviceEui64);
        }
        // Endpoint descriptors and outputs accumulate across endpoints and get a single
        // persist + event at the end of the run.
        var endpointInfos = new List<EndpointInfo>();

        foreach (byte ep in endpoints)
        {
            // Read Simple Descriptor for this endpoint
            var desc = await GetSimpleDescriptorAsync(nodeId, ep, ct: ct).ConfigureAwait(false);
            // Without a descriptor the endpoint is assumed to be Home Automation with the
            // coordinator's own cluster list, so every read, bind and reporting step below is
            // still tried.
            ushort epProfile = desc?.ProfileId ?? 0x0104;
            var inputClusters = desc?.InClusters ?? CoordinatorInputClusters;

            if (desc is not null)
                endpointInfos.Add(new EndpointInfo(ep, desc.ProfileId, desc.DeviceId, desc.InClusters, desc.OutClusters));

            // Read Basic cluster (0000) to get manufacturer/model/sw build
            if (inputClusters.Contains((ushort)0x0000))
            {
                try
                {
                    await SendZclReadAttributesAsync(nodeId, ep, epProfile, 0x0000,
                        [0x0004, 0x0005, 0x0006, 0x0007, 0x4000], ct).ConfigureAwait(false);
                }
                catch { /* best-effort */ }
            }

            // Stateful per-cluster interview reads — pulls current values once on join so
            // state is known before the first report arrives. One Read Attributes per cluster,
            // responses drain into TrackState along with everything else.
            foreach (var (cid, attrs) in InterviewReads)
            {
                if (!inputClusters.Contains(cid)) continue;
                try
                {
                    await SendZclReadAttributesAsync(nodeId, ep, epProfile, cid, attrs, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log?.LogDebug("Interview read 0x{C:X4} on 0x{N:X4} ep{E}: {M}", cid, nodeId, ep, ex.Message);
                }
            }

            // IAS Zone (0x0500): write our EUI-64 as the IAS CIE address (attr 0x0010)
            if (inputClusters.Contains((ushort)0x0500) && this.Eui64 != 0)
            {
                // BitConverter gives host byte order, little-endian on the usual platforms, which
                // is the order ZCL expects for an IEEE address.
                byte[] ecPayload = BitConverter.GetBytes(this.Eui64); // our EUI-64
                try
                {
                    await SendZclWriteAttributesAsync(nodeId, ep, epProfile, 0x0500, [((ushort)0x0010, (byte)0xF0, ecPayload)], ct).ConfigureAwait(false);
                }
                catch { /* best-effort */ }
            }

            // Bind reportable input clusters to the coordinator and configure reporting
            foreach (var cid in BindClusters)
            {
                if (!inputClusters.Contains(cid)) continue;
                if (deviceEui64 != 0)
                {
                    try { await SendZdoBindAsync(nodeId, deviceEui64, ep, cid, ct).ConfigureAwait(false); }
                    catch { /* best-effort */ }
                }
                // Reporting config: find the matching entry (if any)
                var reportCfg = Array.Find(CommonReportings, r => r.ClusterId == cid).Records;
                if (reportCfg is not null)
                {
                    try { await SendZclConfigureReportingAsync(nodeId, ep, epProfile, cid, reportCfg, ct).ConfigureAwait(false); }
                    catch { /* device may not implement; ignore errors */ }
                }
            }

            // Step 4: detect controllable outputs.
            // Accumulate into the tracked device's output list (dedup by endpoint,
            // replacing any stale entries). Untracked devices get no outputs recorded.
            var classified = ClassifyControllableClusters(ep, inputClusters);
            if (trackedDev is not null)
            {
                // Old outputs for this endpoint are dropped first so that a second interview does
                // not leave duplicates.
                trackedDev.ControllableOutputs.RemoveAll(o => o.EndpointId == ep);
                trackedDev.ControllableOutputs.AddRange(classified);
                if (classified.Count > 0)
                {
                    _log?.LogInformation(
                        "Device 0x{N:X4} ep{E}: {C} controllable output(s): {O}",
                        nodeId, ep, classified.Count,
                        string.Join(", ", classified.Select(o => o.Type)));
                    MarkDirty();
                }
            }
        }

        // Single interview-complete event for tracked devices (consumers can diff
        // ControllableOutputs against a prior snapshot).
        if (trackedDev is not null)
        {
            if (endpointInfos.Count > 0)
            {
                trackedDev.Endpoints = endpointInfos;
                MarkDirty();
            }
            Raise(DeviceInterviewed, new DeviceInterviewedEventArgs
            {
                Eui64 = trackedDev.Eui64,
                NodeId = nodeId,
                Endpoints = trackedDev.Endpoints.ToArray(),
                Outputs = trackedDev.ControllableOutputs.ToArray(),
                Manufacturer = trackedDev.Manufacturer,
                Model = trackedDev.Model,
            }, nameof(DeviceInterviewed));
        }
    }

    /// <summary>Discover a device's 64-bit IEEE address via ZDO IEEE_addr_req (0x0001).</summary>
    private async Task<ulong> DiscoverEui64Async(ushort nodeId, CancellationToken ct = default)
    {
        // Body: NWK_addr_of_interest(2) + RequestType(1, 0=single) + StartIndex(1=0)
        byte[] body = [0, 0, 0, 0];
        EzspEncoding.WriteU16(body, 0, nodeId);
        var resp = await SendZdoRequestAsync(nodeId, 0x0001, body, timeoutMs: 5000, ct: ct);
        if (resp is null) return 0;
        byte[] p = resp.Value.Payload;

        // Response payload: TSN(1) + Status(1) + IEEEAddr(8) + NWKAddr(2) + [child data...]
        if (p.Length < 10 || p[1] != 0) return 0;
        return EzspEncoding.ReadU64(p, 2);
    }

    private async Task<(ushort ClusterId, byte[] Payload)?> SendZdoRequestAsync(ushort nodeId, ushort requestClusterId,
        byte[] body, int timeoutMs = 5000, CancellationToken ct = default)
    {
        byte seq = NextZdoSeq();
        var req = new byte[1 + body.Length];
        req[0] = seq;
        Buffer.BlockCopy(body, 0, req, 1, body.Length);

        var tcs = new TaskCompletionSource<(ushort, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending entry is registered before the send so a response that arrives before
        // SendUnicastAsync returns still finds it; the finally always removes it, so timed-out or
        // failed requests never leak entries.
        _pendingZdo[seq] = tcs;
        try
        {
            var txStatus = await SendUnicastAsync(nodeId, 0, 0, 0x0000, requestClusterId, req,
                ct: ct).ConfigureAwait(false);
            if (txStatus != EmberStatus.Success) return null;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeoutMs);
            return await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return null; }
        finally { _pendingZdo.TryRemove(seq, out _); }
    }

    /// <summary>ZDO Active_EP_req (0x0005) — returns the device's actual endpoint numbers (NOT 1..N).</summary>
    private async Task<byte[]?> DiscoverActiveEndpointsAsync(ushort nodeId, CancellationToken ct = default)
    {
        byte[] body = [0, 0];
        EzspEncoding.WriteU16(body, 0, nodeId);
        var resp = await SendZdoRequestAsync(nodeId, 0x0005, body, timeoutMs: 5000, ct: ct);
        if (resp is null) return null;
        byte[] p = resp.Value.Payload;

        // Response payload: TSN(1) + Status(1) + NWKAddrOfInterest(2) + AEPCount(1) + AEP list(n)
        if (p.Length < 5 || p[1] != 0) return null;
        // The endpoint count comes from the device and is checked against the real payload length
        // before slicing.
        int count = p[4];
        if (p.Length < 5 + count) return null;
        return p[5..(5 + count)];
    }

    /// <summary>Simple Descriptor request for a single endpoint (ClusterID 0x0004).</summary>
    private async Task<SimpleDescriptor?> GetSimpleDescriptorAsync(ushort nodeId, byte endpoint, CancellationToken ct = default)
    {
        byte[] body = [0, 0, endpoint];
        EzspEncoding.WriteU16(body, 0, nodeId);
        var resp = await SendZdoRequestAsync(nodeId, 0x0004, body, timeoutMs: 5000, ct: ct);
        if (resp is null) return null;
        return ParseSimpleDescriptor(resp.Value.Payload);
    }

    /// <summary>Parse a ZDO Simple_Desc_rsp.</summary>
    internal static SimpleDescriptor? ParseSimpleDescriptor(byte[] p)
    {
        // Response payload: TSN(1) + Status(1) + NWKAddrOfInterest(2) + SimpleDescLen(1) + Endpoint(1) + AppProfile(2)
        //                   + AppDeviceID(2) + DeviceVersion(1) + AppInClusterCount(1) + In0..Inn(2n)
        //                   + AppOutClusterCount(1) + Out0..Outn(2n)
        if (p.Length < 12 || p[1] != 0) return null; // status != success

        int off = 2 /* TSN + Status */;
        off += 2 /* NWK addr of nwk_addr_of_interest */;
        off += 1 /* Simple desc length */;
        byte epNum = p[off++];
        ushort profile = EzspEncoding.ReadU16(p, off); off += 2;
        ushort deviceId = EzspEncoding.ReadU16(p, off); off += 2;
        off += 1 /* device version */;

        int inCount = p[off++];
        // The extra byte reserves room for the output-cluster count that is read next.
        if (p.Length < off + inCount * 2 + 1) return null;
        var inClusters = new ushort[inCount];
        for (int i = 0; i < inCount; i++) { inClusters[i] = EzspEncoding.ReadU16(p, off); off += 2; }

        int outCount = p[off++];
        if (p.Length < off + outCount * 2) return null;
        var outClusters = new ushort[outCount];
        for (int i = 0; i < outCount; i++) { outClusters[i] = EzspEncoding.ReadU16(p, off); off += 2; }

        return new SimpleDescriptor
        {
            Endpoint = epNum,
            ProfileId = profile,
            DeviceId = deviceId,
            InClusters = inClusters,
            OutClusters = outClusters,
        };
    }

    // ── ZDO Bind_req (cluster 0x0021) ────────────────
    private async Task<bool> SendZdoBindAsync(
        ushort nodeId,
        ulong deviceEui64,
        byte deviceEndpoint,
        ushort clusterId,
        CancellationToken ct = default)
    {
        // Without the device's EUI-64 the bind request would have no source address.
        if (deviceEui64 == 0) return false;

        // Bind_req payload: SrcAddress(8) + SrcEndpoint(1) + ClusterId(2)
        // + DstAddrMode(1) + DstIeeeAddr(8) + DstEndpoint(1)
        byte[] body = new byte[21];
        int o = 0;
        Buffer.BlockCopy(BitConverter.GetBytes(deviceEui64), 0, body, o, 8); o += 8;
        body[o++] = deviceEndpoint;                        // device's endpoint
        EzspEncoding.WriteU16(body, o, clusterId); o += 2;
        body[o++] = 0x03;                                  // dst addr mode: IEEE unicast + endpoint
        // Binding targets the coordinator's EUI-64, so this must run after StartAsync has set
        // Eui64; while it is still 0 the bind is sent with an all-zero destination.
        Buffer.BlockCopy(BitConverter.GetBytes(Eui64), 0, body, o, 8); o += 8; // coordinator's IEEE
        body[o] = 0x01;                                    // dst endpoint (coordinator's ep01)

        var resp = await SendZdoRequestAsync(nodeId, 0x0021, body, timeoutMs: 5000, ct: ct);
        if (resp is { Payload.Length: >= 2 })
        {
            byte zdoStatus = resp.Value.Payload[1];
            if (zdoStatus == 0)
            {
                _log?.LogDebug("Bind 0x{N:X4} ep{E} cluster 0x{C:X4} → OK",
                    nodeId, deviceEndpoint, clusterId);
                return true;
            }
            _log?.LogWarning("Bind 0x{N:X4} ep{E} cluster 0x{C:X4} → status 0x{S:X2}",
                nodeId, deviceEndpoint, clusterId, zdoStatus);
            return false;
        }
        _log?.LogDebug("Bind 0x{N:X4} ep{E} cluster 0x{C:X4} → no response", nodeId, deviceEndpoint, clusterId);
        return false;
    }

    /// <summary>IAS Zone devices send a Zone Enroll Request after joining; answer it with
    /// a Zone Enroll Response carrying a fresh zone ID so the device starts reporting events.</summary>
    private async Task HandleIasZoneEnrollAsync(ushort nodeId, byte endpoint)
    {
        try
        {
            // Zone IDs wrap at 256 and are never reused on purpose, so after 256 enrolments they
            // repeat.
            byte zoneId = NextZoneId();
            // 0x01 is a cluster-specific client-to-server frame; after the sequence byte come
            // command 0x00 Zone Enroll Response, enroll response code 0x00, then the zone ID.
            byte[] enrollRsp = [0x01, NextZclSeq(), 0x00, 0x00, zoneId];
            await SendUnicastAsync(nodeId, 1, endpoint, 0x0104, 0x0500, enrollRsp).ConfigureAwait(false);
            _log?.LogInformation("Zone Enroll Response → 0x{N:X4} zoneId={Z}", nodeId, zoneId);
        }
        catch (Exception ex) { _log?.LogDebug("Zone enroll response to 0x{N:X4}: {M}", nodeId, ex.Message); }
    }

    // ── ZCL read-attributes ────────────────────────────────────────
    public async Task SendZclReadAttributesAsync(ushort nodeId, byte destEndpoint,
        ushort profileId, ushort clusterId, ushort[] attributeIds, CancellationToken ct = default)
    {
        byte[] payload = new byte[3 + attributeIds.Length * 2];
        payload[0] = 0x00; // frame control: global cmds
        payload[1] = NextZclSeq();
        payload[2] = 0x00; // cmd = Read Attributes

        for (int i = 0; i < attributeIds.Length; i++)
        {
            payload[3 + i * 2]     = (byte)(attributeIds[i] & 0xFF);
            payload[3 + i * 2 + 1] = (byte)(attributeIds[i] >> 8);
        }

        await SendUnicastAsync(nodeId, 1, destEndpoint, profileId, clusterId, payload,
            ct: ct).ConfigureAwait(false);
    }

    // ── ZCL write-attributes ────────────────────────────────────────
    /// <summary>
    /// Build and send a ZCL Write Attributes (ZCL 5.1.3.2) command via APS unicast.
    /// Each entry supplies (attrId, zclDataType, value-bytes).
    /// </summary>
    public async Task SendZclWriteAttributesAsync(
        ushort nodeId, byte destEndpoint, ushort profileId, ushort clusterId,
        ValueTuple<ushort, byte, byte[]>[] attributes, CancellationToken ct = default)
    {
        // Compute exact payload length: ZCL header (3 bytes) + per-attribute (2 + 1 + n)
        int entriesLen = attributes.Sum(a => 3 + a.Item3.Length);
        // For example one 8-byte EUI-64 record needs 3 + 2 + 1 + 8 = 14 bytes.
        byte[] payload = new byte[3 + entriesLen];
        payload[0] = 0x00; // frame control: standard, Coordinator→Device
        payload[1] = NextZclSeq();
        payload[2] = 0x02; // cmd = Write Attributes

        int o = 3;
        foreach (var (attrId, dataType, bytes) in attributes)
        {
            EzspEncoding.WriteU16(payload, o, attrId); o += 2;
            payload[o++] = dataType;
            Buffer.BlockCopy(bytes, 0, payload, o, bytes.Length); o += bytes.Length;
        }

        await SendUnicastAsync(nodeId, 1, destEndpoint, profileId, clusterId, payload,
            ct: ct).ConfigureAwait(false);
    }

    /// <summary>Send a ZCL Configure Reporting command (cmd 0x06) for one or more attributes.
    /// Each <see cref="ZclReportConfig"/> specifies the attribute ID, data type, intervals, and
    /// optional reportable change. The device's response is logged when it arrives.</summary>
    public async Task SendZclConfigureReportingAsync(ushort nodeId, byte destEndpoint,
        ushort profileId, ushort clusterId, ZclReportConfig[] records, CancellationToken ct = default)
    {
        static int RecordSize(ZclReportConfig r)
            => 8 + (r.ReportableChange?.Length ?? 0);  // 1+2+1+2+2 + change

        int total = records.Sum(RecordSize);
        byte[] payload = new byte[3 + total];
        payload[0] = 0x00;
        payload[1] = NextZclSeq();
        payload[2] = 0x06; // cmd = Configure Reporting

        int o = 3;
        foreach (var r in records)
        {
            payload[o++] = 0x00; // direction = attribute reporting (not binding entries)
            EzspEncoding.WriteU16(payload, o, r.AttrId); o += 2;
            payload[o++] = r.DataType;
            EzspEncoding.WriteU16(payload, o, r.MinInterval); o += 2;
            EzspEncoding.WriteU16(payload, o, r.MaxInterval); o += 2;
            if (r.ReportableChange is { Length: > 0 } change)
            {
                Buffer.BlockCopy(change, 0, payload, o, change.Length);
                o += change.Length;
            }
        }

        await SendUnicastAsync(nodeId, 1, destEndpoint, profileId, clusterId, payload,
            ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a generic ZCL cluster-specific command and OPTIONALLY wait for the device's
    /// Default Response (cmd 0x0B) — returns the ZclStatus. Non-zero = device rejected the command.
    /// </summary>
    private async Task<ZclStatus> SendZclCommandAsync(ushort nodeId, byte destEndpoint, ushort clusterId,
        byte commandId, byte[] payload, bool awaitResponse = true, CancellationToken ct = default)
    {
        byte seq = NextZclSeq();
        // 0x01 marks a cluster-specific frame sent client to server; 0x11 also sets the
        // disable-default-response bit, so no reply is awaited.
        byte fcByte = (byte)(awaitResponse ? 1 : 0x11); // bit 4 set = disable default response
        var zclPayload = new byte[3 + payload.Length];
        zclPayload[0] = fcByte;
        zclPayload[1] = seq;
        zclPayload[2] = commandId;
        Buffer.BlockCopy(payload, 0, zclPayload, 3, payload.Length);

        TaskCompletionSource<(byte ZclCmdId, byte AttrId, byte[] Data)>? tcs = null;
        if (awaitResponse)
        {
            tcs = new TaskCompletionSource<(byte, byte, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingZclResponse[seq] = tcs;
        }

        if (await SendUnicastAsync(nodeId, 1, destEndpoint, 0x0104, clusterId, zclPayload,
            ct: ct).ConfigureAwait(false) != EmberStatus.Success)
        {
            // The waiter is removed on a failed send so the sequence slot is not left holding a
            // task nobody awaits.
            if (tcs != null) _pendingZclResponse.TryRemove(seq, out _);
            return ZclStatus.NoRoute;
        }

        if (!awaitResponse || tcs is null) return ZclStatus.Success;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(5000);
        try
        {
            var resp = await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(false);
            // For a Default Response this is the status byte that follows the echoed command ID;
            // for a Write Attributes Response or a cluster-specific reply it is the first payload
            // byte.
            return (ZclStatus)resp.AttrId;
        }
        catch (OperationCanceledException)
        {
            // Removed on timeout for the same reason; a reply arriving afterwards finds no entry
            // and is ignored.
            _pendingZclResponse.TryRemove(seq, out _);
            return ZclStatus.NoResponse;
        }
    }

    // ── Group send helper ──────────────────────────────────────

    /// <summary>Send a cluster-specific ZCL command to a group (multicast, no default response).</summary>
    private async Task SendGroupCommandAsync(ushort groupId, ushort clusterId, byte commandId,
        byte[] payload, CancellationToken ct = default)
    {
        byte seq = NextZclSeq();
        var zclPayload = new byte[3 + payload.Length];
        zclPayload[0] = 0x11; // cluster-specific, disable default response
        zclPayload[1] = seq;
        zclPayload[2] = commandId;
        Buffer.BlockCopy(payload, 0, zclPayload, 3, payload.Length);

        int payloadLen = zclPayload.Length;
        // 11 bytes of APS frame, then hops, nonmember radius, tag and length, then the payload.
        var apsFrame = new byte[15 + payloadLen];
        int i = 0;
        // The multicast EZSP command takes no message type or destination; the group ID in the
        // APS frame addresses it.
        EzspEncoding.WriteU16(apsFrame, i, 0x0104); i += 2;
        EzspEncoding.WriteU16(apsFrame, i, clusterId); i += 2;
        apsFrame[i++] = 0x01; // source endpoint
        apsFrame[i++] = 0xFF; // destination endpoint: all
        EzspEncoding.WriteU16(apsFrame, i, 0); i += 2;       // options
        EzspEncoding.WriteU16(apsFrame, i, groupId); i += 2; // groupId
        apsFrame[i++] = 0x00; // sequence
        apsFrame[i++] = 0x00; // hops: the stack's default
        apsFrame[i++] = 0x07; // nonmember radius: 7 and above is unlimited
        apsFrame[i++] = 0x00; // message tag
        apsFrame[i++] = (byte)payloadLen;
        Buffer.BlockCopy(zclPayload, 0, apsFrame, i, payloadLen);

        var resp = await _ezsp.SendAsync(EzspCmd.SendMulticast, apsFrame,
            timeoutMs: 3000, ct: ct);

        var status = resp.Parameters.Length > 0
            ? (EmberStatus)resp.Parameters[0] : EmberStatus.InternalError;

        if (status != EmberStatus.Success)
            _log?.LogWarning("SendGroupCommand group=0x{G:X4} cluster=0x{C:X4}: {S}", groupId, clusterId, status);
    }

    /// <summary>Write a single attribute and wait for the Write Attributes Response —
    /// returns the status of the record.</summary>
    private async Task<ZclStatus> SendZclWriteAttributeTrackedAsync(ushort nodeId, byte destEndpoint,
        ushort clusterId, ushort attrId, byte dataType, byte[] value, CancellationToken ct = default)
    {
        byte seq = NextZclSeq();
        int recordLen = 3 + value.Length;
        var payload = new byte[3 + recordLen];
        payload[0] = 0x00; // frame control: global cmds
        payload[1] = seq;
        payload[2] = 0x02; // cmd = Write Attributes
        EzspEncoding.WriteU16(payload, 3, attrId);
        payload[5] = dataType;
        Buffer.BlockCopy(value, 0, payload, 6, value.Length);

        var tcs = new TaskCompletionSource<(byte, byte, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingZclResponse[seq] = tcs;

        if (await SendUnicastAsync(nodeId, 1, destEndpoint, 0x0104, clusterId, payload,
            ct: ct) != EmberStatus.Success)
        {
            _pendingZclResponse.TryRemove(seq, out _);
            return ZclStatus.NoRoute;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(5000);
        try
        {
            var resp = await tcs.Task.WaitAsync(linked.Token);
            return (ZclStatus)resp.Item2;
        }
        catch (OperationCanceledException)
        {
            _pendingZclResponse.TryRemove(seq, out _);
            return ZclStatus.NoResponse;
        }
    }

    /// <summary>Common cluster→output-type classification — shared across endpoints.</summary>
    private static List<ControllableOutput> ClassifyControllableClusters(byte endpoint, ushort[] serverClusters)
    {
        var outputs = new List<ControllableOutput>();
        foreach (var cid in serverClusters)
        {
            switch (cid)
            {
                case 0x0006: // OnOff
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.OnOff,
                        OutputCapabilities.On | OutputCapabilities.Off |
                        OutputCapabilities.Toggle | OutputCapabilities.Pulse));
                    break;
                case 0x0008: // Level Control
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.Level,
                        OutputCapabilities.Level | OutputCapabilities.LevelWithOnOff));
                    break;
                case 0x0300: // Color Control
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.ColorRgb,
                        OutputCapabilities.ColorTemp | OutputCapabilities.HueSaturation));
                    break;
                case 0x0102: // Window Covering
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.WindowCovering,
                        OutputCapabilities.Open | OutputCapabilities.Close |
                        OutputCapabilities.Stop | OutputCapabilities.GoToPosition));
                    break;
                case 0x0101: // Door Lock
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.Lock,
                        OutputCapabilities.Lock | OutputCapabilities.Unlock));
                    break;
                case 0x0201: // Thermostat
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.Thermostat,
                        OutputCapabilities.Setpoint));
                    break;
                case 0x0502: // IAS WD (siren / strobe)
                    outputs.Add(new ControllableOutput(endpoint, cid, OutputType.IasWarning,
                        OutputCapabilities.Warning));
                    break;
            }
        }
        return outputs;
    }

    // ── High-level controls ─────────────────────────────────

    /// <summary>Parse a hex EUI-64 string into a ulong. Accepts "0x" prefix or bare hex.</summary>
    private static bool TryParseEui64(string s, out ulong result)
    {
        result = 0UL;
        if (string.IsNullOrEmpty(s)) return false;
        var hex = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s;
        return ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out result);
    }

    /// <summary>Resolve an EUI64-hex identifier to (device, nodeId). Returns false
    /// with non-null `device` if the EUI is known but currently has no live NodeId.</summary>
    private bool TryResolveDevice(string eui64Hex, out ZigbeeDevice? device, out ushort nodeId)
    {
        device = null;
        nodeId = 0;
        if (!TryParseEui64(eui64Hex, out var key)) return false;
        // The method returns false both for an unknown EUI and for a known device with no short
        // address; callers tell them apart by whether device is null.
        if (!_devices.TryGetValue(key, out device) || device is null) return false;
        nodeId = device.NodeId;
        // A restored device whose short address was 0 counts as unresolved, so commands return
        // NotFound instead of going to address 0.
        return nodeId != 0;
    }

    /// <summary>Format an EUI64 as the canonical `0x…` hex string used by the UI.</summary>
    private static string FormatEui64(ulong eui64) => $"0x{eui64:X16}";

    public IReadOnlyList<ControllableOutput> GetControllableOutputs(string eui64)
    {
        if (!TryParseEui64(eui64, out var key)) return Array.Empty<ControllableOutput>();
        return _devices.TryGetValue(key, out var dev) && dev is not null
            ? dev.ControllableOutputs : Array.Empty<ControllableOutput>();
    }

    /// <summary>Turn OnOff cluster on or off on a device's controllable output.</summary>
    public Task<ZclStatus> SetOnOffAsync(string eui64, byte endpoint, bool on, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        return SendZclCommandAsync(nodeId, endpoint, 0x0006,
            (byte)(on ? 0x01 : 0x00), Array.Empty<byte>(), ct: ct);
    }

    public Task<ZclStatus> ToggleAsync(string eui64, byte endpoint, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        return SendZclCommandAsync(nodeId, endpoint, 0x0006, 0x02, Array.Empty<byte>(), ct: ct);
    }

    public async Task<ZclStatus> PulseAsync(string eui64, byte endpoint, int durationMs = 500, CancellationToken ct = default)
    {
        var status = await SetOnOffAsync(eui64, endpoint, true, ct).ConfigureAwait(false);
        if (status != ZclStatus.Success) return status;
        try { await Task.Delay(durationMs, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* still try the off path so we don't leave the device on */ }
        // The off command ignores the caller's token, so a pulse cancelled during its delay still
        // switches the output back off.
        return await SetOnOffAsync(eui64, endpoint, false, CancellationToken.None).ConfigureAwait(false);
    }

    public Task<ZclStatus> SetLevelAsync(string eui64, byte endpoint, byte level,
        ushort transitionTimeDs = 0, bool withOnOff = true, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        // Transition time is in tenths of a second and little-endian; for example 15 (1.5 s) is
        // sent as 0x0F 0x00.
        var payload = new byte[] { level, (byte)(transitionTimeDs & 0xFF), (byte)(transitionTimeDs >> 8) };
        var cmd = withOnOff ? (byte)0x04 /* moveToLevelWithOnOff */ : (byte)0x00 /* moveToLevel */;
        return SendZclCommandAsync(nodeId, endpoint, 0x0008, cmd, payload, ct: ct);
    }

    /// <summary>Color Control 0x0300 moveToColorTemperature 0x0A. mireds = 1,000,000/Kelvin.
    /// Transition time is in 1/10 second — same wire convention as Level Control.</summary>
    public Task<ZclStatus> SetColorTemperatureAsync(string eui64, byte endpoint, ushort mireds,
        ushort transitionTimeDs = 0, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        var payload = new byte[4];
        EzspEncoding.WriteU16(payload, 0, mireds);
        EzspEncoding.WriteU16(payload, 2, transitionTimeDs);
        return SendZclCommandAsync(nodeId, endpoint, 0x0300, 0x0A, payload, ct: ct);
    }

    /// <summary>Color Control 0x0300 moveToHueAndSaturation 0x06. Hue and saturation are
    /// 0..254 each. Transition time is in 1/10 second matching the rest of the Color Control cluster.</summary>
    public Task<ZclStatus> SetColorAsync(string eui64, byte endpoint, byte hue, byte saturation,
        ushort transitionTimeDs = 0, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        var payload = new byte[] { hue, saturation,
            (byte)(transitionTimeDs & 0xFF), (byte)(transitionTimeDs >> 8) };
        return SendZclCommandAsync(nodeId, endpoint, 0x0300, 0x06, payload, ct: ct);
    }

    public async Task<ZclStatus> MoveWindowCoveringAsync(string eui64, byte endpoint, CoverCommand cmd,
        byte liftPercent = 0, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return ZclStatus.NotFound;
        byte zclCmd = cmd switch
        {
            CoverCommand.Open => 0x00,
            CoverCommand.Close => 0x01,
            CoverCommand.Stop => 0x02,
            CoverCommand.GoToLiftPercentage => 0x05,
            _ => throw new ArgumentOutOfRangeException(nameof(cmd)),
        };
        var payload = cmd == CoverCommand.GoToLiftPercentage
            ? new byte[] { liftPercent } : Array.Empty<byte>();
        return await SendZclCommandAsync(nodeId, endpoint, 0x0102, zclCmd, payload, ct: ct);
    }

    /// <summary>Door Lock 0x0101 LockDoor / UnlockDoor commands.</summary>
    public Task<ZclStatus> SetLockAsync(string eui64, byte endpoint, bool locked, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        return SendZclCommandAsync(nodeId, endpoint, 0x0101,
            (byte)(locked ? 0x00 /* LockDoor */ : 0x01 /* UnlockDoor */), Array.Empty<byte>(), ct: ct);
    }

    /// <summary>Thermostat 0x0201 — Set the heating or cooling setpoint attribute.
    /// <paramref name="setpointCelsius100ths"/> = 100 * Celsius (e.g. 2250 for 22.50 °C).</summary>
    public Task<ZclStatus> SetThermostatSetpointAsync(string eui64, byte endpoint,
        short setpointCelsius100ths, bool heating = true, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        ushort attrId = heating ? (ushort)0x0012 /* OccupiedHeatingSetpoint */ : (ushort)0x0011 /* OccupiedCoolingSetpoint */;
        // Signed 16-bit little-endian; for example 2250 is sent as 0xCA 0x08.
        var payload = new byte[] { (byte)(setpointCelsius100ths & 0xFF), (byte)(setpointCelsius100ths >> 8) };
        // Write attribute — Data Type 0x29 = S16BitInteger
        return SendZclWriteAttributeTrackedAsync(nodeId, endpoint, 0x0201, attrId, 0x29, payload, ct);
    }

    /// <summary>Thermostat 0x0201 — Set the system mode attribute.</summary>
    public Task<ZclStatus> SetThermostatModeAsync(string eui64, byte endpoint,
        ThermostatSystemMode mode, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        // Attribute 0x001C = SystemMode; Data Type 0x30 = Enumeration
        return SendZclWriteAttributeTrackedAsync(nodeId, endpoint, 0x0201, 0x001C, 0x30,
            new byte[] { (byte)mode }, ct);
    }

    /// <summary>FanControl 0x0202 — Set fan mode attribute directly
    /// (Off=0, Low=1, Medium=2, High=3, On=4, Auto=5, Smart=6).</summary>
    public Task<ZclStatus> SetFanModeAsync(string eui64, byte endpoint,
        FanMode mode, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        // Attribute 0x0000 = FanMode; Data Type 0x30 = Enumeration
        return SendZclWriteAttributeTrackedAsync(nodeId, endpoint, 0x0202, 0x0000, 0x30,
            new byte[] { (byte)mode }, ct);
    }

    public Task<ZclStatus> StartWarningAsync(string eui64, byte endpoint, WarningMode mode,
        ushort durationSeconds, bool strobe = true, SirenLevel level = SirenLevel.High,
        CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        var payload = ZclPayloads.StartWarning(mode, strobe, level, durationSeconds);
        return SendZclCommandAsync(nodeId, endpoint, 0x0502, 0x00, payload, ct: ct);
    }

    public Task<ZclStatus> StopWarningAsync(string eui64, byte endpoint, CancellationToken ct = default)
        => StartWarningAsync(eui64, endpoint, WarningMode.Stop, durationSeconds: 0, strobe: false,
                             level: SirenLevel.Low, ct: ct);

    public Task<ZclStatus> SquawkAsync(string eui64, byte endpoint,
        SquawkMode mode = SquawkMode.Armed, bool strobe = false,
        SirenLevel level = SirenLevel.Medium, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return Task.FromResult(ZclStatus.NotFound);
        var payload = ZclPayloads.Squawk(mode, strobe, level);
        return SendZclCommandAsync(nodeId, endpoint, 0x0502, 0x01, payload, ct: ct);
    }

    /// <summary>Read attributes on a device — the response lands in TrackState.</summary>
    public async Task<bool> ReadAttributesAsync(string eui64, byte endpoint, ushort clusterId,
        ushort[] attributeIds, CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out _, out var nodeId)) return false;
        await SendZclReadAttributesAsync(nodeId, endpoint, 0x0104, clusterId, attributeIds, ct);
        return true;
    }

    // ── Device lifecycle (leave / inventory) ─────────────────

    /// <summary>
    /// ZDO Management Leave Request (0x0034) — exclude a device from the network.
    /// <paramref name="rejoin"/> tells the device whether it may rejoin afterwards.
    /// Forgets the entry locally.
    /// </summary>
    public async Task<bool> RemoveDeviceAsync(string eui64, bool rejoin = false, CancellationToken ct = default)
    {
        if (!TryParseEui64(eui64, out var key) || !_devices.TryGetValue(key, out var dev) || dev is null)
            return false;

        if (dev.NodeId != 0)
        {
            // Mgmt_Leave is sent to the device itself; a timeout returns null, and the entry is
            // still removed locally.
            try { await SendZdoRequestAsync(dev.NodeId, 0x0034,
                    ZclPayloads.MgmtLeave(key, rejoin), timeoutMs: 5000, ct: ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning("Mgmt_Leave to 0x{N:X4} failed: {M}", dev.NodeId, ex.Message); }
        }

        _devices.TryRemove(key, out _);
        // Every short address mapped to this EUI is dropped so later messages from it are treated
        // as first contact.
        foreach (var kv in _nodeToEui.Where(kv => kv.Value == key).ToList()) _nodeToEui.TryRemove(kv.Key, out _);
        MarkDirty();
        Raise(DeviceLeft, new DeviceLeftEventArgs { Eui64 = key, NodeId = dev.NodeId, Removed = true }, nameof(DeviceLeft));
        return true;
    }

    /// <summary>Return a snapshot of tracked devices — EUI64-stringified, UI-ready.</summary>
    public IReadOnlyList<DeviceSnapshot> GetDeviceSnapshots()
        => _devices.Values.Select(DeviceSnapshot.Of).ToList();

    // ── Named groups ────

    /// <summary>Add a device endpoint to a Zigbee group via ZCL Add Group (0x0004, cmd 0x00).
    /// Stamps the group with an optional friendly name at the same time.</summary>
    public async Task<ZclStatus> AddDeviceToGroupAsync(string eui64, byte endpoint, ushort groupId,
        string name = "", CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out var device, out var nodeId))
            return ZclStatus.NotFound;

        // The name's UTF-8 length goes into a single byte, so names over 255 bytes get a wrong
        // length prefix.
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        byte[] payload = new byte[3 + nameBytes.Length];
        EzspEncoding.WriteU16(payload, 0, groupId);
        payload[2] = (byte)nameBytes.Length;
        Buffer.BlockCopy(nameBytes, 0, payload, 3, nameBytes.Length);

        var status = await SendZclCommandAsync(nodeId, endpoint, 0x0004, 0x00, payload, ct: ct);
        if (status == ZclStatus.Success)
        {
            // The lock keeps group creation and member-list changes atomic, since the concurrent
            // dictionary does not protect the List inside a GroupInfo.
            lock (_groupsLock)
            {
                if (!_groups.TryGetValue(groupId, out var grp))
                    _groups[groupId] = grp = new GroupInfo { Id = groupId, Name = name };
                else if (!string.IsNullOrEmpty(name))
                    grp.Name = name;

                var key = FormatEui64(device!.Eui64);
                if (!grp.Members.Any(m => m.Eui64 == key && m.Endpoint == endpoint))
                    grp.Members.Add(new GroupMember(key, endpoint));
            }
            device!.GroupMemberships.Add(groupId);
            MarkDirty();
            _log?.LogInformation("Device 0x{N:X4} ep{E} added to group 0x{G:X4} (\"{Name}\")", nodeId, endpoint, groupId, name);
        }
        return status;
    }

    /// <summary>Remove a device endpoint from a group via ZCL Remove Group (0x0004, cmd 0x03).</summary>
    public async Task<ZclStatus> RemoveDeviceFromGroupAsync(string eui64, byte endpoint, ushort groupId,
        CancellationToken ct = default)
    {
        if (!TryResolveDevice(eui64, out var device, out var nodeId))
            return ZclStatus.NotFound;

        byte[] payload = new byte[2];
        EzspEncoding.WriteU16(payload, 0, groupId);

        var status = await SendZclCommandAsync(nodeId, endpoint, 0x0004, 0x03, payload, ct: ct);
        if (status == ZclStatus.Success)
        {
            lock (_groupsLock)
            {
                if (_groups.TryGetValue(groupId, out var grp))
                {
                    var key = FormatEui64(device!.Eui64);
                    grp.Members.RemoveAll(m => m.Eui64 == key && m.Endpoint == endpoint);
                    // An empty group is dropped from the registry, so a later add creates it again
                    // with the name passed at that time.
                    if (grp.Members.Count == 0) _groups.TryRemove(groupId, out _);
                }
            }
            device!.GroupMemberships.Remove(groupId);
            MarkDirty();
            _log?.LogInformation("Device 0x{N:X4} ep{E} removed from group 0x{G:X4}", nodeId, endpoint, groupId);
        }
        return status;
    }

    /// <summary>Send OnOff cluster command to a group — delivered to all members over the mesh.</summary>
    public Task SetGroupOnOffAsync(ushort groupId, bool on, CancellationToken ct = default)
        => SendGroupCommandAsync(groupId, 0x0006, (byte)(on ? 0x01 : 0x00), Array.Empty<byte>(), ct);

    public Task ToggleGroupAsync(ushort groupId, CancellationToken ct = default)
        => SendGroupCommandAsync(groupId, 0x0006, 0x02, Array.Empty<byte>(), ct);

    public Task SetGroupLevelAsync(ushort groupId, byte level, ushort transitionTimeDs = 0, CancellationToken ct = default)
    {
        byte[] payload = [level, (byte)(transitionTimeDs & 0xFF), (byte)(transitionTimeDs >> 8)];
        return SendGroupCommandAsync(groupId, 0x0008, 0x04 /* moveToLevelWithOnOff */, payload, ct);
    }

    public Task SetGroupColorTemperatureAsync(ushort groupId, ushort mireds, ushort transitionTimeDs = 0, CancellationToken ct = default)
    {
        // Color Control cmd 0x0A moveToColorTemperature: u16 colorTempMireds + u16 transitionTime
        byte[] payload = new byte[4];
        EzspEncoding.WriteU16(payload, 0, mireds);
        EzspEncoding.WriteU16(payload, 2, transitionTimeDs);
        return SendGroupCommandAsync(groupId, 0x0300, 0x0A, payload, ct);
    }

    public Task SetGroupColorAsync(ushort groupId, byte hue, byte saturation, ushort transitionTimeDs = 0, CancellationToken ct = default)
    {
        // Color Control cmd 0x06 moveToHueAndSaturation: u8 hue + u8 sat + u16 transition
        byte[] payload = [hue, saturation, (byte)(transitionTimeDs & 0xFF), (byte)(transitionTimeDs >> 8)];
        return SendGroupCommandAsync(groupId, 0x0300, 0x06, payload, ct);
    }

    public Task MoveGroupWindowCoveringAsync(ushort groupId, CoverCommand cmd, byte liftPercent = 0, CancellationToken ct = default)
    {
        byte zclCmd = cmd switch
        {
            CoverCommand.Open               => 0x00,
            CoverCommand.Close              => 0x01,
            CoverCommand.Stop               => 0x02,
            CoverCommand.GoToLiftPercentage => 0x05,
            _ => throw new ArgumentOutOfRangeException(nameof(cmd)),
        };
        var payload = cmd == CoverCommand.GoToLiftPercentage ? new byte[] { liftPercent } : Array.Empty<byte>();
        return SendGroupCommandAsync(groupId, 0x0102, zclCmd, payload, ct);
    }

    // ── EZSP helpers ───────────────────────────────────────────────────────

    private static void CheckStatus(EzspFrame response, string operation)
    {
        // An empty response counts as success, so callers cannot tell an empty reply from a
        // confirmed one.
        if (response.Parameters.Length == 0) return;
        var status = (EmberStatus)response.Parameters[0];
        // NetworkIsUp is accepted as success because some calls return it when the network is
        // already up.
        if (status is EmberStatus.Success or EmberStatus.NetworkIsUp) return;
        throw new EmberZNetException($"{operation} failed with status: {status} (0x{(byte)status:X2})");
    }

    private static byte[] GenerateRandomKey()
    {
        var key = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(key);
        return key;
    }

    private void OnAshStateChanged(AshConnectionState state)
    {
        // Reconnects only begin after a successful start; a failure during StartAsync is left to
        // the caller.
        if (state == AshConnectionState.Failed && _started && !_disposed)
        {
            _log?.LogWarning("ASH link dropped — scheduling reconnect");
            _ = SuperviseReconnectAsync();
        }
    }

    /// <summary>
    /// Reconnect supervisor — exponential backoff (1s → 30s cap). Only one
    /// instance runs at a time via the `_reconnecting` Interlocked guard.
    /// </summary>
    private async Task SuperviseReconnectAsync()
    {
        // CompareExchange makes sure only one supervisor runs; the finally clears the flag even on
        // cancel.
        if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) != 0) return;
        try
        {
            var ct = _cts.Token;
            int backoff = 1000;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ReconnectOnceAsync(ct).ConfigureAwait(false);
                    _log?.LogInformation("NCP reconnected.");
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    _log?.LogError(ex, "Reconnect attempt failed; retrying in {Ms}ms", backoff);
                    try { await Task.Delay(backoff, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    // Waits grow 1, 2, 4, 8, 16 s and then stay at 30 s.
                    backoff = Math.Min(backoff * 2, 30_000);
                }
            }
        }
        finally { Interlocked.Exchange(ref _reconnecting, 0); }
    }

    private async Task ReconnectOnceAsync(CancellationToken ct)
    {
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Pending EZSP state is reset before the port reopens so replies from the old session
            // are not matched to new requests.
            _ezsp.ResetState();
            await _ash.ReopenAsync(5000, ct).ConfigureAwait(false);
            await Task.Delay(300, ct).ConfigureAwait(false);
            await _ezsp.NegotiateVersionAsync(desiredVersion: 4, ct).ConfigureAwait(false);
            await ConfigureStackAsync(ct).ConfigureAwait(false);
            await ConfigureTrustCenterPoliciesAsync(ct).ConfigureAwait(false);
            await AddEndpointAsync(1, 0x0104, 0x0104, 0,
                CoordinatorInputClusters, null, ct).ConfigureAwait(false);
            // The last parameters are reused so a reconnect restores the same network instead of
            // forming a fresh one.
            await SetupNetworkAsync(_lastNetworkParams ?? new EmberNetworkParameters(), ct)
                .ConfigureAwait(false);
            NodeId = await GetNodeIdAsync(ct).ConfigureAwait(false);
            Eui64 = await GetEui64Async(ct).ConfigureAwait(false);
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// Watchdog ping — runs in the background for the lifetime of the coordinator.
    /// If the link stalls silently, a failed echo forces a reconnect cycle. 30s cadence
    /// is a balance — fast enough to catch silent failures, slow enough not to chatter
    /// in normal use.
    /// </summary>
    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
            catch { break; }

            // No pings while a reconnect is running, since the link is being rebuilt and a failure
            // would mean nothing.
            if (Volatile.Read(ref _reconnecting) != 0 || _disposed) continue;

            bool alive;
            try { alive = await PingAsync(ct).ConfigureAwait(false); }
            catch { alive = false; }

            if (!alive && !ct.IsCancellationRequested && Volatile.Read(ref _reconnecting) == 0)
            {
                _log?.LogWarning("Watchdog ping failed — triggering reconnect");
                _ = SuperviseReconnectAsync();
            }
        }
    }

    // ── State persistence ──────────────────────────────────────────────────

    private void MarkDirty()
    {
        // Without a state path nothing is marked dirty, so no save loop runs.
        if (_statePath is not null) Interlocked.Exchange(ref _stateDirty, 1);
    }

    /// <summary>Apply persisted PAN/channel/EPID onto supplied network params (or initial defaults).</summary>
    private EmberNetworkParameters ApplyPersistedParams(EmberNetworkParameters p)
    {
        if (_persistedParams is null) return p;
        p.PanId = _persistedParams.PanId;
        p.RadioChannel = _persistedParams.RadioChannel;
        // Restore the persisted EPID when a full 8-byte value was saved
        if (_persistedParams.ExtendedPanId is { Length: 8 } epid)
            p.ExtendedPanId = epid;
        return p;
    }

    /// <summary>Load persisted network key + PAN params + device inventory from disk.</summary>
    private async Task LoadStateAsync(CancellationToken ct)
    {
        if (_statePath is null || !File.Exists(_statePath)) return;
        try
        {
            await using var fs = File.OpenRead(_statePath);
            var data = await System.Text.Json.JsonSerializer.DeserializeAsync<PersistedState>(fs, cancellationToken: ct)
                .ConfigureAwait(false);
            if (data is null) return;

            if (!string.IsNullOrEmpty(data.NetworkKeyB64))
                _persistedNetworkKey = Convert.FromBase64String(data.NetworkKeyB64);
            _persistedParams = new EmberNetworkParameters
            {
                PanId         = data.PanId,
                RadioChannel  = data.RadioChannel,
                ExtendedPanId = !string.IsNullOrEmpty(data.ExtendedPanIdB64)
                              ? Convert.FromBase64String(data.ExtendedPanIdB64)
                              : new byte[8],
            };

            foreach (var pd in data.Devices)
            {
                var d = new ZigbeeDevice
                {
                    NodeId       = pd.NodeId,
                    Eui64        = pd.Eui64,
                    Manufacturer = pd.Manufacturer,
                    Model        = pd.Model,
                    DateCode     = pd.DateCode,
                    SWBuild      = pd.SWBuild,
                    JoinedAt     = pd.JoinedAt,
                    LastSeen     = pd.LastSeen,
                    PowerSource  = pd.PowerSource,
                    Endpoints    = pd.Endpoints?.ToList() ?? new List<EndpointInfo>(),
                };
                foreach (var (name, v) in pd.State)
                    d.State[name] = new DeviceStateValue
                    {
                        Value = v.Value,
                        ClusterId = v.ClusterId,
                        AttributeId = v.AttributeId,
                        UpdatedAt = v.UpdatedAt,
                    };
                foreach (var o in pd.ControllableOutputs)
                    d.ControllableOutputs.Add(new ControllableOutput(
                        o.EndpointId, o.ClusterId, o.Type, o.Capabilities));
                foreach (var g in pd.GroupMemberships) d.GroupMemberships.Add(g);
                _devices[pd.Eui64] = d;
                // Devices whose short address was 0 are kept, but no messages route to them until
                // they are seen again.
                if (pd.NodeId != 0) _nodeToEui[pd.NodeId] = pd.Eui64;
            }

            foreach (var g in data.Groups)
                _groups[g.Id] = new GroupInfo
                {
                    Id   = g.Id,
                    Name = g.Name,
                    Members = g.Members.Select(m => new GroupMember(m.Eui64, m.Endpoint)).ToList(),
                };

            _log?.LogInformation("Restored {N} device(s), {G} group(s) and network params from {P}",
                data.Devices.Count, data.Groups.Count, _statePath);
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file is logged and start-up carries on empty; the next save
            // overwrites it.
            _log?.LogWarning(ex, "Failed to load persisted state from {P} — continuing fresh", _statePath);
        }
    }

    /// <summary>Atomically save state (tmp + File.Move).</summary>
    private async Task SaveStateAsync(CancellationToken ct)
    {
        if (_statePath is null) return;
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var snapshot = new PersistedState
            {
                NetworkKeyB64   = _persistedNetworkKey is not null ? Convert.ToBase64String(_persistedNetworkKey) : null,
                PanId           = _lastNetworkParams?.PanId ?? 0,
                RadioChannel    = _lastNetworkParams?.RadioChannel ?? 0,
                ExtendedPanIdB64 = _lastNetworkParams?.ExtendedPanId is { Length: 8 } e ? Convert.ToBase64String(e) : null,
                Devices = _devices.Values.Select(d => new PersistedDevice
                {
                    Eui64 = d.Eui64,
                    NodeId = d.NodeId,
                    Manufacturer = d.Manufacturer,
                    Model = d.Model,
                    DateCode = d.DateCode,
                    SWBuild = d.SWBuild,
                    JoinedAt = d.JoinedAt,
                    LastSeen = d.LastSeen,
                    PowerSource = d.PowerSource,
                    Endpoints = d.Endpoints.ToList(),
                    State = d.State.ToDictionary(kv => kv.Key, kv => new PersistedStateValue
                    {
                        Value = kv.Value.Value,
                        ClusterId = kv.Value.ClusterId,
                        AttributeId = kv.Value.AttributeId,
                        UpdatedAt = kv.Value.UpdatedAt,
                    }),
                    ControllableOutputs = d.ControllableOutputs.Select(o => new PersistedControllableOutput
                    {
                        EndpointId = o.EndpointId,
                        ClusterId = o.ClusterId,
                        Type = o.Type,
                        Capabilities = o.Capabilities,
                    }).ToList(),
                    GroupMemberships = d.GroupMemberships.ToList(),
                }).ToList(),
                Groups = _groups.Values.Select(g => new PersistedGroup
                {
                    Id = g.Id,
                    Name = g.Name,
                    Members = g.Members.Select(m => new PersistedGroupMember { Eui64 = m.Eui64, Endpoint = m.Endpoint }).ToList(),
                }).ToList(),
            };

            string tmp = _statePath + ".tmp";
            await using (var fs = File.Create(tmp))
                await System.Text.Json.JsonSerializer.SerializeAsync(fs, snapshot,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
            // The write goes to a temp file and is moved over the target, so a crash mid-write
            // leaves the old file intact.
            File.Move(tmp, _statePath, overwrite: true);
        }
        finally { _saveLock.Release(); }
    }

    private async Task SaveLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
            catch { break; }

            // Exchange clears the flag before saving, so changes made during a save mark it dirty
            // again and are written next time.
            if (Interlocked.Exchange(ref _stateDirty, 0) == 1)
            {
                try { await SaveStateAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) { _log?.LogDebug("Periodic state save failed: {M}", ex.Message); }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // The flag is set first so the reconnect trigger and the watchdog stop acting during
        // teardown.
        _disposed = true;
        try { _cts.Cancel(); } catch { }

        // Final state flush before tearing down; a coordinator that never started has not loaded
        // the saved state, so it leaves the file as it is.
        if (_started)
            try { await SaveStateAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _log?.LogDebug("Final state save failed: {M}", ex.Message); }

        _ezsp.Dispose();
        _ash.Dispose();
        _joinWindowCts?.Dispose();
        _cts.Dispose();
        _initLock.Dispose();
    }
}
