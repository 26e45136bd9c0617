/*
 * Decodes ZCL payloads into ZclAttributeRecord lists and renders them as console text. Both parse
 * methods walk the payload record by record: they read a little-endian attribute id, then a status
 * and/or type byte, and pass the rest to ReadValue. ReadValue returns how many bytes it consumed,
 * or -1 to stop the walk. FormatValue, ClusterName and AttributeName turn ids and decoded values
 * into text, and ParseDeviceAnnounce extracts both addresses from a Device_annce payload. Every
 * method is static and keeps no state.
 */
namespace EmberZNet;

/// <summary>
/// ZclAttributeRecord.Status is a raw byte, so compare it with these values by casting.
/// </summary>
public enum ZclStatus : byte
{
    Success = 0x00,
    Failure = 0x01,
    UnsupportedCluster = 0xC3,
    UnsupportedAttribute = 0x86,
    InvalidValue = 0x87,
    ReadOnly = 0x88,
    InsufficientSpace = 0x89,
    UnsupportedCommand = 0x81,
    InvalidField = 0x85,
    NotFound = 0x8B,
    Timeout = 0x94,
    NoRoute = 0xFD,
    NoResponse = 0xFE,
}

/// <summary>One parsed attribute record. <see cref="Value"/> is typed per the ZCL data-type byte.</summary>
public class ZclAttributeRecord
{
    public ushort AttributeId { get; init; }
    /// <summary>
    /// Always 0 from ParseAttributeReport. From ParseReadAttributeResponse it is the record's
    /// status byte, and a non-zero status leaves DataType 0 and Value null.
    /// </summary>
    public byte Status { get; init; }
    public byte DataType { get; init; }
    /// <summary>
    /// The boxed type is the one ReadValue chose, e.g. ushort for 0x21, short for 0x29, string for
    /// 0x41/0x42, and byte[] for types without their own case.
    /// </summary>
    public object? Value { get; init; }
}

/// <summary>
/// Parses ZCL attribute reports / read responses into typed <see cref="ZclAttributeRecord"/>s.
/// Supports the analog scalars used by sensors and IAS devices; complex types fall through to raw byte arrays.
/// </summary>
public static class ZclParser
{
    /// <summary>Parses a Report Attributes payload (attribute-id + datatype + value, repeated).</summary>
    public static List<ZclAttributeRecord> ParseAttributeReport(ReadOnlySpan<byte> payload)
    {
        var result = new List<ZclAttributeRecord>();
        var o = 0;
        // A record needs at least 3 bytes (2-byte id plus type), so 1 or 2 trailing bytes are
        // dropped. Example: 00 00 10 01 gives id 0x0000, type 0x10, Value true, and o ends at 4.
        while (o + 3 <= payload.Length)
        {
            var id = (ushort)(payload[o] | (payload[o + 1] << 8));
            o += 2;
            var type = payload[o++];
            var (val, size) = ReadValue(payload[o..], type);
            // An undecodable or truncated value ends the walk, because the next record's offset is
            // unknown. Records parsed before it are still returned.
            if (size < 0)
                break;

            result.Add(new ZclAttributeRecord { AttributeId = id, DataType = type, Value = val });
            // Type 0x00 consumes nothing, so the next record starts right after its type byte.
            o += size;
        }
        return result;
    }

    /// <summary>Parses a Read Attributes Response payload (id + status [+ datatype + value], repeated).</summary>
    public static List<ZclAttributeRecord> ParseReadAttributeResponse(ReadOnlySpan<byte> payload)
    {
        var result = new List<ZclAttributeRecord>();
        var o = 0;
        while (o + 3 <= payload.Length)
        {
            var id = (ushort)(payload[o] | (payload[o + 1] << 8));
            o += 2;
            var status = payload[o++];
            // A failed read carries no type or value, so the next record starts right after the
            // status byte. Example: 01 00 86 gives id 0x0001 with status 0x86.
            if (status != 0)
            {
                result.Add(new ZclAttributeRecord { AttributeId = id, Status = status });
                continue;
            }

            // A zero status with no type byte after it ends the walk without adding a record for
            // that id.
            if (o >= payload.Length)
                break;
            var type = payload[o++];

            var (val, size) = ReadValue(payload[o..], type);
            if (size < 0)
                break;

            result.Add(new ZclAttributeRecord { AttributeId = id, Status = status, DataType = type, Value = val });
            o += size;
        }
        return result;
    }

