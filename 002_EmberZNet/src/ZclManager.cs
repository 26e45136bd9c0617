/*
 * Byte-backed mode enums for warning devices, squawks, siren level, thermostat system mode and fan
 * mode, so each member casts directly to a single byte.
 */
using System.Collections.Concurrent;

namespace EmberZNet;

public enum WarningMode : byte
{
    Stop = 0,
    Burglar = 1,
    Fire = 2,
    Emergency = 3,
    PolicePanic = 4,
    FirePanic = 5,
    EmergencyPanic = 6,
}

public enum SquawkMode : byte
{
    Armed = 0,
    Disarmed = 1,
}

public enum SirenLevel : byte
{
    Low = 0,
    Medium = 1,
    High = 2,
    VeryHigh = 3,
}

/// <summary>
/// Values skip 2 and 6; casting those bytes gives members with no name.
/// </summary>
public enum ThermostatSystemMode : byte
{
    Off = 0,
    Auto = 1,
    Cool = 3,
    Heat = 4,
    EmergencyHeat = 5,
    FanOnly = 7,
}

public enum FanMode : byte
{
    Off = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    On = 4,
    Auto = 5,
    Smart = 6,
}
