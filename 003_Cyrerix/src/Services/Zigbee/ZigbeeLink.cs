using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

using EmberZNet;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// The edge wire contract: the process that drives the Zigbee coordinator and the hub speak
/// newline-delimited JSON, one message per line, and this is the whole contract. Every value
/// crosses as a primitive, a string, an array, a JSON element, or an enum name.
///
/// JSON member names are camelCase. The `type` discriminator rides inside every message, which
/// keeps the framing a plain line protocol.
/// </summary>
public static class ZigbeeLink
{
    /// <summary>
    /// A peer checks this value from Hello. Changing the shape of any record below is a change to
    /// this number.
    /// </summary>
    public const int Protocol = 1;

    // Header that carries the shared secret the peer presents.
    public const string SecretHeader = "X-Edge-Secret";

    /// <summary>
    /// One frame is this many bytes at most; a peer that reaches the cap without a newline has
    /// lost framing.
    /// </summary>
    public const int MaxMessageBytes = 256 * 1024;

    /// <summary>How long a command's result is waited for.</summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reads. WhenWritingNull leaves
    /// unset OpArgs members off the wire, so a missing field and an explicit null read back the
    /// same way. Enums cross as their names, so renaming an enum member changes the wire contract.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] Encode<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, Json);

    public static T? Decode<T>(ReadOnlySpan<byte> json) => JsonSerializer.Deserialize<T>(json, Json);

    /// <summary>
    /// Reads just the `type` discriminator, for dispatching a line before its payload is
    /// decoded into a concrete message.
    /// </summary>
    public static string TypeOf(ReadOnlySpan<byte> json)
    {
        // A catch for JsonException alone also covers empty input, because Utf8JsonReader reports
        // an empty or incomplete value as a JsonException.
        try
        {
            var reader = new Utf8JsonReader(json);
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            // JsonDocument.ParseValue reads only the first JSON value, so trailing bytes after the
            // root are ignored. A root that is an array, a number or a string yields no type, and
            // a type that is present but not a string throws InvalidOperationException rather than
            // JsonException.
            return document.RootElement.ValueKind is JsonValueKind.Object
                   && document.RootElement.TryGetProperty("type", out JsonElement type)
                ? type.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            // A malformed or truncated frame yields no type instead of crashing the read loop.
            return "";
        }
    }

    /// <summary>
    /// Converts a coordinator report to its wire form. Raw crosses as exactly one JSON value:
    /// a byte[] as a base64 string, a string, a bool, or a number; anything else as nothing.
    /// </summary>
    public static Report ToMessage(DeviceReportEventArgs r)
    {
        // Any value that ZigbeeFeatures.Num cannot turn into a number is dropped here and crosses
        // as no Raw at all. Because a byte[] crosses as a base64 string, FromMessage gives it back
        // as a string and not as bytes.
        JsonElement? raw = r.Raw switch
        {
            null         => null,
            byte[] bytes => JsonSerializer.SerializeToElement(Convert.ToBase64String(bytes)),
            string text  => JsonSerializer.SerializeToElement(text),
            bool b       => JsonSerializer.SerializeToElement(b),
            _ when ZigbeeFeatures.Num(r.Raw) is { } n => JsonSerializer.SerializeToElement(n),
            _ => null,
        };
        // The Eui goes out through ZigbeeAddress.Format and is read back in FromMessage with
        // ulong.Parse as bare hex, so the two formats have to stay matched or every report fails
        // to decode. A prefix or separator, for example, would not parse.
        return new Report(ZigbeeAddress.Format(r.Eui64),
                          r.Endpoint, r.ClusterId, r.Kind, r.AttributeId, r.CommandId, r.DataType,
                          raw, r.Formatted, r.Lqi);
    }

