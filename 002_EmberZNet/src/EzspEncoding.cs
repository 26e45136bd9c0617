/*
 * Builds and parses EZSP frames: Encode and EncodeLegacy put a sequence, frame-control and
 * frame-ID header in front of the parameter bytes, and Decode splits a received buffer back into
 * an EzspFrame. The bytes alone don't show which header format was used, so the caller must pass
 * that choice to Decode. The ReadU16, ReadU64, WriteU16 and WriteU32 helpers move little-endian
 * integers at a given offset and check no bounds beyond the array's own.
 */
namespace EmberZNet;

/// <summary>Encoding and decoding of EZSP frames and little-endian fields.</summary>
public static class EzspEncoding
{
    // Third byte of the extended header
    private const byte ExtendedHeaderHigh = 0x01;

    /// <summary>Extended 5-byte header: seq, frameCtrl, 0x01, frameId (2 LE), then parameters.</summary>
    public static byte[] Encode(byte sequence, ushort frameId, ReadOnlySpan<byte> parameters, byte frameCtrl = 0)
    {
        var buf = new byte[5 + parameters.Length];
        buf[0] = sequence;
        buf[1] = frameCtrl;
        buf[2] = ExtendedHeaderHigh;
        buf[3] = (byte)(frameId & 0xFF);
        buf[4] = (byte)(frameId >> 8);
        parameters.CopyTo(buf.AsSpan(5));
        return buf;
    }

    /// <summary>Legacy 3-byte header: seq, frameCtrl, frameId, then parameters.</summary>
    public static byte[] EncodeLegacy(byte sequence, byte frameId, ReadOnlySpan<byte> parameters, byte frameCtrl = 0)
    {
        var buf = new byte[3 + parameters.Length];
        buf[0] = sequence;
        buf[1] = frameCtrl;
        buf[2] = frameId;
        parameters.CopyTo(buf.AsSpan(3));
        return buf;
    }

    /// <summary>Decode a frame; returns null when shorter than 3 bytes.</summary>
    public static EzspFrame? Decode(byte[] data, bool useExtendedHeader = false)
    {
        if (data.Length < 3) return null;

        var frame = new EzspFrame { Sequence = data[0] };
        // When the extended flag is set but the buffer has only 3 or 4 bytes, parsing falls back
        // to the legacy layout, so such a buffer still yields a frame with a one-byte ID.
        if (useExtendedHeader && data.Length >= 5)
        {
            frame.FrameCtrl  = data[1];
            frame.FrameId    = (ushort)(data[3] | (data[4] << 8));
            frame.Parameters = data.Length > 5 ? data[5..] : Array.Empty<byte>();
        }
        else
        {
            frame.FrameCtrl  = data[1];
            frame.FrameId    = data[2];
            frame.Parameters = data.Length > 3 ? data[3..] : Array.Empty<byte>();
        }
        return frame;
    }

    public static ushort ReadU16(byte[] data, int offset) =>
        (ushort)(data[offset] | (data[offset + 1] << 8));

    public static ulong ReadU64(byte[] data, int offset)
    {
        ulong value = 0;
        // Shifts bytes in from the highest offset down, so bytes 01 00 00 00 00 00 00 00 give 1
        // and 00 00 00 00 00 00 00 01 give 0x0100000000000000.
        for (var i = 7; i >= 0; i--)
            value = (value << 8) | data[offset + i];
        return value;
    }

    public static void WriteU16(byte[] buf, int offset, ushort value)
    {
        buf[offset]     = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)(value >> 8);
    }

    public static void WriteU32(byte[] buf, int offset, uint value)
    {
        buf[offset]     = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        buf[offset + 3] = (byte)((value >> 24) & 0xFF);
    }
}
