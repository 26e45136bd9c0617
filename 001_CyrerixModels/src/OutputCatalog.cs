using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// What actuators EXIST: which commands a sensor type accepts (the button/verb list in the UI) and
/// how a commanded target is *displayed* as the sensor's state. This is presentation only — the
/// actuation itself happens at the clubhouse machines via Home Assistant, which already
/// knows every switch/relay/light. Deliberately small and flat: a new actuator type here, with its
/// few commands and its state wording, IS the contract — no new schema, just a door.
///
/// Command sets are conventional verbs a UI maps 1:1 to buttons. Args carry the verb's parameters
/// ({"level": 60}, {"position": 40} …) so the button path can pass values without inventing
/// per-type RPC shapes. Unknown commands / unparseable displays return null (UI skips, state line
/// omitted) — mirroring the poll path's tolerance for loosely specified actuators.
/// </summary>
public static class OutputCatalog
{
    /// <summary>Default pulse length for MomentaryRelay / cover pulses (ms) when the client omits it.</summary>
    public const int DefaultPulseMs = 1000;
    /// <summary>
    /// Bounds a client-supplied pulse length is held to; DefaultPulseMs (1000) sits inside them.
    /// </summary>
    public const int MinPulseMs = 200;
    /// <summary>
    /// 30000 ms caps a pulse at 30 s, so a relay is never held closed longer than that by one
    /// command.
    /// </summary>
    public const int MaxPulseMs = 30000;

    /// <summary>
    /// Default announce-before-fire delay (seconds) when a siren/deterrent (sensitive) output fires
    /// during a breach: the siren self-announces "security alarm, leave in NN seconds" via one of its
    /// SELF-POLLED HTTP outputs BEFORE the real automation engages. Cyrerix itself stays
    /// deterministic — it never speaks; the device does, on its own clock. Per output, editable on the
    /// Outputs page, 0 = none. The most common false-alarm guard (the homeowner has the code).
    /// </summary>
    public const int DefaultWarningSeconds = 30;
    /// <summary>
    /// 600 s caps the announce delay at ten minutes; 0 remains the "no warning" value.
    /// </summary>
    public const int MaxWarningSeconds = 600;

    /// <summary>Lock reported a jam (numeric state 2) rather than a clean lock/unlock.</summary>
    public const double LockJammed = 2d;

    /// <summary>Types that EXPOSE output commands (the set OutputCatalog knows). Same set the
    /// "Dispatch to Sensor" rule action targets, computed in one place from <see cref="_commands"/> so
    /// an actuator type added here becomes commandable AND ruleable with no second list to forget.</summary>
    public static bool IsOutput(SensorType type) => _commands.ContainsKey(type);

    /// <summary>Commandable types in <see cref="SensorType"/> declaration order (stable for pickers).</summary>
    public static IEnumerable<SensorType> OutputTypes
        => _commands.Keys.OrderBy(t => (int)t);

    /// <summary>Which output is "sensitive" (commanding it may trip a life-safety/alarm system — the
    /// confirm-dialog default). INTRINSIC to the type, never stored: a siren is always sensitive, so
    /// per-output editing of this would be dead UI. Exposed (not inlined) so the Outputs page can show
    /// its effective value rather than duplicating this list.</summary>
    public static bool DefaultSensitive(SensorType type) => type is
        SensorType.Siren or SensorType.MomentaryRelay or SensorType.GarageDoor
        or SensorType.Valve or SensorType.Lock;

    /// <summary>The verb list a sensor type exposes, in UI button order. Empty for non-actuator types.</summary>
    public static IReadOnlyList<string> DefaultCommands(SensorType type)
        => _commands.TryGetValue(type, out var c) ? c : [];

    /// <summary>Merge a stored/declared <see cref="OutputSpec"/> over the type's defaults
    /// (<paramref name="spec"/> null ⇒ pure defaults). The only place this resolution lives, so picker
    /// shows and actuation agree.</summary>
    public static ResolvedOutput? Resolve(SensorType type, OutputSpec? spec)
    {
        // A type with no entry in _commands is not an actuator, so there is nothing to resolve and
        // null is returned.
        if (!_commands.TryGetValue(type, out var baseCommands)) return null;
        var narrowed = spec?.Commands;
        // A spec's command list only narrows the base verbs and never adds any: a verb absent from
        // the base list is dropped, and order follows the base list. An empty or null list keeps
        // every base verb.
        var commands = narrowed is { Count: > 0 } ? baseCommands.Where(c => narrowed.Contains(c, StringComparer.Ordinal)).ToArray() : baseCommands;
        double defMin, defMax, defStep;
        // Range defaults per type: a thermostat defaults to 5..30 in 0.5 steps, while every other
        // type defaults to 0..100 in steps of 1.
        switch (type)
        {
            case SensorType.Thermostat: defMin = 5; defMax = 30;  defStep = 0.5;     break; // Celsius
            default:                    defMin = 0; defMax = 100; defStep = 1;       break;
        }

        // Unlike commands, a non-empty spec option list replaces the fixed vocabulary outright
        // rather than filtering it.
        var narrowOptions = spec?.Options;
        IReadOnlyList<string> options = narrowOptions is { Count: > 0 } ? narrowOptions
            : type switch { SensorType.Thermostat => ThermostatModes, SensorType.Fan => FanSpeeds, _ => [] };
        // A Step of zero or less falls back to the type default, because a non-positive step could
        // never advance a slider. Kelvin defaults are 2000..6500, and a missing MQTT profile
        // becomes an empty one so it is never null.
        return new ResolvedOutput(type, commands, spec?.Sensitive ?? DefaultSensitive(type), spec?.Min ?? defMin, spec?.Max ?? defMax, spec is { Step: > 0 } ? spec.Step.Value : defStep, options, spec?.MinKelvin ?? 2000, spec?.MaxKelvin ?? 6500, spec?.Mqtt ?? new MqttOutputProfile(), spec?.Http);
    }

