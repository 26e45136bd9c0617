/*
 * Parses the header of a ZCL frame into an immutable object. Parse decodes the frame-control bits,
 * reads the optional manufacturer code, then the sequence and command bytes, and copies whatever
 * follows as the payload. A truncated field returns null rather than throwing.
 */
namespace EmberZNet;

/// <summary>A parsed ZCL frame.</summary>
public class ZclFrame
{
    public const byte CmdReadAttributes         = 0x00;
    public const byte CmdReadAttributesResponse = 0x01;
    public const byte CmdReportAttributes       = 0x0A;
    public const byte CmdDefaultResponse        = 0x0B;

    public ZclFrameType FrameType { get; init; }
    public bool ManufacturerSpecific { get; init; }
    public bool Direction { get; init; }
    public bool DisableDefaultResponse { get; init; }
    public ushort? ManufacturerCode { get; init; }
    public byte Sequence { get; init; }
    public byte Command { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Parse a ZCL frame: frame control, optional manufacturer code (2 LE),
    /// sequence, command, payload.  Returns null when the data is too short.
    /// </summary>
    public static ZclFrame? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 3) return null;

        var frameControl           = data[0];
        // The low two bits give the frame type, and bits 2, 3 and 4 flag manufacturer-specific,
        // direction and disable default response; for example, control byte 0x18 gives type 0 with
        // direction set and default response disabled.
        var frameType              = (ZclFrameType)(byte)(frameControl & 0x03);
        var manufacturerSpecific   = (frameControl & 0x04) != 0;
        var direction              = (frameControl & 0x08) != 0;
        var disableDefaultResponse = (frameControl & 0x10) != 0;

        var offset = 1;
        ushort? manufacturerCode = null;
        if (manufacturerSpecific)
        {
            // A manufacturer-specific frame needs at least 5 bytes (control, two code bytes,
            // sequence and command), so a 4-byte one returns null.
            if (data.Length < offset + 2) return null;
            manufacturerCode = (ushort)(data[offset] | (data[offset + 1] << 8));
            offset += 2;
        }

        if (data.Length < offset + 2) return null;
        var sequence = data[offset++];
        var command  = data[offset++];
        // The payload is empty when the frame ends right after the command byte.
        var payload  = data[offset..].ToArray();

        return new ZclFrame
        {
            FrameType              = frameType,
            ManufacturerSpecific   = manufacturerSpecific,
            Direction              = direction,
            DisableDefaultResponse = disableDefaultResponse,
            ManufacturerCode       = manufacturerCode,
            Sequence               = sequence,
            Command                = command,
            Payload                = payload
        };
    }
}
