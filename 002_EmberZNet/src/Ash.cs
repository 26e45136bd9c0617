namespace EmberZNet;

/// <summary>ASH frame constants shared across all ASH implementation files.</summary>
internal static class Ash
{
    public const byte FLAG = 0x7E;
    public const byte ESCAPE = 0x7D;
    public const byte XOFF = 0x13; // flow control: stop sending
    /// <summary>
    /// Received SUBSTITUTE, CANCEL, XON and XOFF bytes never enter the frame buffer and are escaped
    /// when sent.
    /// </summary>
    public const byte SUBSTITUTE = 0x18; // substitute byte: replaces a byte received with a framing error
    public const byte CANCEL = 0x1A;   // abort current frame; NCP may send before RSTACK after power loss/reset
    public const byte XON = 0x11;   // flow control: resume sending

    // Pre-built RST frame: CTRL=0xC0, CRC=0x38BC (CRC16/CCITT-FALSE over [0xC0])
    public static readonly byte[] RstFrame = [0xC0, 0x38, 0xBC, FLAG];
}