    /// <summary>Decodes a typed value from a ZCL frame: fixed-size numerics/enums, length-prefixed strings, 8-byte integers. Unknown types fall through to a raw byte array.</summary>
    public static (object? Value, int ConsumedBytes) ReadValue(ReadOnlySpan<byte> data, byte dataType)
    {
        // A size of 0 means type 0x00 or a type FixedSize does not list. Only 0x00 skips to the
        // fixed path, where it yields an empty byte array and consumes 0 bytes.
        var fixedSize = FixedSize(dataType);
        if (fixedSize == 0 && dataType != 0x00)
        {
            // One length byte, then that many bytes. 0x42 decodes as UTF-8 and 0x41 as uppercase
            // hex: 03 0A 0B 0C under 0x41 gives "0A0B0C" and consumes 4.
            if (dataType == 0x41 || dataType == 0x42)
            {
                if (data.Length < 1) return (null, -1);
                var len = data[0];
                // Length 0xFF gives a null value but still consumes the length byte, so parsing
                // continues.
                if (len == 0xFF) return (null, 1);
                if (data.Length < 1 + len) return (null, -1);
                var slice = data.Slice(1, len);
                return (dataType == 0x42
                    ? System.Text.Encoding.UTF8.GetString(slice)
                    : Convert.ToHexString(slice.ToArray()), 1 + len);
            }
            // Two-byte little-endian length: 05 00 plus five bytes consumes 7.
            if (dataType == 0x43 || dataType == 0x44)
            {
                if (data.Length < 2) return (null, -1);
                var len = data[0] | (data[1] << 8);
                if (data.Length < 2 + len) return (null, -1);
                var slice = data.Slice(2, len);
                return (dataType == 0x44
                    ? System.Text.Encoding.UTF8.GetString(slice)
                    : Convert.ToHexString(slice.ToArray()), 2 + len);
            }
            // Any other unlisted type stops both parse loops.
            return (null, -1);
        }

        // A truncated value reports -1 instead of throwing, which lets every arm below index up to
        // fixedSize - 1.
        if (data.Length < fixedSize)
            return (null, -1);

        // Each arm boxes its own CLR type, and FormatValue's patterns depend on it. 8-bit and
        // 16-bit unsigned values become byte or ushort, 24-bit and 32-bit become uint, 40-bit,
        // 48-bit and 0xF0 become ulong, and signed types become sbyte, short or int. 0x2A shifts
        // its 24 bits to the top of an int and back arithmetically, so FF FF FF gives -1 and 00 00
        // 80 gives -8388608. 0x39 is read by BitConverter in host byte order. Any other type
        // returns a copy of its raw bytes.
        object val = dataType switch
        {
            0x10 => data[0] != 0,
            0x20 => (byte)data[0],
            0x21 => (ushort)(data[0] | (data[1] << 8)),
            0x22 => data[0] | ((uint)data[1] << 8) | ((uint)data[2] << 16),
            0x23 => data[0] | ((uint)data[1] << 8) | ((uint)data[2] << 16) | ((uint)data[3] << 24),
            0x24 => ReadUnsigned(data, 5),
            0x25 => ReadUnsigned(data, 6),
            0x28 => (sbyte)data[0],
            0x29 => (short)(data[0] | (data[1] << 8)),
            0x2A => (int)((data[0] | (data[1] << 8) | ((uint)data[2] << 16)) << 8) >> 8,
            0x2B => data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24),
            0x39 => BitConverter.ToSingle(data[..4]),
            0x30 => data[0],
            0x31 => (ushort)(data[0] | (data[1] << 8)),
            0x18 => data[0],
            0x19 => (ushort)(data[0] | (data[1] << 8)),
            0xF0 => ReadU64(data),
            _ => data[..fixedSize].ToArray(),
        };

