using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// The vocabulary of commands an output accepts, as the strings used on the wire.
/// </summary>
public static class OutputCommands
{
    public const string On = "on";
    public const string Off = "off";
    public const string Toggle = "toggle";
    public const string Pulse = "pulse";
    public const string SetLevel = "set_level";
    public const string SetColorTemp = "set_color_temp";
    public const string SetColor = "set_color";
    public const string Lock = "lock";
    public const string Unlock = "unlock";
    public const string Open = "open";
    public const string Close = "close";
    public const string Stop = "stop";
    public const string SetPosition = "set_position";
    public const string SetSetpoint = "set_setpoint";
    public const string SetMode = "set_mode";
    public const string SetSpeed = "set_speed";
    public const string Warn = "warn";
    public const string Squawk = "squawk";
    public const string SetValue = "set_value";
    public const string Select = "select";

    /// <summary>
    /// Keeps the constants' declaration order for display; Label and IsPlain need updating whenever
    /// a command is added here.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        On, Off, Toggle, Pulse, SetLevel, SetColorTemp, SetColor,
        Lock, Unlock, Open, Close, Stop, SetPosition,
        SetSetpoint, SetMode, SetSpeed, Warn, Squawk, SetValue, Select,
    ];

    /// <summary>Display name for the UI and the rule list.</summary>
    public static string Label(string command) => command switch
    {
        On => "Turn on",
        Off => "Turn off",
        Toggle => "Toggle",
        Pulse => "Pulse",
        SetLevel => "Set level",
        SetColorTemp => "Set colour temperature",
        SetColor => "Set colour",
        Lock => "Lock",
        Unlock => "Unlock",
        Open => "Open",
        Close => "Close",
        Stop => "Stop",
        SetPosition => "Set position",
        SetSetpoint => "Set setpoint",
        SetMode => "Set mode",
        SetSpeed => "Set speed",
        Warn => "Sound siren",
        Squawk => "Squawk",
        SetValue => "Set value",
        Select => "Select",
        _ => command,
    };

    /// Commands that take no argument.
    public static bool IsPlain(string command) => command is On or Off or Toggle or Unlock or Squawk or Lock or Open or Stop or Close;
}

/// <summary>A command's optional argument, all on one shape. Unused fields are null.</summary>
public sealed class CommandArgs
{
    /// <summary>
    /// Each command reads only the fields that apply to it; every other field stays null.
    /// </summary>
    public double? Level { get; set; }
    public double? TransitionSeconds { get; set; }
    public int? Kelvin { get; set; }
    public string? Color { get; set; }
    public double? Position { get; set; }
    public double? Setpoint { get; set; }
    public string? Mode { get; set; }
    public string? Speed { get; set; }
    public int? DurationMs { get; set; }
    public int? DurationSeconds { get; set; }
    public bool? Strobe { get; set; }
    public double? Value { get; set; }
    public string? Option { get; set; }

    /// <summary>
    /// A shallow copy, which is a full copy here since every field is a nullable value or a string.
    /// </summary>
    public CommandArgs Clone() => (CommandArgs)MemberwiseClone();

    public string ToJson() => JsonSerializer.Serialize(this, RuleJson.Options);

    public static CommandArgs FromJson(string? json)
    {
        // Blank, malformed or JSON null input all give an empty argument set rather than null, so
        // callers always receive an object.
        if (string.IsNullOrWhiteSpace(json)) return new CommandArgs();
        try { return JsonSerializer.Deserialize<CommandArgs>(json, RuleJson.Options) ?? new CommandArgs(); }
        catch (JsonException) { return new CommandArgs(); }
    }
}

/// <summary>How to drive an output over MQTT: the payload format and its command and state topics.</summary>
public sealed class MqttOutputProfile
{
    public MqttPayloadFormat Format { get; set; }
    public string? CommandTopic { get; set; }
    public string? StateTopic { get; set; }
}

/// <summary>How to reach and describe a manually configured output: over MQTT or a device's
/// own HTTP endpoint.</summary>
public sealed class OutputSpec
{
    /// <summary>
    /// Null means the spec leaves this unset, which differs from an explicit false.
    /// </summary>
    public bool? Sensitive { get; set; }
    /// <summary>
    /// Commands and Options both hold wire strings; Commands uses the OutputCommands vocabulary.
    /// </summary>
    public List<string>? Commands { get; set; }
    // Ranges for numeric commands.
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public List<string>? Options { get; set; }
    /// <summary>
    /// A Kelvin range for the colour temperature command, separate from the general Min and Max.
    /// </summary>
    public int? MinKelvin { get; set; }
    public int? MaxKelvin { get; set; }

    // MQTT output: how to drive a device that listens on its own command/state topics.
    public MqttOutputProfile? Mqtt { get; set; }

    // Direct HTTP output: how to reach a device's own local API.
    public HttpOutputProfile? Http { get; set; }

    /// <summary>Parses a spec; null for anything that isn't a valid JSON spec.</summary>
    public static OutputSpec? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // A literal JSON null deserialises to null, the same result as invalid input.
        try { return JsonSerializer.Deserialize<OutputSpec>(json, RuleJson.Options); }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, RuleJson.Options);
}

/// <summary>What a rule expects an output to read afterwards.</summary>
public sealed record StateExpectation(double? Value = null, bool NonZero = false, double? Tolerance = null)
{
    /// <summary>Any report counts.</summary>
    public static readonly StateExpectation AnyReport = new();

    /// <summary>Whether a reported numeric state satisfies this expectation.</summary>
    public bool IsMetBy(double? value)
    {
        // A set Value takes precedence over NonZero. With Value 50 and no Tolerance, readings from
        // 49.99 to 50.01 pass; a null reading never does.
        if (Value is { } expected)
            return value is { } reported && Math.Abs(reported - expected) <= (Tolerance ?? 0.01);
        // With no Value, any report passes unless NonZero is set; then only a reported value above
        // zero passes, so null, zero and negatives fail.
        return !NonZero || value is > 0;
    }
}

/// <summary>The outcome of building a command's argument: the arguments, or an error.</summary>
public sealed record CommandValidation(CommandArgs? Args, string? Error)
{
    /// <summary>
    /// Success depends only on Error being absent; a failure made by Fail carries no Args.
    /// </summary>
    public bool Ok => Error == null;
    public static CommandValidation Fail(string error) => new(null, error);
}
