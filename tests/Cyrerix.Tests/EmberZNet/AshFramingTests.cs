/*
 * Tests the host side of the ASH serial framing and the EZSP client against FakeNcp, a scripted
 * serial port. Tests push bytes into its receive queue with Feed, and AshLayer's read loop pulls
 * them one at a time through ReadByte. Every write is logged, and a write equal to the prebuilt
 * RST frame is answered with RSTACK, so ConnectAsync can finish without a device. OnWrite lets a
 * test answer DATA frames, and WroteFrame with WaitUntil poll the write log for an expected ACK or
 * NAK.
 */
using System.Collections.Concurrent;
using EmberZNet;

namespace Cyrerix.Tests.EmberZNet;

public class AshFramingTests
{
    [Fact]
    public void Stuff_EscapesEveryReservedByte_AndUnstuffRestoresIt()
    {
        byte[] raw = [0x7E, 0x7D, 0x11, 0x13, 0x18, 0x1A, 0x42];
        byte[] stuffed = AshLayer.Stuff(raw);

        // Each reserved byte becomes 0x7D followed by the byte XOR 0x20: 0x7E gives 7D 5E, 0x11
        // gives 7D 31, and 0x1A gives 7D 3A, while 0x42 passes through unchanged.
        Assert.Equal(new byte[] { 0x7D, 0x5E, 0x7D, 0x5D, 0x7D, 0x31, 0x7D, 0x33, 0x7D, 0x38, 0x7D, 0x3A, 0x42 }, stuffed);
        Assert.Equal(raw, AshLayer.Unstuff(stuffed));
    }

    [Fact]
    public void Crc16_MatchesCcittFalseCheckValue_AndPrebuiltRstFrame()
    {
        Assert.Equal(0x29B1, AshLayer.Crc16("123456789"u8));
        // The prebuilt RST frame must begin with the same three bytes Frame builds for control
        // byte 0xC0 with no body.
        Assert.Equal(Ash.RstFrame[..3], FakeNcp.Frame(0xC0)[..3]);
    }

    [Fact]
    public void DataFrame_RoundTripsThroughStuffCrcAndRandomize()
    {
        using var ash = new AshLayer(new FakeNcp());
        byte[] ezsp = [0x05, 0x00, 0x7E, 0x11, 0x1A, 0x7D, 0x18, 0x13, 0xFF];

        byte[] frame = ash.BuildDataFrame(3, AshLayer.Randomize(ezsp), retransmit: true);

        Assert.Equal(0x7E, frame[^1]);
        Assert.DoesNotContain(frame[..^1], b => b is 0x7E or 0x11 or 0x13 or 0x18 or 0x1A);
        byte[] raw = AshLayer.Unstuff(frame[..^1]);
        // 0x38 is 0x30 (frame number 3 in bits 4–6) plus 0x08 (the retransmit flag), with bit 7
        // clear for DATA and ackNum 0.
        Assert.Equal(0x38, raw[0]); // DATA, frmNum 3, rFlag, ackNum 0
        // The CRC covers the control byte and the data, and is stored high byte first.
        Assert.Equal(AshLayer.Crc16(raw.AsSpan(0, raw.Length - 2)), (ushort)(raw[^2] << 8 | raw[^1]));
        // Randomizing a second time restores the payload, so Randomize must be its own inverse.
        Assert.Equal(ezsp, AshLayer.Randomize(raw[1..^2]));
    }

    [Fact]
    public async Task ReadLoop_DeliversPiggybackedAckAndResponse_ThroughNoiseCancelAndXon()
    {
        var port = new FakeNcp();
        using var ash = new AshLayer(port);
        using var ezsp = new EzspClient(ash);
        await ash.ConnectAsync(3000); // RSTACK itself arrives via the read loop
        Assert.Equal(AshConnectionState.Connected, ash.State);

        // Answer our first DATA frame (networkState, legacy header) with a DATA frame: frmNum 0,
        // ackNum 1 acknowledges ours; the EZSP reply is seq 0, response ctrl, id 0x18, JoinedNetwork.
        port.OnWrite = w =>
        {
            // Control bytes with bit 7 set (RST, ACK, NAK) are not DATA frames, so only the host's
            // DATA frame gets a reply.
            if ((w[0] & 0x80) != 0) return;
            byte[] reply = FakeNcp.Frame(0x01, AshLayer.Randomize([0x00, 0x80, 0x18, 0x02]));
            // The XON lands after the reply's first two bytes, so the reader must drop it without
            // breaking the frame.
            port.Feed([0x55, 0x66, 0x1A, .. reply[..2], 0x11, .. reply[2..]]); // partial junk, CANCEL, XON
        };

        var rsp = await ezsp.SendAsync(EzspCmd.NetworkState, timeoutMs: 3000);

        Assert.Equal((ushort)0x18, rsp.FrameId);
        Assert.Equal(new byte[] { (byte)EmberNetworkStatus.JoinedNetwork }, rsp.Parameters);
        // 0x81 carries ackNum 1, the number after the NCP's frame 0.
        await FakeNcp.WaitUntil(() => port.WroteFrame(0x81)); // host ACKs the NCP frame
    }

    [Fact]
    public async Task ReadLoop_RejectsCorruptCrcWithNak()
    {
        var port = new FakeNcp();
        using var ash = new AshLayer(port);
        int delivered = 0;
        ash.FrameReceived += _ => delivered++;
        await ash.ConnectAsync(3000);

        byte[] frame = FakeNcp.Frame(0x00, AshLayer.Randomize([0x00, 0x90, 0x19, 0x90]));
        // Flipping one bit leaves the frame well-formed but with a CRC that no longer matches.
        frame[^2] ^= 0x01; // CRC low byte
        port.Feed(frame);

        // 0xA0 is a NAK whose ackNum stays 0, because the bad frame is not accepted.
        await FakeNcp.WaitUntil(() => port.WroteFrame(0xA0));
        Assert.Equal(0, delivered);
    }

