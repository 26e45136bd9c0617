/*
 * Security flags combined by bitwise OR. TrustCenterUsesHashedLinkKey (0x0084) includes the 0x0004
 * bit, and StandardSecurityMode is zero, so HasFlag on it is always true.
 */
namespace EmberZNet;

[Flags]
public enum EmberInitialSecurityBitmask : ushort
{
    StandardSecurityMode = 0x0000,
    TrustCenterGlobalLinkKey = 0x0004,
    PreconfiguredNetworkKeyMode = 0x0008,
    HavePreconfiguredKey = 0x0100,
    HaveNetworkKey = 0x0200,
    RequireEncryptedKey = 0x0800,
    TrustCenterUsesHashedLinkKey = 0x0084,
    NoPreconfiguredKey = 0x1000,
    GetLinkKeyWhenJoining = 0x0400,
    DistributedTrustCenterMode = 0x0002,
}
