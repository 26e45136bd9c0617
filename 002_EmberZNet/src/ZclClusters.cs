/*
 * ZCL frame-type, cluster id and command id constants. Cluster ids are 16-bit and command ids are
 * one byte. Command ids are only unique within their cluster, so prefixes such as OnOff_ and
 * Cover_ record which cluster each one belongs to.
 */
namespace EmberZNet;

/// <summary>
/// ProfileWide marks global ZCL commands. ClusterSpecific marks commands such as those in ZclCmd.
/// </summary>
public enum ZclFrameType : byte
{
    ProfileWide = 0x00,
    ClusterSpecific = 0x01,
}

public static class ZclCluster
{
    public const ushort Groups = 0x0004;
    public const ushort OnOff = 0x0006;
    public const ushort LevelControl = 0x0008;
    public const ushort DoorLock = 0x0101;
    public const ushort WindowCovering = 0x0102;
    public const ushort Thermostat = 0x0201;
    public const ushort FanControl = 0x0202;
    public const ushort ColorControl = 0x0300;
    public const ushort Illuminance = 0x0400;
    public const ushort IasZone = 0x0500;
    public const ushort IasWarning = 0x0502;
    public const ushort Metering = 0x0702;
    public const ushort ElectricalMeasurement = 0x0B04;
}

/// <summary>
/// OnOff_Off, Cover_Up, Lock_Lock, IasWd_StartWarning and Groups_AddGroup all equal 0x00, so an id
/// means nothing without its cluster.
/// </summary>
public static class ZclCmd
{
    public const byte OnOff_Off = 0x00;
    public const byte OnOff_On = 0x01;
    public const byte OnOff_Toggle = 0x02;

    public const byte Level_MoveToLevel = 0x00;
    public const byte Level_MoveToLevelWithOnOff = 0x04;

    public const byte Color_MoveToHueAndSaturation = 0x06;
    public const byte Color_MoveToColorTemperature = 0x0A;

    public const byte Cover_Up = 0x00;
    public const byte Cover_Down = 0x01;
    public const byte Cover_Stop = 0x02;
    public const byte Cover_GoToLiftPercent = 0x05;

    public const byte Lock_Lock = 0x00;
    public const byte Lock_Unlock = 0x01;

    public const byte IasWd_StartWarning = 0x00;
    public const byte IasWd_Squawk = 0x01;

    public const byte Groups_AddGroup = 0x00;
    public const byte Groups_RemoveGroup = 0x03;
}
