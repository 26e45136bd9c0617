namespace EmberZNet;

/// <summary>Network parameters used to form or join a network.</summary>
public class EmberNetworkParameters
{
    public byte[] ExtendedPanId { get; set; } = new byte[8];
    public ushort PanId { get; set; } = 0xFFFF;
    public sbyte RadioTxPower { get; set; } = 3;
    public byte RadioChannel { get; set; } = 15;
    public byte JoinMethod { get; set; }
    public ushort NwkManagerId { get; set; }
    public byte NwkUpdateId { get; set; }

    // Channel mask, channels 11–26
    public uint Channels { get; set; } = 0x07FFF800;

    /// <summary>
    /// Serialize to 16 bytes:
    /// extendedPanId (8), panId (2 LE), radioTxPower, radioChannel, joinMethod,
    /// nwkManagerId (2 LE), nwkUpdateId.
    /// </summary>
    public byte[] Serialize()
    {
        var buf = new byte[16];
        // ExtendedPanId must hold at least 8 bytes or BlockCopy throws.
        Buffer.BlockCopy(ExtendedPanId, 0, buf, 0, 8);
        // Little-endian: PAN ID 0x1A62 becomes 0x62, 0x1A.
        buf[8]  = (byte)(PanId & 0xFF);
        buf[9]  = (byte)(PanId >> 8);
        // Negative TX power keeps its two's-complement byte, so -2 is 0xFE.
        buf[10] = (byte)RadioTxPower;
        buf[11] = RadioChannel;
        buf[12] = JoinMethod;
        buf[13] = (byte)(NwkManagerId & 0xFF);
        buf[14] = (byte)(NwkManagerId >> 8);
        buf[15] = NwkUpdateId;
        return buf;
    }
}
