namespace EmberZNet;

/// <summary>
/// Builders for command bodies: IAS Warning Device (Start Warning / Squawk)
/// and the ZDO management leave request. Caller supplies values in wire order.
/// </summary>
internal static class ZclPayloads
{
    /// <summary>
    /// Start Warning (cluster 0x0502, cmd 0x00):
    /// [Mode<<4 | Strobe<<2 | SirenLevel][Duration lo][Duration hi]
    /// [StrobeDutyCycle][StrobeLevel].
    /// </summary>
    public static byte[] StartWarning(WarningMode mode, bool strobe, SirenLevel level,
        ushort durationSeconds, byte strobeDutyCycle = 50, SirenLevel strobeLevel = SirenLevel.Medium)
    {
        // Only the low two bits of the siren level are kept, so a level outside 0..3 cannot spill
        // into the strobe bit.
        byte b0 = (byte)(((byte)mode << 4) | ((strobe ? 1 : 0) << 2) | ((byte)level & 0x03));
        // Duration is written little-endian: 300 seconds gives 0x2C then 0x01.
        return new[]
        {
            b0,
            (byte)(durationSeconds & 0xFF),
            (byte)(durationSeconds >> 8),
            strobeDutyCycle,
            (byte)strobeLevel,
        };
    }

    /// <summary>Squawk (cluster 0x0502, cmd 0x01): [Mode<<4 | Strobe<<3 | SirenLevel].</summary>
    public static byte[] Squawk(SquawkMode mode, bool strobe, SirenLevel level)
        => new[] { (byte)(((byte)mode << 4) | ((strobe ? 1 : 0) << 3) | ((byte)level & 0x03)) };

    /// <summary>
    /// MGMT_LEAVE_REQ payload: 8-byte DeviceIEEE LE + 1-byte
    /// Rejoin<<7|RmvChildren<<6|ReqAsPossParent.
    /// </summary>
    public static byte[] MgmtLeave(ulong eui64, bool rejoin)
    {
        // Eight address bytes followed by one flags byte.
        var p = new byte[9];
        // Least significant byte first, so 0x0102030405060708 is written as 08 07 06 05 04 03 02
        // 01.
        for (int i = 0; i < 8; i++)
            p[i] = (byte)(eui64 >> (8 * i));
        // Only the rejoin bit (bit 7) is ever set; remove-children stays clear.
        p[8] = rejoin ? (byte)0x80 : (byte)0x00;
        return p;
    }
}
