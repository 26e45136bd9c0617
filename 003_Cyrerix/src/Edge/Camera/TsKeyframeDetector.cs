namespace Cyrerix.Edge.Camera;

/// <summary>
/// Finds video keyframes (random access points) in a live MPEG-TS feed so the snapshot
/// pipeline decodes only frames it can actually hand over instead of every frame in full.
///
/// The program association and program map tables are parsed from the same bytes to find the
/// program's video stream. All PID state is tracked across reads, so tables and packets may be
/// split over several buffers. Only the first program of the transport stream is followed.
/// </summary>
internal sealed class TsKeyframeDetector
{
    private const int PacketSize = 188;
    private const byte SyncByte = 0x47;
    private const int PatPid = 0x0000;

    private int _pmtPid = -1;
    private int _videoPid = -1;
    private bool _pmtSeen;

    /// <summary>Number of bytes at the end of the last buffer that belong to an incomplete packet.</summary>
    private int _partial;

    /// <summary>The bytes of that incomplete packet, completed from the start of the next buffer.</summary>
    private readonly byte[] _tail = new byte[PacketSize];

    /// <summary>PID of the program's video stream, once the latest PAT + PMT were both seen.</summary>
    internal int? VideoPid => _videoPid < 0 ? null : _videoPid;

    /// <summary>That stream's MPEG-TS stream_type, e.g. 0x1B H.264 or 0x24 H.265.</summary>
    internal byte? VideoStreamType { get; private set; }

    /// <summary>
    /// Inspects a chunk of a TS stream and reports whether it contains at least one keyframe for
    /// the program's video stream. Chunks need not be packet-aligned; the bytes of an incomplete
    /// packet at the end are accounted for on the next call.
    /// </summary>
    public bool ContainsKeyframe(ReadOnlySpan<byte> data)
    {
        var keyframe = false;
        var offset = Align(data);
        if (_partial > 0 && offset == PacketSize - _partial && _tail[0] == SyncByte)
        {
            data.Slice(0, offset).CopyTo(_tail.AsSpan(_partial));
            keyframe = Inspect(_tail);
        }
        while (offset >= 0 && offset + PacketSize <= data.Length)
        {
            if (data[offset] != SyncByte)
            {
                offset = FindSync(data, offset + 1);
                continue;
            }
            if (Inspect(data.Slice(offset, PacketSize)))
                keyframe = true;
            offset += PacketSize;
        }
        // The tail past the last whole packet is remembered for the next call. When no sync was
        // found (offset -1), nothing is carried over.
        _partial = offset >= 0 ? data.Length - offset : 0;
        data.Slice(data.Length - _partial).CopyTo(_tail);
        return keyframe;
    }

    /// <summary>First offset in <paramref name="data"/> where a packet boundary is found.</summary>
    private int Align(ReadOnlySpan<byte> data)
    {
        // Bytes left over from the previous buffer complete a packet here, so the next boundary
        // sits PacketSize - _partial in; e.g. 40 leftover bytes put it at 148. If no sync byte is
        // there, alignment is searched again from the start.
        var first = _partial == 0 ? 0 : PacketSize - _partial;
        if (first >= data.Length || data[first] != SyncByte)
            return FindSync(data, 0);
        return first;
    }

    /// <summary>
    /// First offset in <paramref name="data"/> where a sync byte follows at the next packet
    /// boundary, or -1. Checking one packet ahead keeps a stray 0x47 inside a payload from
    /// lining the walk up on the wrong boundary.
    /// </summary>
    private static int FindSync(ReadOnlySpan<byte> data, int from)
    {
        // A candidate within one packet of the end cannot be checked ahead, so it is accepted on
        // its own sync byte.
        for (var offset = from; offset + PacketSize <= data.Length; offset++)
            if (data[offset] == SyncByte
                && (offset + PacketSize >= data.Length || data[offset + PacketSize] == SyncByte))
                return offset;
        return -1;
    }

