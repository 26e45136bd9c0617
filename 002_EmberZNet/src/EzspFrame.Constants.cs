/*
 * Wire-level constants for the EZSP host protocol: status enums, message, network, node and scan
 * type enums, and static classes of ids for commands, policies, decisions, values and
 * configuration. Ids in different classes reuse the same numbers (0x01 is a config id, a value id
 * and a decision), so the class a constant comes from fixes its meaning. Because these are const,
 * each value is copied into every caller at compile time, so a change takes effect only once
 * dependent code is rebuilt.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace EmberZNet;

/// <summary>
/// The backing byte is the status byte itself, so a raw byte casts straight to this enum. Members
/// are not in numeric order. A byte with no member still casts, but prints as its number.
/// </summary>
public enum EmberStatus : byte
{
    Success = 0x00,
    ErrFatal = 0x01,
    InvalidArgument = 0x02,
    NotFound = 0x03,

    InvalidCall = 0x70,
    InvalidEndpoint = 0x71,
    NetworkBusy = 0x73,
    MessageTooLong = 0x74,
    BindingHasChanged = 0x75,
    MaxMessageLimitReached = 0xB3,
    MessageExpired = 0xB5,
    NoBindings = 0xB7,
    NoResponse = 0xBA,
    SendUnsuccessful = 0xBB,
    TransmitUnderflow = 0xBC,
    AddressTableIndexOutOfRange = 0xA0,
    AlreadyExists = 0xA9,
    NetworkIsUp = 0x90,
    NetworkIsDown = 0x91,
    NotJoined = 0x93,
    MoveFailed = 0x96,
    CannotJoinAsRouter = 0x98,
    NodeIdChanged = 0x99,
    PanIdChanged = 0x9A,
    NoBeacons = 0xAB,
    JoinFailed = 0x94,
    SecurityDataInvalid = 0xBD,
    KeyNotAuthorized = 0xBE,
    SecurityConfigurationInvalid = 0x5C,
    InternalError = 0xFF, // host-side: reply had no status byte; 0xF0-0xFF is app-error space
}

/// <summary>
/// Each Loopback variant sits one above its plain counterpart, e.g. Multicast 0x02 and
/// MulticastLoopback 0x03.
/// </summary>
public enum EmberIncomingMessageType : byte
{
    Unicast = 0x00,
    UnicastReply = 0x01,
    Multicast = 0x02,
    MulticastLoopback = 0x03,
    Broadcast = 0x04,
    BroadcastLoopback = 0x05,
}

public enum EmberOutgoingMessageType : byte
{
    Direct = 0x00,
    ViaAddressTable = 0x01,
    ViaBinding = 0x02,
    Multicast = 0x03,
    Broadcast = 0x04,
    BroadcastWithAlias = 0x05,
    MulticastWithAlias = 0x06,
}

public enum EmberNetworkStatus : byte
{
    NoNetwork = 0x00,
    JoiningNetwork = 0x01,
    JoinedNetwork = 0x02,
    JoinedNetworkNoParent = 0x03,
    LeavingNetwork = 0x04,
}

public enum EmberNodeType : byte
{
    UnknownDevice = 0x00,
    Coordinator = 0x01,
    Router = 0x02,
    EndDevice = 0x03,
    SleepyEndDevice = 0x04,
}

public enum EmberScanType : byte
{
    /// <summary>Scan the energy level on each specified channel.</summary>
    EnergyDetect = 0x00,
    /// <summary>Scan for a valid network on each specified channel.</summary>
    ActiveScan = 0x01,
}

/// <summary>
/// A separate status space from EmberStatus: both use 0x00 for success, but InvalidCall is 0x0C
/// here and 0x70 there, so the two must not be mixed.
/// </summary>
public static class EzspStatus
{
    public const byte Success = 0x00;
    public const byte InvalidCall = 0x0C;
    public const byte InvalidValue = 0x25;
}

/// <summary>
/// 16-bit frame ids listed in no numeric order. No two names share a value, so check for an
/// existing id before adding one.
/// </summary>
public static class EzspCmd
{
    public const ushort Version = 0x0000;
    public const ushort GetConfigurationValue = 0x0052;
    public const ushort SetConfigurationValue = 0x0053;
    public const ushort GetValue = 0x00AA;
    public const ushort SetValue = 0x00AB;
    public const ushort SetPolicy = 0x0055;
    public const ushort GetPolicy = 0x0056;
    public const ushort AddEndpoint = 0x0002;
    public const ushort Echo = 0x0081;
    public const ushort GetLibraryStatus = 0x0001;
    public const ushort GetXncpInfo = 0x0013;
    public const ushort NetworkInit = 0x0017;
    public const ushort NetworkState = 0x0018;
    public const ushort StartScan = 0x001A;
    public const ushort StopScan = 0x001D;
    public const ushort FormNetwork = 0x001E;
    public const ushort JoinNetwork = 0x001F;
    public const ushort LeaveNetwork = 0x0020;
    public const ushort PermitJoining = 0x0022;
    public const ushort GetNodeId = 0x0027;
    public const ushort GetEui64 = 0x0026;
    public const ushort GetNetworkParameters = 0x0028;
    public const ushort GetParentChildParameters = 0x0029;
    public const ushort SendUnicast = 0x0034;
    public const ushort SendBroadcast = 0x0036;
    public const ushort SendMulticast = 0x0038;
    public const ushort SendReply = 0x0039;
    public const ushort SetInitialSecurityState = 0x0068;
    public const ushort GetCurrentSecurityState = 0x0069;
    public const ushort GetKey = 0x006A;
    public const ushort AddOrUpdateKeyTableEntry = 0x0066;
    public const ushort FindKeyTableEntry = 0x0075;
    public const ushort GetBinding = 0x002C;
    public const ushort SetBinding = 0x002D;
    public const ushort DeleteBinding = 0x002F;
    public const ushort BindingIsActive = 0x002E;
    public const ushort SendUnicastTarget = 0x003E;
    public const ushort EnergyScanRequest = 0x009C;
    public const ushort StackStatusHandler = 0x0019;
    public const ushort IncomingMessageHandler = 0x0045;
    public const ushort MessageSentHandler = 0x003F;
    public const ushort TrustCenterJoinHandler = 0x0024;
    public const ushort ChildJoinHandler = 0x0023;
    public const ushort EnergyScanResultHandler = 0x0048;
    public const ushort ScanCompleteHandler = 0x001C;
    public const ushort NetworkFoundHandler = 0x001B;
    public const ushort IncomingRouteRecordHandler = 0x0059;
    public const ushort ZigbeeKeyEstablishmentHandler = 0x009B;
}

/// <summary>
/// AllowPreconfiguredKeyJoins and AllowJoins are both 0x01, so a decision byte cannot be mapped
/// back to a single name.
/// </summary>
public static class EzspDecision
{
    public const byte AllowPreconfiguredKeyJoins = 0x01;
    public const byte AllowJoins = 0x01;
    public const byte AllowUnsecuredRejoins = 0x02;
    public const byte AllowTcKeyRequestsAndSendCurrentKey = 0x51;
    public const byte DenyAppKeyRequests = 0x60;
}

public static class EzspPolicy
{
    public const byte TrustCenter = 0x00;
    public const byte TcKeyRequest = 0x05;
    public const byte AppKeyRequest = 0x06;
}

/// <summary>
/// Listed in ascending order with gaps, e.g. nothing at 0x05, 0x06 or 0x0D–0x0F.
/// </summary>
public static class EzspValue
{
    public const byte TokenStackNodeData = 0x00;
    public const byte MacPassthroughFlags = 0x01;
    public const byte EmbersimPassthroughEnabled = 0x02;
    public const byte EndDeviceKeepAliveSupportMode = 0x03;
    public const byte EndDeviceTimeout = 0x04;
    public const byte FreeBuffers = 0x07;
    public const byte UartSynchCallbacks = 0x08;
    public const byte MaximumIncomingTransferSize = 0x09;
    public const byte MaximumOutgoingTransferSize = 0x0A;
    public const byte StackTokenWritingEnabled = 0x0B;
    public const byte StackLibraryStatus = 0x0C;
    public const byte EndDeviceBatteryLifeSupport = 0x10;
    public const byte RadioHoldOff = 0x14;
    public const byte ExtendedSecurityBitmask = 0x15;
    public const byte NwkFrameCounterValue = 0x16;
    public const byte ApsFrameCounter = 0x17;
    public const byte RetryQueueSize = 0x18;
    public const byte CcaThreshold = 0x1A;
}

/// <summary>
/// Not sorted: StackProfile 0x0C and SecurityLevel 0x0B come after BroadcastTableSize 0x0F, so scan
/// the whole list when looking for a free id.
/// </summary>
public static class EzspConfig
{
    public const byte PacketBufferCount = 0x01;
    public const byte NeighborTableSize = 0x02;
    public const byte ApsUnicastMessageCount = 0x03;
    public const byte BindingTableSize = 0x04;
    public const byte AddressTableSize = 0x05;
    public const byte MulticastTableSize = 0x06;
    public const byte RouteTableSize = 0x07;
    public const byte DiscoveryTableSize = 0x08;
    public const byte BroadcastTableSize = 0x0F;
    public const byte StackProfile = 0x0C;
    public const byte SecurityLevel = 0x0B;
    public const byte MaxHops = 0x10;
    public const byte MaxEndDeviceChildren = 0x11;
    public const byte IndirectTransmissionTimeout = 0x18;
    public const byte EndDevicePollTimeout = 0x19;
    public const byte TxPowerMode = 0x22;
    public const byte DisableRelay = 0x29;
    public const byte TrustCenterAddressCacheSize = 0x1E;
}