    /// <summary>Rebuilds a coordinator report from its wire form, with Raw and Formatted
    /// set and the receive time stamped now.</summary>
    public static DeviceReportEventArgs FromMessage(Report m) => new()
    {
        Eui64 = ulong.Parse(m.Eui, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        Endpoint = m.Ep,
        ClusterId = m.Cluster,
        Kind = m.Kind,
        AttributeId = m.Attr,
        CommandId = m.Cmd,
        DataType = m.DataType,
        Raw = m.Raw is { } raw ? raw.ValueKind switch
        {
            // Comes back as exactly one of string, bool, number, or nothing — never a raw
            // JsonElement.
            JsonValueKind.True   => true,
            JsonValueKind.False  => false,
            JsonValueKind.Number => raw.GetDouble(),
            JsonValueKind.String => raw.GetString(),
            _                    => null,
        } : null,
        Formatted = m.Formatted,
        Lqi = m.Lqi,
        ReceivedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Executes a command against the coordinator and reports the outcome. A missing argument
    /// takes the op's own default; an unknown op is answered with an unsupported-command status.
    /// </summary>
    public static async Task<ZclStatus> ExecuteAsync(IZigbeeCoordinator c, Command m, CancellationToken ct)
    {
        OpArgs a = m.Args;
        // Only permitJoin ignores the target. Every other op passes an empty Eui through to the
        // coordinator when none was sent.
        string eui = m.Eui ?? "";
        if (m.Op == "permitJoin")
        {
            // A null or zero Seconds closes the join window rather than opening one. Permit join
            // is always answered with Success, because the open and close calls return no status.
            if (a.Seconds is > 0)
                await c.OpenJoinWindowAsync(a.Seconds!.Value, ct);
            else
                await c.CloseJoinWindowAsync(ct);
            return ZclStatus.Success;
        }
        // The defaults below take effect only when an argument is absent. For example, a level
        // command with no Level sets level 0 with a transition of 0, and a lock command with no
        // Locked locks the device. A setpoint of 2000 is 20.00 degC in the 0.01 degC unit of
        // OpArgs.Setpoint.
        return m.Op switch
        {
            "remove" => await c.RemoveDeviceAsync(eui, ct)
                ? ZclStatus.Success : ZclStatus.NotFound,
            "onoff" => await c.SetOnOffAsync(eui, m.Ep, a.On ?? false, ct),
            "toggle" => await c.ToggleAsync(eui, m.Ep, ct),
            "pulse" => await c.PulseAsync(eui, m.Ep, a.DurationMs ?? 1000, ct),
            "level" => await c.SetLevelAsync(eui, m.Ep, a.Level ?? 0, a.Transition ?? 0, ct),
            "colorTemp" => await c.SetColorTemperatureAsync(eui, m.Ep, a.Mireds ?? 370, a.Transition ?? 0, ct),
            "color" => await c.SetColorAsync(eui, m.Ep, a.Hue ?? 0, a.Saturation ?? 0, a.Transition ?? 0, ct),
            "cover" => await c.MoveWindowCoveringAsync(eui, m.Ep, a.Cover ?? CoverCommand.Stop, a.Lift ?? 0, ct),
            "lock" => await c.SetLockAsync(eui, m.Ep, a.Locked ?? true, ct),
            "setpoint" => await c.SetThermostatSetpointAsync(eui, m.Ep, a.Setpoint ?? 2000, ct),
            "mode" => await c.SetThermostatModeAsync(eui, m.Ep, a.Mode ?? ThermostatSystemMode.Auto, ct),
            "fan" => await c.SetFanModeAsync(eui, m.Ep, a.Fan ?? FanMode.Auto, ct),
            "warn" => await c.StartWarningAsync(eui, m.Ep, a.Warning ?? WarningMode.Burglar,
                a.Duration ?? 30, a.Strobe ?? true, ct),
            "stopWarn" => await c.StopWarningAsync(eui, m.Ep, ct),
            "squawk" => await c.SquawkAsync(eui, m.Ep, ct),
            _ => ZclStatus.UnsupportedCommand,
        };
    }

    /// <summary>
    /// The opening handshake: advertises the sender's version and Protocol.
    /// </summary>
    public sealed record Hello(string Version, int Protocol, string Rid, string Type = "zb.hello");

    /// <summary>
    /// The coordinator's network: PAN id, channel and coordinator address.
    /// </summary>
    public sealed record Network(ushort PanId, byte Channel, string Coordinator,
        string Type = "zb.network");

    public sealed record Interviewed(string Eui, string Manufacturer, string Model, EndpointInfo[] Endpoints,
        string Type = "zb.interviewed");

    /// <summary>
    /// A device report as wire data. Kind picks the interpretation; Raw is the report's value
    /// as a JSON element (see ToMessage); Formatted is the human-readable rendering.
    /// </summary>
    public sealed record Report(string Eui, byte Ep, ushort Cluster, DeviceReportKind Kind,
        ushort Attr, byte Cmd, byte DataType, JsonElement? Raw, string Formatted, byte Lqi,
        string Type = "zb.report");

    public sealed record Left(string Eui, bool Removed, string Type = "zb.left");

    /// <summary>
    /// One device command: Op names the action, Eui and Ep the target, Args the action's
    /// arguments. Id correlates the command with its Result.
    /// </summary>
    public sealed record Command(Guid Id, string Op, string Eui, byte Ep, OpArgs Args, string ExpiresAt,
        string Type = "zb.cmd");

    /// <summary>
    /// Id echoes the Guid of the Command it answers. Error is left off the wire when it is null.
    /// </summary>
    public sealed record Result(Guid Id, ZclStatus Status, string? Error = null, string Type = "zb.result");

    /// <summary>
    /// The union of every op's arguments, flat. Members are nullable so "argument not passed"
    /// survives the wire, and each op applies its own defaults at execution.
    /// </summary>
    public sealed class OpArgs
    {
        public bool? On { get; set; }          // onoff
        public int? DurationMs { get; set; }   // pulse
        public byte? Level { get; set; }       // level
        public ushort? Transition { get; set; } // level, colortemp, color
        public ushort? Mireds { get; set; }    // colortemp
        public byte? Hue { get; set; }         // color
        public byte? Saturation { get; set; }  // color
        public CoverCommand? Cover { get; set; }
        public byte? Lift { get; set; }        // cover
        public bool? Locked { get; set; }      // lock
        public short? Setpoint { get; set; }   // setpoint, 0.01 degC
        public ThermostatSystemMode? Mode { get; set; } // mode
        public FanMode? Fan { get; set; }      // fan
        public WarningMode? Warning { get; set; } // warn
        public ushort? Duration { get; set; }  // warn, seconds
        public bool? Strobe { get; set; }      // warn
        /// <summary>
        /// Because this is a byte, a join window is at most 255 seconds.
        /// </summary>
        public byte? Seconds { get; set; }     // permitJoin: the window length; 0 closes early
    }
}