    [Fact]
    public async Task ReadLoop_ConsecutiveReadErrors_MarkLinkFailed()
    {
        var port = new FakeNcp();
        // Short retry delays let the read errors pile up to Failed well inside the five-second
        // wait.
        using var ash = new AshLayer(port) { ReadErrorMinDelayMs = 1, ReadErrorMaxDelayMs = 5 };
        await ash.ConnectAsync(3000);
        var failed = new TaskCompletionSource();
        ash.StateChanged += s => { if (s == AshConnectionState.Failed) failed.TrySetResult(); };

        // From here every ReadByte throws an IOException; the handler is subscribed above, so the
        // Failed change cannot be missed.
        port.ReadError = true;

        await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ReadLoop_ErrorFrameFromNcp_DisconnectsTheLink()
    {
        var port = new FakeNcp();
        using var ash = new AshLayer(port);
        await ash.ConnectAsync(3000);

        port.Feed(FakeNcp.Frame(0xC2, [0x02, 0x51])); // ERROR: version, error code

        await FakeNcp.WaitUntil(() => ash.State == AshConnectionState.Disconnected);
    }

    [Fact]
    public async Task TrustCenterCallback_TellsAJoinFromALeave()
    {
        var port = new FakeNcp();
        using var ash = new AshLayer(port);
        using var ezsp = new EzspClient(ash);
        var seen = new BlockingCollection<DeviceJoinedEventArgs>();
        ezsp.DeviceJoined += (_, e) => seen.Add(e);
        await ash.ConnectAsync(3000);

        // trustCenterJoinHandler (legacy header, id 0x24): node 0x1234, its EUI64, status, decision, parent.
        static byte[] Callback(byte status) => AshLayer.Randomize([0x00, 0x90, 0x24, 0x34, 0x12, 1, 2, 3, 4, 5, 6, 7, 8, status, 0x00, 0x00, 0x00]);
        // Frame numbers 0 and 1 (bits 4–6 of the control byte) advance between the two callbacks.
        port.Feed(FakeNcp.Frame(0x00, Callback(0x01))); // unsecured join
        port.Feed(FakeNcp.Frame(0x10, Callback(0x02))); // device left

        Assert.True(seen.TryTake(out var joined, 3000));
        Assert.Equal((true, (ushort)0x1234), (joined.IsJoining, joined.NodeId));
        Assert.True(seen.TryTake(out var left, 3000));
        Assert.Equal((false, (ushort)0x1234), (left.IsJoining, left.NodeId));
    }

    [Fact]
    public void ZclBitmapsOf24To64Bits_AreShownAsHex()
    {
        // Type 0x1A reads three bytes little-endian, so 01 02 03 gives 0x030201, which is shown
        // without its leading zero.
        var (value, length) = ZclParser.ReadValue([0x01, 0x02, 0x03], 0x1A);
        Assert.Equal(3, length);
        Assert.Equal("0x30201", ZclParser.FormatValue(0x0101, 0x0040, 0x1A, value));
    }

    /// <summary>Serial port double playing the NCP: answers RST with RSTACK, records writes.</summary>
    private sealed class FakeNcp : ISerialPort
    {
        private readonly BlockingCollection<byte> _rx = new();
        /// <summary>
        /// The log is locked because the read loop and the test thread may both reach it.
        /// </summary>
        private readonly List<byte> _written = new();
        public Action<byte[]>? OnWrite;
        /// <summary>
        /// volatile because the read loop's thread reads this flag while the test thread sets it.
        /// </summary>
        public volatile bool ReadError;

        public bool IsOpen { get; private set; }
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
        public void DiscardBuffers() { }
        public void SetControlLines() { }
        public void Dispose() => IsOpen = false;

        public int ReadByte()
        {
            if (ReadError) throw new IOException("line fault");
            // A 20 ms wait with nothing queued ends in a TimeoutException, which stands for a
            // serial read timeout.
            return _rx.TryTake(out byte b, 20) ? b : throw new TimeoutException();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] w = buffer[offset..(offset + count)];
            lock (_written) _written.AddRange(w);
            // The prebuilt RST frame is answered with an RSTACK frame (control 0xC1); any other
            // write goes to OnWrite.
            if (w.AsSpan().SequenceEqual(Ash.RstFrame)) Feed(Frame(0xC1, [0x02, 0x0B]));
            else OnWrite?.Invoke(w);
        }

        public void Feed(byte[] bytes) { foreach (var b in bytes) _rx.Add(b); }

        public bool WroteFrame(byte ctrl)
        {
            // The whole stuffed frame with its closing flag is searched in the concatenated log,
            // so it is found even when it came across in more than one write.
            byte[] f = Frame(ctrl);
            lock (_written)
                return _written.ToArray().AsSpan().IndexOf(f) >= 0;
        }

        public static byte[] Frame(byte ctrl, byte[]? body = null)
        {
            // The two trailing zeros reserve room for the CRC, which is computed over everything
            // before them.
            byte[] raw = [ctrl, .. body ?? [], 0, 0];
            ushort crc = AshLayer.Crc16(raw.AsSpan(0, raw.Length - 2));
            raw[^2] = (byte)(crc >> 8);
            raw[^1] = (byte)crc;
            // Stuffing also covers the CRC bytes; only the closing 0x7E flag is added unescaped.
            return [.. AshLayer.Stuff(raw), 0x7E];
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms for up to 250 tries, about five seconds, then asserts once more so
            // that a miss fails the test.
            for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
            Assert.True(condition());
        }
    }
}
