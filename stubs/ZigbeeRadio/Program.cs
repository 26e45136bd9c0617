// Stand-in for a Zigbee coordinator radio: an EmberZNet NCP reached over TCP (as through a
// serial-to-network gateway), speaking ASH and EZSP as 002_EmberZNet (AshLayer, EzspClient,
// EmberZNetCoordinator) expects them, worked out from that host side alone. On its network lives
// one simulated device, an on/off plug that also measures temperature: it joins while joining is
// permitted (if the trust centre uses the Zigbee 3.0 global link key), answers the host's
// interview, reports its attributes every few seconds and obeys on/off commands.
//
//     dotnet run --project stubs/ZigbeeRadio -- [port] [report-seconds]    (127.0.0.1:6638, 5 s)
using System.Net;
using System.Net.Sockets;
using System.Text;
using Cyrerix.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 6638;
var every = args.Length > 1 ? int.Parse(args[1]) : 5;
using var radio = new ZigbeeRadio(port, TimeSpan.FromSeconds(every), Console.WriteLine);
radio.Start();
Console.WriteLine($"Zigbee radio stand-in listening on tcp:127.0.0.1:{radio.Port}");
await Task.Delay(Timeout.Infinite);

namespace Cyrerix.Stubs
{
    public sealed class ZigbeeRadio(int port, TimeSpan reportEvery, Action<string>? log = null) : IDisposable
    {
        private const byte Flag = 0x7E, Escape = 0x7D, Xon = 0x11, Xoff = 0x13, Substitute = 0x18, Cancel = 0x1A;
        private const byte ProtocolVersion = 13;
        private static readonly byte[] GlobalLinkKey = "ZigBeeAlliance09"u8.ToArray();
        private static readonly ushort[] PlugClusters = [0x0000, 0x0003, 0x0006, 0x0402]; // Basic, Identify, OnOff, Temperature

        private readonly TcpListener _listener = new(IPAddress.Loopback, port);
        private readonly CancellationTokenSource _cts = new();
        private readonly object _lock = new();
        private Socket? _peer;

        // ASH: the next frame number we send, and the next we expect (our ackNum).
        private byte _txSeq, _rxSeq;
        // EZSP: extended headers once the version is agreed; callbacks carry the last command's sequence.
        private bool _extended;
        private byte _lastSeq;

        // The network, kept across host connections as an NCP keeps it in flash.
        private readonly ulong _eui = 0x0200_0000_0000_0000UL | (uint)port;
        private bool _formed, _up;
        private ushort _pan;
        private byte _channel;
        private sbyte _txPower;
        private byte[] _epid = new byte[8];
        private byte[] _tcLinkKey = new byte[16];
        private byte _tcPolicy = 0x01;
        private DateTime _permitUntil;

        // The plug.
        private readonly ulong _plugEui = 0x0200_0000_0001_0000UL | (uint)port;
        private bool _joined, _on;
        private ushort _plugNode;
        private short _centiDegrees = 2150;
        private byte _zclSeq;
        private readonly HashSet<ushort> _bound = [];
        private readonly Dictionary<(ushort Cluster, ushort Attr), ushort> _reporting = []; // max interval

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = AcceptLoopAsync(_cts.Token);
            _ = ReportLoopAsync(_cts.Token);
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener.Stop();
            lock (_lock) _peer?.Dispose();
        }