    /// <summary>Reads one complete packet; true when the video stream carries a random access point.</summary>
    private bool Inspect(ReadOnlySpan<byte> packet)
    {
        // PID is the low 5 bits of byte 1 plus byte 2; e.g. 0x41 0x00 gives PID 0x100 with the
        // unit-start bit set.
        var pid = (packet[1] & 0x1F) << 8 | packet[2];
        var unitStart = (packet[1] & 0x40) != 0;
        var hasAdaptation = (packet[3] & 0x20) != 0;
        var hasPayload = (packet[3] & 0x10) != 0;

        var payload = 4;
        var randomAccessPoint = false;
        if (hasAdaptation)
        {
            var adaptation = packet[4];
            // A zero-length adaptation field has no flags byte, so packet[5] is read only when
            // length is at least 1.
            randomAccessPoint = adaptation >= 1 && (packet[5] & 0x40) != 0;
            // Adaptation length excludes its own length byte; e.g. a length of 7 moves the payload
            // to 4 + 1 + 7 = 12. A field filling the packet leaves payload at or past 188, and the
            // check below then skips table parsing.
            payload += 1 + adaptation;
        }

        if (unitStart && hasPayload && payload < PacketSize)
        {
            if (pid == PatPid)
                ReadPat(packet.Slice(payload));
            else if (pid == _pmtPid)
                ReadPmt(packet.Slice(payload));
        }

        if (!randomAccessPoint)
            return false;

        // Until the PMT names a video stream, a random access point on any non-table PID counts;
        // afterwards only the chosen video stream is trusted.
        if (!_pmtSeen || _videoPid < 0)
            return pid != PatPid && pid != _pmtPid;
        return pid == _videoPid;
    }

    private void ReadPat(ReadOnlySpan<byte> payload)
    {
        if (!TrySection(payload, tableId: 0x00, out var section))
            return;
        // Program entries begin after 8 header bytes: table id, length, stream id, version and
        // section numbers. Each entry is 4 bytes.
        for (var entry = 8; entry + 4 <= section.Length; entry += 4)
        {
            var programNumber = section[entry] << 8 | section[entry + 1];
            if (programNumber == 0)
                continue; // the network PID, not a program
            var pid = (section[entry + 2] & 0x1F) << 8 | section[entry + 3];
            // A changed PMT PID drops the old video choice, so keyframes fall back to any
            // non-table PID until the new PMT arrives.
            if (pid != _pmtPid)
            {
                _pmtPid = pid;
                _pmtSeen = false;
                _videoPid = -1;
                VideoStreamType = null;
            }
            // Only the first real program is used; later entries are ignored.
            return;
        }
    }

    private void ReadPmt(ReadOnlySpan<byte> payload)
    {
        if (!TrySection(payload, tableId: 0x02, out var section) || section.Length < 12)
            return;
        // The elementary stream loop begins after 12 fixed bytes plus the program descriptors.
        var programInfoLength = (section[10] & 0x0F) << 8 | section[11];
        var es = 12 + programInfoLength;

        var videoPid = -1;
        byte? videoStreamType = null;
        while (es + 5 <= section.Length)
        {
            var streamType = section[es];
            var esInfoLength = (section[es + 3] & 0x0F) << 8 | section[es + 4];
            if (IsVideo(streamType))
            {
                videoPid = (section[es + 1] & 0x1F) << 8 | section[es + 2];
                videoStreamType = streamType;
                // The first video stream listed wins.
                break;
            }
            es += 5 + esInfoLength;
        }

        // A PMT with no video stream still marks the PMT as seen, with _videoPid left at -1.
        _videoPid = videoPid;
        VideoStreamType = videoStreamType;
        _pmtSeen = true;
    }

    /// <summary>
    /// Unpacks a packet payload's section — pointer field, table id and length, up to but not
    /// including the final CRC. Returns false unless all of it is in this payload.
    /// </summary>
    private static bool TrySection(ReadOnlySpan<byte> payload, byte tableId, out ReadOnlySpan<byte> section)
    {
        section = default;
        if (payload.Length < 1)
            return false;
        // The pointer field gives how many bytes precede the section; a pointer of 0 puts the
        // table id at offset 1.
        var start = 1 + payload[0];
        if (start + 3 > payload.Length || payload[start] != tableId)
            return false;
        var length = (payload[start + 1] & 0x0F) << 8 | payload[start + 2];
        if (length < 4 || start + 3 + length > payload.Length)
            return false;
        // Section length counts the bytes after the length field, including the 4-byte CRC. E.g. a
        // length of 13 yields 3 + 13 - 4 = 12 bytes.
        section = payload.Slice(start, 3 + length - 4);
        return true;
    }

    /// <summary>
    /// MPEG-1, MPEG-2, MPEG-4 part 2, H.264, H.265 and H.266 — the stream types treated as video.
    /// </summary>
    private static bool IsVideo(byte streamType) => streamType switch
    {
        0x01 or 0x02 or 0x10 or 0x1B or 0x24 or 0x33 => true,
        _ => false,
    };
}