    /// <summary>Convenience: resolve from raw <see cref="CoercionContext.OutputJson"/>.</summary>
    public static ResolvedOutput? Resolve(SensorType type, string? outputJson) => Resolve(type, OutputSpec.Parse(outputJson));

    /// <summary>
    /// Verb list per type, in the UI's button order. Attributes are intentionally NOT here: a verb's
    /// arguments are runtime VALUES (level/position/setpoint/mode), each extracted from the following
    /// payload by a boundary coercion — modeled as the action's output valuation, never declared
    /// upfront like sensor attributes. See <see cref="Sensor.Interpretation"/>.
    /// </summary>
    private static readonly Dictionary<SensorType, string[]> _commands = new()
    {
        [SensorType.Switch]         = ["on", "off", "toggle"],
        [SensorType.MomentaryRelay] = ["pulse"],
        [SensorType.Dimmer]         = ["on", "off", "toggle", "set_level"],
        [SensorType.Light]          = ["on", "off", "toggle", "set_level", "set_color_temp", "set_color"],
        [SensorType.Lock]           = ["lock", "unlock"],
        [SensorType.Cover]          = ["open", "close", "stop", "set_position"],
        [SensorType.GarageDoor]     = ["open", "close", "stop"],
        [SensorType.Valve]          = ["open", "close"],
        [SensorType.Thermostat]     = ["set_setpoint", "set_mode"],
        [SensorType.Fan]            = ["set_speed"],
        [SensorType.Siren]          = ["warn", "stop", "squawk"],
        [SensorType.NumberOutput]   = ["set_value"],
        [SensorType.SelectOutput]   = ["select"],
    };

    /// <summary>Fixed option vocabularies, trimmed per output via <see cref="OutputSpec.Options"/>.</summary>
    public static readonly IReadOnlyList<string> ThermostatModes = ["off", "heat", "cool", "auto"];
    /// <summary>
    /// Option values are list indexes, so this order is the wire meaning: for example 2 means
    /// "medium". Reordering these lists changes what stored numbers mean.
    /// </summary>
    public static readonly IReadOnlyList<string> FanSpeeds = ["off", "low", "medium", "high", "auto"];
    public static readonly IReadOnlyList<string> WarningModes = ["burglar", "fire", "emergency", "police"];

    /// <summary>Format a commanded numeric target into this output's state wording. Null when the
    /// type has no descriptive wording (caller then omits the Last-state line — never garbage).</summary>
    public static string? FormatState(SensorType type, double value, IReadOnlyList<string>? options = null)
    {
        switch (type)
        {
            // The guard `value is 0 or 1` sends any other Switch or Siren value to the default
            // branch, which returns null instead of a wrong word.
            case SensorType.Switch or SensorType.Siren when value is 0 or 1:
                return type == SensorType.Switch ? (value == 1 ? "On" : "Off") : (value == 1 ? "Sounding" : "Silent");
            case SensorType.MomentaryRelay:
                return value == 1 ? "Active" : "Idle";
            case SensorType.Lock:
                // The jam value 2 is tested first. Every other value except 1 reads as "Unlocked".
                return value == LockJammed ? "Jammed" : value == 1 ? "Locked" : "Unlocked";
            case SensorType.GarageDoor or SensorType.Valve:
                return value == 1 ? "Open" : "Closed";
            case SensorType.Dimmer or SensorType.Light:
                // The value is rounded and formatted with the invariant culture, so 59.6 shows as
                // "60 %" on every locale. Zero or negative values show as "Off".
                return value <= 0 ? "Off" : $"{Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture)} %";
            case SensorType.Cover:
                // Values at or below 0 read "Closed" and values at or above 100 read "Open".
                // Anything between is a rounded percentage, for example 42.4 becomes "42 % open".
                return value <= 0 ? "Closed" : value >= 100 ? "Open" : $"{Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture)} % open";
            case SensorType.Fan:
                // A custom option list from the caller takes the place of the stock speeds. The
                // first letter is then capitalized, so "low" becomes "Low".
                var word = Option(options ?? FanSpeeds, value);
                // This indexes word[0], so an empty-string option here would throw.
                return word is null ? null : char.ToUpperInvariant(word[0]) + word[1..];
            case SensorType.SelectOutput:
                // A select output has no stock vocabulary, so without options there is no wording
                // at all.
                return options is null ? null : Option(options, value);
            default:
                return null;
        }
    }
    // Deliberately NO Thermostat case: "19" alone is the ambiguous number this design forbids — a
    // bare setpoint, the mode on its own, or a narrative would each be honest and different.

    /// <summary>The wording for a commanded option value — null off the list (the caller omits the
    /// Last-state line rather than guess).</summary>
    private static string? Option(IReadOnlyList<string> options, double value)
        => value >= 0 && value < options.Count ? options[(int)value] : null;
}
