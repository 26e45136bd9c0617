/*
 * Holds the security settings sent to the NCP and flattens them through Serialize into one fixed
 * 43-byte buffer, with all multi-byte fields little-endian.
 */
namespace EmberZNet;

/// <summary>Initial security state passed to the NCP.</summary>
public class EmberInitialSecurityState
{
    public EmberInitialSecurityBitmask Bitmask { get; set; }
    /// <summary>
    /// Serialize copies exactly 16 bytes from this array, so a shorter array makes BlockCopy throw
    /// and any extra bytes are ignored; the same holds for NetworkKey.
    /// </summary>
    public byte[] PreconfiguredKey { get; set; } = new byte[16];
    public byte[] NetworkKey { get; set; } = new byte[16];
    public byte NetworkKeySequenceNumber { get; set; }
    public ulong PreconfiguredTrustCenterEui64 { get; set; }

    /// <summary>
    /// Serialize to 43 bytes:
    /// bitmask (2 LE), preconfiguredKey (16), networkKey (16),
    /// networkKeySequenceNumber (1), preconfiguredTrustCenterEui64 (8 LE).
    /// </summary>
    public byte[] Serialize()
    {
        var buf = new byte[43];
        buf[0] = (byte)((ushort)Bitmask & 0xFF);
        buf[1] = (byte)((ushort)Bitmask >> 8);
        Buffer.BlockCopy(PreconfiguredKey, 0, buf, 2, 16);
        Buffer.BlockCopy(NetworkKey, 0, buf, 18, 16);
        buf[34] = NetworkKeySequenceNumber;
        // Writes the EUI64 low byte first, with byte i holding bits 8i to 8i+7, so
        // 0x0102030405060708 lands as 08 07 06 05 04 03 02 01 at offsets 35 to 42.
        for (var i = 0; i < 8; i++)
            buf[35 + i] = (byte)(PreconfiguredTrustCenterEui64 >> (8 * i));
        return buf;
    }
}