        return (val, fixedSize);
    }

    /// <summary>
    /// Little-endian assembly of the first bytes entries of d: 01 02 03 04 05 with bytes = 5 gives
    /// 0x0504030201. d must hold at least bytes entries, and at most 8 fit in the result.
    /// </summary>
    private static ulong ReadUnsigned(ReadOnlySpan<byte> d, int bytes)
    {
        ulong v = 0;
        for (var i = 0; i < bytes; i++) v |= (ulong)d[i] << (8 * i);
        return v;
    }

    /// <summary>
    /// Bit 7 is masked off first, so 0x83 and 0x03 both give "Battery". 0x00 and 0x07–0x7F give
    /// "Unknown".
    /// </summary>
    public static string PowerSourceName(byte value)
    {
        return (value & 0x7F) switch
        {
            0x01 or 0x02 => "Mains",
            0x03 => "Battery",
            0x04 => "DC",
            0x05 or 0x06 => "Emergency mains",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Needs at least 8 bytes; a shorter span throws IndexOutOfRangeException, so callers check the
    /// length first.
    /// </summary>
    private static ulong ReadU64(ReadOnlySpan<byte> d) =>
        d[0] | ((ulong)d[1] << 8) | ((ulong)d[2] << 16) | ((ulong)d[3] << 24)
        | ((ulong)d[4] << 32) | ((ulong)d[5] << 40) | ((ulong)d[6] << 48) | ((ulong)d[7] << 56);

    /// <summary>
    /// Byte widths of the fixed-size types, e.g. 0x23 → 4 and 0xF1 → 16. A 0 here sends ReadValue
    /// to its string handling.
    /// </summary>
    private static int FixedSize(byte t) => t switch
    {
        0x00 => 0,
        0x08 => 1, 0x09 => 2, 0x0A => 3, 0x0B => 4, 0x0C => 5, 0x0D => 6, 0x0E => 7, 0x0F => 8,
        0x10 => 1,
        0x18 => 1, 0x19 => 2, 0x1A => 3, 0x1B => 4, 0x1C => 5, 0x1D => 6, 0x1E => 7, 0x1F => 8,
        0x20 => 1, 0x21 => 2, 0x22 => 3, 0x23 => 4, 0x24 => 5, 0x25 => 6, 0x26 => 7, 0x27 => 8,
        0x28 => 1, 0x29 => 2, 0x2A => 3, 0x2B => 4, 0x2C => 5, 0x2D => 6, 0x2E => 7, 0x2F => 8,
        0x30 => 1, 0x31 => 2,
        0x38 => 2, 0x39 => 4, 0x3A => 8,
        0xE0 => 4, 0xE1 => 4, 0xE2 => 4,
        0xF0 => 8, 0xF1 => 16,
        _ => 0,
    };

    /// <summary>Human-readable rendering of a parsed ZCL value for console display.</summary>
    public static string FormatValue(ushort clusterId, ushort attrId, byte dataType, object? value)
    {
        if (value == null)
        {
            return "(null)";
        }

        // Cases are tried top to bottom and the first match wins, so cluster-specific cases must
        // stay above the generic ones. A typed case matches only if ReadValue boxed exactly that
        // type.
        switch (value)
        {
            // Any signed 16-bit value in these clusters, whatever the attribute, counts hundredths
            // of a degree: 2150 → "21.5 °C". The invariant culture keeps the decimal point a dot.
            case short rawT when clusterId is ZclCluster.Thermostat or 0x0402:
                return FormattableString.Invariant($"{rawT / 100.0:F1} °C");
            case int rawT when clusterId is ZclCluster.Thermostat or 0x0402:
                return FormattableString.Invariant($"{rawT / 100.0:F1} °C");
            // Only a boxed ushort matches: 5230 → "52.3 %RH".
            case ushort rawH when clusterId == 0x0405:
                return FormattableString.Invariant($"{rawH / 100.0:F1} %RH");
            case short rawP when clusterId == 0x0403:
                return $"{rawP} hPa";
            case bool b when clusterId == ZclCluster.OnOff && attrId == 0x0000:
                return b ? "ON" : "OFF";
            // Maps 0–254 to a percentage: 127 → 127/254×100 = 50 → "50% (127)".
            case byte level when clusterId == ZclCluster.LevelControl && attrId == 0x0000:
                return $"{Math.Round(level / 254.0 * 100.0):F0}% ({level})";
            case ushort zone when clusterId == ZclCluster.IasZone && attrId == 0x0002:
                return FormatZoneStatus(zone);
            // A var pattern matches any non-null value, so only cluster and attribute are checked
            // here. Bit 0 decides the result. Convert.ToUInt64 throws for a value that cannot be
            // converted, such as a byte[].
            case var occ when clusterId == 0x0406 && attrId == 0x0000:
                return (Convert.ToUInt64(occ) & 0x01) != 0 ? "OCCUPIED" : "CLEAR";
            // Counts half-percent steps: 150 → "75%".
            case var bat when clusterId == 0x0001 && attrId == 0x0021:
                return $"{Convert.ToInt32(bat) / 2.0:F0}%";
            case bool flag:
                return flag ? "true" : "false";
            // Types 0x1A–0x1F arrive as raw arrays and are rebuilt little-endian: 01 02 03 →
            // "0x30201".
            case byte[] rawMap when dataType is >= 0x1A and <= 0x1F:
                return FormattableString.Invariant($"0x{ReadUnsigned(rawMap, rawMap.Length):X}");
            // Only 0x18 and 0x19 reach here, since the array types were caught above. There is no
            // padding, so 5 → "0x5".
            case var enumVal when dataType is >= 0x18 and <= 0x1F:
                return FormattableString.Invariant($"0x{Convert.ToUInt64(enumVal):X}");
            // Padded to at least two hex digits: 5 → "0x05".
            case var mapVal when dataType is 0x30 or 0x31:
                return FormattableString.Invariant($"0x{Convert.ToUInt64(mapVal):X2}");
            // A byte[] that reaches here prints its type name, not its contents.
            default:
                return value.ToString() ?? "(null)";
        }
    }

    /// <summary>Decodes an IAS Zone status word into a pipe-separated flag summary (Alarm1, Tamper, BatteryLow, etc.).</summary>
    public static string FormatZoneStatusFlags(ushort status) => FormatZoneStatus(status);

    /// <summary>
    /// Only bits 0–7 are named, so 0x0100 alone reads "OK". Example: 0x0005 → "Alarm1|Tamper".
    /// </summary>
    private static string FormatZoneStatus(ushort status)
    {
        var flags = new List<string>();
        if ((status & 0x0001) != 0) flags.Add("Alarm1");
        if ((status & 0x0002) != 0) flags.Add("Alarm2");
        if ((status & 0x0004) != 0) flags.Add("Tamper");
        if ((status & 0x0008) != 0) flags.Add("BatteryLow");
        if ((status & 0x0010) != 0) flags.Add("SupervisionReports");
        if ((status & 0x0020) != 0) flags.Add("RestoreReports");
        if ((status & 0x0040) != 0) flags.Add("Trouble");
        if ((status & 0x0080) != 0) flags.Add("ACFault");
        return flags.Count == 0 ? "OK" : string.Join("|", flags);
    }

    /// <summary>Display name for a standard ZCL cluster id (or hex if unknown).</summary>
    public static string ClusterName(ushort id) => id switch
    {
        0x0000 => "Basic",
        0x0001 => "PowerConfig",
        0x0003 => "Identify",
        0x0004 => "Groups",
        0x0005 => "Scenes",
        0x0006 => "OnOff",
        0x0008 => "LevelControl",
        0x0019 => "OtaUpgrade",
        0x0020 => "PollControl",
        0x0021 => "GreenPowerProxy",
        0x0101 => "DoorLock",
        0x0102 => "WindowCovering",
        0x0201 => "Thermostat",
        0x0202 => "FanControl",
        0x0300 => "ColorControl",
        0x0400 => "IlluminanceMeasurement",
        0x0402 => "TemperatureMeasurement",
        0x0403 => "PressureMeasurement",
        0x0405 => "HumidityMeasurement",
        0x0406 => "OccupancySensing",
        0x0500 => "IasZone",
        0x0501 => "IasAce",
        0x0502 => "IasWd",
        0x0702 => "Metering",
        0x0B04 => "ElectricalMeasurement",
        0x0B05 => "DiagnosticsCluster",
        _ => $"0x{id:X4}",
    };

    /// <summary>Display name for a known (cluster, attribute) pair.</summary>
    public static string AttributeName(ushort clusterId, ushort attrId)
    {
        // Clusters with a when guard name a single attribute. Their other attributes, and all
        // unlisted clusters, fall through to hex: (0x0101, 0x0001) → "0x0001". Names omit the
        // cluster, so 0x0402 and 0x0405 both give "MeasuredValue".
        switch (clusterId)
        {
            case 0x0000:
                return attrId switch
                {
                    0x0000 => "ZCLVersion",
                    0x0001 => "AppVersion",
                    0x0002 => "StackVersion",
                    0x0003 => "HWVersion",
                    0x0004 => "ManufacturerName",
                    0x0005 => "ModelIdentifier",
                    0x0006 => "DateCode",
                    0x0007 => "PowerSource",
                    0x4000 => "SWBuildID",
                    _ => $"0x{attrId:X4}",
                };
            case 0x0006:
                return attrId switch { 0x0000 => "OnOff", 0x4000 => "GlobalSceneControl", 0x4001 => "OnTime", 0x4002 => "OffWaitTime", _ => $"0x{attrId:X4}" };
            case 0x0008:
                return attrId switch { 0x0000 => "CurrentLevel", 0x0001 => "RemainingTime", 0x0010 => "OnOffTransitionTime", _ => $"0x{attrId:X4}" };
            case 0x0402:
                return attrId switch { 0x0000 => "MeasuredValue", 0x0001 => "MinMeasuredValue", 0x0002 => "MaxMeasuredValue", _ => $"0x{attrId:X4}" };
            case 0x0405:
                return attrId switch { 0x0000 => "MeasuredValue", 0x0001 => "MinMeasuredValue", 0x0002 => "MaxMeasuredValue", _ => $"0x{attrId:X4}" };
            case 0x0406:
                return attrId switch { 0x0000 => "Occupancy", 0x0001 => "OccupancySensorType", _ => $"0x{attrId:X4}" };
            case 0x0500:
                return attrId switch { 0x0000 => "ZoneState", 0x0001 => "ZoneType", 0x0002 => "ZoneStatus", 0x0010 => "IAS_CIE_Address", 0x0011 => "ZoneID", _ => $"0x{attrId:X4}" };
            case 0x0201:
                return attrId switch { 0x0000 => "LocalTemperature", 0x0011 => "OccupiedCoolingSetpoint", 0x0012 => "OccupiedHeatingSetpoint", 0x001C => "SystemMode", _ => $"0x{attrId:X4}" };
            case 0x0101 when attrId == 0x0000:
                return "LockState";
            case 0x0102 when attrId == 0x0008:
                return "CurrentPositionLiftPercentage";
            case 0x0202 when attrId == 0x0000:
                return "FanMode";
            case 0x0300 when attrId == 0x0007:
                return "ColorTemperatureMireds";
            case 0x0400 when attrId == 0x0000:
                return "MeasuredValue";
            case 0x0702:
                return attrId switch { 0x0000 => "CurrentSummationDelivered", 0x0300 => "UnitOfMeasure", 0x0301 => "Multiplier", 0x0302 => "Divisor", 0x0400 => "InstantaneousDemand", _ => $"0x{attrId:X4}" };
            case 0x0B04:
                return attrId switch { 0x0505 => "RmsVoltage", 0x0508 => "RmsCurrent", 0x050B => "ActivePower", 0x0604 => "AcPowerMultiplier", 0x0605 => "AcPowerDivisor", _ => $"0x{attrId:X4}" };
            case 0x0001:
                return attrId switch { 0x0020 => "BatteryVoltage", 0x0021 => "BatteryPercentageRemaining", _ => $"0x{attrId:X4}" };
        }

        return $"0x{attrId:X4}";
    }

    /// <summary>Parses a ZDO Device_annce payload (seq + nwkAddr + IEEE eui64) into (shortId, eui64); null if malformed.</summary>
    public static (ushort ShortId, ulong Eui64)? ParseDeviceAnnounce(ReadOnlySpan<byte> payload)
    {
        // 11 bytes = 1 sequence byte + 2-byte network address + 8-byte IEEE address. Any bytes
        // after these are ignored.
        if (payload.Length < 11)
        {
            return null;
        }

        // Little-endian: a payload starting 01 34 12 gives ShortId 0x1234.
        var shortId = (ushort)(payload[1] | (payload[2] << 8));
        var eui = ReadU64(payload[3..]);
        return (shortId, eui);
    }
}