        // ── TCP and ASH ──────────────────────────────────────────────────────

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                Socket socket;
                try { socket = await _listener.AcceptSocketAsync(ct); }
                catch (Exception) { return; }
                lock (_lock)
                {
                    // A host that reconnects replaces its old connection.
                    _peer?.Dispose();
                    _peer = socket;
                }
                log?.Invoke("host connected");
                _ = ReadLoopAsync(socket, ct);
            }
        }

        private async Task ReadLoopAsync(Socket socket, CancellationToken ct)
        {
            var buffer = new byte[4096];
            var frame = new List<byte>();
            try
            {
                while (true)
                {
                    int n = await socket.ReceiveAsync(buffer, ct);
                    if (n == 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        switch (buffer[i])
                        {
                            case Flag:
                                if (frame.Count > 0) lock (_lock) if (_peer == socket) OnFrame(Unstuff(frame));
                                frame.Clear();
                                break;
                            case Cancel or Substitute: frame.Clear(); break;
                            case Xon or Xoff: break;
                            default: frame.Add(buffer[i]); break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException) { }
            log?.Invoke("host disconnected");
        }

        private void OnFrame(byte[] f)
        {
            if (f.Length < 3 || Crc(f.AsSpan(0, f.Length - 2)) != (f[^2] << 8 | f[^1]))
            {
                WriteFrame([(byte)(0xA0 | _rxSeq)]); // NAK
                return;
            }
            byte ctrl = f[0];
            if (ctrl == 0xC0)
            {
                // RST: the NCP restarts; its network stays stored but is down until networkInit.
                _txSeq = _rxSeq = 0;
                _extended = false;
                _up = false;
                WriteFrame([0xC1, 0x02, 0x0B]); // RSTACK: ASH version 2, reset by software
                return;
            }
            if ((ctrl & 0x80) != 0) return; // ACK and NAK: frames are sent once, TCP does not lose them

            byte frmNum = (byte)((ctrl >> 4) & 7);
            if (frmNum != _rxSeq)
            {
                // A retransmission of the frame just taken is acknowledged again, not delivered twice.
                bool repeat = (ctrl & 0x08) != 0 && frmNum == ((_rxSeq + 7) & 7);
                WriteFrame([(byte)((repeat ? 0x80 : 0xA0) | _rxSeq)]);
                return;
            }
            _rxSeq = (byte)((_rxSeq + 1) & 7);
            WriteFrame([(byte)(0x80 | _rxSeq)]); // ACK
            OnEzsp(Randomize(f[1..^2]));
        }

        private void SendData(byte[] ezsp)
        {
            byte ctrl = (byte)((_txSeq << 4) | _rxSeq);
            _txSeq = (byte)((_txSeq + 1) & 7);
            WriteFrame([ctrl, .. Randomize(ezsp)]);
        }

        private void WriteFrame(byte[] body)
        {
            ushort crc = Crc(body);
            byte[] raw = [.. body, (byte)(crc >> 8), (byte)crc];
            var wire = new List<byte>(raw.Length + 8);
            foreach (var b in raw)
            {
                if (b is Flag or Escape or Xon or Xoff or Substitute or Cancel) { wire.Add(Escape); wire.Add((byte)(b ^ 0x20)); }
                else wire.Add(b);
            }
            wire.Add(Flag);
            try { _peer?.Send(wire.ToArray()); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }

        private static byte[] Unstuff(List<byte> data)
        {
            var result = new List<byte>(data.Count);
            for (int i = 0; i < data.Count; i++)
                result.Add(data[i] == Escape && i + 1 < data.Count ? (byte)(data[++i] ^ 0x20) : data[i]);
            return result.ToArray();
        }

        private static ushort Crc(ReadOnlySpan<byte> data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        private static byte[] Randomize(byte[] data)
        {
            var result = new byte[data.Length];
            byte r = 0x42;
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ r);
                r = (r & 1) == 0 ? (byte)(r >> 1) : (byte)((r >> 1) ^ 0xB8);
            }
            return result;
        }

        // ── EZSP ─────────────────────────────────────────────────────────────

        private void OnEzsp(byte[] f)
        {
            if (f.Length < 3) return;
            bool extended = _extended && f.Length >= 5;
            ushort id = extended ? (ushort)(f[3] | f[4] << 8) : f[2];
            byte[] p = f[(extended ? 5 : 3)..];
            _lastSeq = f[0];

            Action? then = null;
            byte[] reply;
            switch (id)
            {
                case 0x0000: // version
                    reply = [ProtocolVersion, 0x02, 0x00, 0x01];
                    then = () => _extended = true;
                    break;
                case 0x0013: reply = [0x00, 0x00, 0x00, 0x01, 0x00]; break; // getXncpInfo
                case 0x0053 or 0x0002: reply = [0x00]; break; // setConfigurationValue, addEndpoint
                case 0x0055: // setPolicy
                    if (p.Length >= 2 && p[0] == 0x00) _tcPolicy = p[1];
                    reply = [0x00];
                    break;
                case 0x0081: reply = p; break; // echo
                case 0x0017: // networkInit
                    reply = [(byte)(_formed ? 0x00 : 0x93)];
                    if (_formed) then = () => { _up = true; Callback(0x0019, [0x90]); };
                    break;
                case 0x0018: reply = [(byte)(_up ? 0x02 : 0x00)]; break; // networkState
                case 0x0068: // setInitialSecurityState
                    if (p.Length >= 43) _tcLinkKey = p[2..18];
                    reply = [(byte)(p.Length >= 43 ? 0x00 : 0x02)];
                    break;
                case 0x001E: // formNetwork
                    reply = [(byte)(_up || p.Length < 12 ? 0x70 : 0x00)];
                    if (reply[0] == 0) then = () => { Form(p); Callback(0x0019, [0x90]); };
                    break;
                case 0x0020: // leaveNetwork
                    reply = [(byte)(_up ? 0x00 : 0x93)];
                    if (_up) then = () => { _up = _formed = _joined = false; Callback(0x0019, [0x91]); };
                    break;
                case 0x0027: reply = [0x00, 0x00]; break; // getNodeId
                case 0x0026: reply = BitConverter.GetBytes(_eui); break; // getEui64
                case 0x0028: // getNetworkParameters
                    reply = [(byte)(_up ? 0x00 : 0x93), 0x01, .. _epid, (byte)_pan, (byte)(_pan >> 8), (byte)_txPower, _channel,
                        0x00, 0x00, 0x00, 0x00, .. BitConverter.GetBytes(1u << _channel)];
                    break;
                case 0x0022: // permitJoining
                    reply = [(byte)(_up && p.Length > 0 ? 0x00 : 0x93)];
                    if (reply[0] == 0)
                    {
                        _permitUntil = p[0] switch { 0 => DateTime.MinValue, 255 => DateTime.MaxValue, var s => DateTime.UtcNow.AddSeconds(s) };
                        if (p[0] != 0) _ = JoinSoonAsync();
                    }
                    break;
                case 0x0036: reply = [(byte)(_up ? 0x00 : 0x93), 0x00]; break; // sendBroadcast: no routers to hear it
                case 0x0034: // sendUnicast: type, destination, APS frame, tag, length, message
                    if (p.Length < 16 || p.Length < 16 + p[15]) { reply = [0x02, 0x00]; break; }
                    ushort dest = (ushort)(p[1] | p[2] << 8);
                    bool toPlug = _up && _joined && p[0] == 0x00 && dest == _plugNode;
                    reply = [(byte)(toPlug ? 0x00 : 0x66), p[13]];
                    if (toPlug)
                        then = () => OnPlugMessage((ushort)(p[3] | p[4] << 8), (ushort)(p[5] | p[6] << 8), p[7], p[8], p[16..(16 + p[15])]);
                    break;
                case 0x0038: // sendMulticast: APS frame, hops, nonmember radius, tag, length, message
                    if (p.Length < 15 || p.Length < 15 + p[14]) { reply = [0x02, 0x00]; break; }
                    reply = [(byte)(_up ? 0x00 : 0x93), p[10]];
                    break;
                default:
                    log?.Invoke($"EZSP command 0x{id:X4} not handled");
                    reply = [0x0C];
                    break;
            }
            Send(f[0], 0x80, id, reply);
            then?.Invoke();
        }

        private void Send(byte seq, byte frameCtrl, ushort id, byte[] parameters) =>
            SendData(_extended
                ? [seq, frameCtrl, 0x01, (byte)id, (byte)(id >> 8), .. parameters]
                : [seq, frameCtrl, (byte)id, .. parameters]);

        private void Callback(ushort id, byte[] parameters) => Send(_lastSeq, 0x90, id, parameters);

        private void Form(byte[] p)
        {
            _epid = p.AsSpan(0, 8).IndexOfAnyExcept((byte)0) < 0 ? BitConverter.GetBytes(_eui) : p[..8];
            _pan = (ushort)(p[8] | p[9] << 8);
            if (_pan == 0xFFFF) _pan = (ushort)Random.Shared.Next(1, 0xFFFF);
            _txPower = (sbyte)p[10];
            _channel = p[11] is >= 11 and <= 26 ? p[11] : (byte)15;
            _formed = _up = true;
            _joined = false;
            log?.Invoke($"network formed: channel {_channel}, PAN 0x{_pan:X4}");
        }

        // ── The plug ─────────────────────────────────────────────────────────

        private async Task JoinSoonAsync()
        {
            // The plug, in pairing mode, finds the open network a moment later.
            await Task.Delay(1000);
            lock (_lock)
            {
                if (!_up || _joined || DateTime.UtcNow > _permitUntil || (_tcPolicy & 0x01) == 0) return;
                if (!_tcLinkKey.AsSpan().SequenceEqual(GlobalLinkKey))
                {
                    log?.Invoke("the plug could not join: the trust centre's link key is not the Zigbee 3.0 global key");
                    return;
                }
                _joined = true;
                _on = false;
                _plugNode = (ushort)Random.Shared.Next(1, 0xFFF8);
                _bound.Clear();
                _reporting.Clear();
                log?.Invoke($"plug 0x{_plugEui:X16} joined as 0x{_plugNode:X4}");
                // trustCenterJoinHandler: node id, EUI-64, status (unsecured join), decision (preconfigured key), parent
                Callback(0x0024, [(byte)_plugNode, (byte)(_plugNode >> 8), .. BitConverter.GetBytes(_plugEui), 0x01, 0x00, 0x00, 0x00]);
            }
        }

        private async Task ReportLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(reportEvery, ct); }
                catch (OperationCanceledException) { return; }
                lock (_lock)
                {
                    _centiDegrees = (short)Math.Clamp(_centiDegrees + Random.Shared.Next(-20, 21), 1500, 3000);
                    if (!_up || !_joined) continue;
                    // Periodic reports go to the coordinator for bound clusters whose reporting has a maximum interval.
                    foreach (var ((cluster, attr), max) in _reporting)
                        if (max != 0xFFFF && _bound.Contains(cluster))
                            FromPlug(0x0104, cluster, 1, [0x18, _zclSeq++, 0x0A, (byte)attr, (byte)(attr >> 8), .. Attribute(cluster, attr)!]);
                }
            }
        }

        private void OnPlugMessage(ushort profile, ushort cluster, byte srcEp, byte dstEp, byte[] m)
        {
            if (profile == 0x0000 && m.Length >= 1)
            {
                OnZdo(cluster, m);
                return;
            }
            if (dstEp != 1 || m.Length < 3) return;
            int o = (m[0] & 0x04) != 0 ? 3 : 1; // manufacturer code
            if (m.Length < o + 2) return;
            byte seq = m[o], cmd = m[o + 1];
            var body = m[(o + 2)..];
            bool clusterSpecific = (m[0] & 0x03) == 0x01, noDefault = (m[0] & 0x10) != 0;

            void Reply(byte command, byte[] payload) => FromPlug(0x0104, cluster, srcEp, [0x18, seq, command, .. payload]);
            void Default(byte status) { if (!noDefault) Reply(0x0B, [cmd, status]); }

            if (!PlugClusters.Contains(cluster)) { Default(0xC3); return; }
            if (clusterSpecific)
            {
                if (cluster != 0x0006 || cmd > 2) { Default(0x81); return; }
                _on = cmd == 2 ? !_on : cmd == 1;
                log?.Invoke($"plug switched {(_on ? "on" : "off")}");
                Default(0x00);
                FromPlug(0x0104, 0x0006, srcEp, [0x18, _zclSeq++, 0x0A, 0x00, 0x00, 0x10, (byte)(_on ? 1 : 0)]);
                return;
            }
            switch (cmd)
            {
                case 0x00: // Read Attributes → Read Attributes Response
                    var records = new List<byte>();
                    for (int i = 0; i + 1 < body.Length; i += 2)
                    {
                        ushort attr = (ushort)(body[i] | body[i + 1] << 8);
                        records.AddRange([body[i], body[i + 1]]);
                        if (Attribute(cluster, attr) is { } value) records.AddRange([0x00, .. value]);
                        else records.Add(0x86); // unsupported attribute
                    }
                    Reply(0x01, [.. records]);
                    break;
                case 0x06: // Configure Reporting → Configure Reporting Response
                    var failed = new List<byte>();
                    for (int i = 0; i + 8 <= body.Length;)
                    {
                        ushort attr = (ushort)(body[i + 1] | body[i + 2] << 8);
                        byte type = body[i + 3];
                        ushort max = (ushort)(body[i + 6] | body[i + 7] << 8);
                        i += 8 + ChangeSize(type);
                        if (Attribute(cluster, attr) is not null) _reporting[(cluster, attr)] = max;
                        else failed.AddRange([0x86, 0x00, (byte)attr, (byte)(attr >> 8)]);
                    }
                    Reply(0x07, failed.Count == 0 ? [0x00] : [.. failed]);
                    break;
                default:
                    Default(0x82); // unsupported general command
                    break;
            }
        }

        private void OnZdo(ushort cluster, byte[] m)
        {
            byte tsn = m[0];
            byte[] node = [(byte)_plugNode, (byte)(_plugNode >> 8)];
            byte[]? answer = cluster switch
            {
                0x0001 => [tsn, 0x00, .. BitConverter.GetBytes(_plugEui), .. node], // IEEE_addr_rsp
                0x0005 => [tsn, 0x00, .. node, 0x01, 0x01], // Active_EP_rsp: endpoint 1
                0x0004 when m.Length >= 4 && m[3] == 1 => SimpleDescriptor(tsn, node),
                0x0004 => [tsn, 0x82, .. node, 0x00], // invalid endpoint
                0x0021 when m.Length >= 12 => Bind(tsn, m),
                0x0034 => [tsn, 0x00], // Mgmt_Leave_rsp
                _ => [tsn, 0x84], // not supported
            };
            FromPlug(0x0000, (ushort)(cluster | 0x8000), 0, answer);
            if (cluster == 0x0034)
            {
                _joined = false;
                log?.Invoke("plug left the network");
            }
        }

        private static byte[] SimpleDescriptor(byte tsn, byte[] node)
        {
            // Endpoint 1, Home Automation, smart plug (0x0051), version 0; its server clusters; no client clusters.
            byte[] d = [0x01, 0x04, 0x01, 0x51, 0x00, 0x00, (byte)PlugClusters.Length,
                .. PlugClusters.SelectMany(c => new[] { (byte)c, (byte)(c >> 8) }), 0x00];
            return [tsn, 0x00, .. node, (byte)d.Length, .. d];
        }

        private byte[] Bind(byte tsn, byte[] m)
        {
            ushort cluster = (ushort)(m[10] | m[11] << 8);
            bool ok = BitConverter.ToUInt64(m, 1) == _plugEui && m[9] == 1 && PlugClusters.Contains(cluster);
            if (ok) _bound.Add(cluster);
            return [tsn, (byte)(ok ? 0x00 : 0x84)];
        }

        /// <summary>The attribute's ZCL type and value, or null when the plug has no such attribute.</summary>
        private byte[]? Attribute(ushort cluster, ushort attr) => (cluster, attr) switch
        {
            (0x0000, 0x0000) => [0x20, 0x08], // ZCL version
            (0x0000, 0x0004) => Text("Cyrerix stubs"),
            (0x0000, 0x0005) => Text("Stand-in plug"),
            (0x0000, 0x0006) => Text("20261213"),
            (0x0000, 0x0007) => [0x30, 0x01], // mains
            (0x0000, 0x4000) => Text("1.0"),
            (0x0003, 0x0000) => [0x21, 0x00, 0x00],
            (0x0006, 0x0000) => [0x10, (byte)(_on ? 1 : 0)],
            (0x0402, 0x0000) => [0x29, (byte)_centiDegrees, (byte)(_centiDegrees >> 8)],
            (0x0402, 0x0001) => [0x29, 0x18, 0xFC], // -10.00 °C
            (0x0402, 0x0002) => [0x29, 0x70, 0x17], // 60.00 °C
            _ => null,
        };

        private static byte[] Text(string s) => [0x42, (byte)Encoding.UTF8.GetByteCount(s), .. Encoding.UTF8.GetBytes(s)];

        /// <summary>Analog types carry a reportable change of their own size in a reporting record.</summary>
        private static int ChangeSize(byte type) => type switch
        {
            >= 0x20 and <= 0x27 => type - 0x1F,
            >= 0x28 and <= 0x2F => type - 0x27,
            0x38 => 2, 0x39 => 4, 0x3A => 8,
            _ => 0,
        };

        /// <summary>An incomingMessageHandler callback: a message from the plug to the coordinator's endpoint.</summary>
        private void FromPlug(ushort profile, ushort cluster, byte dstEp, byte[] message)
        {
            byte srcEp = (byte)(profile == 0 ? 0 : 1);
            Callback(0x0045, [0x00, (byte)profile, (byte)(profile >> 8), (byte)cluster, (byte)(cluster >> 8), srcEp, dstEp,
                0x00, 0x00, 0x00, 0x00, 0x00, 0xC8, unchecked((byte)-52), (byte)_plugNode, (byte)(_plugNode >> 8), 0xFF, 0xFF,
                (byte)message.Length, .. message]);
        }
    }
}
