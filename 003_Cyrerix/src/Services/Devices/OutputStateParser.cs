using Cyrerix.Models;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyrerix.Services.Devices;

/// <summary>
/// Parses a live Zigbee <b>output</b> payload into a display state + attributes —
/// the two-way counterpart of the input controls. Each state report is run
/// through <see cref="Parse"/>.
///
/// zigbee2mqtt phrases device state loosely, so interpretation is lenient: an
/// object is read attribute by attribute (<c>state</c>/<c>value</c>/
/// <c>brightness</c>/<c>position</c>/<c>color_temp</c>/<c>kelvin</c>/
/// <c>color</c>/<c>current_heating_setpoint</c>/<c>mode</c>/<c>option</c>/
/// <c>eventCode</c>), and a bare string is read positionally against the
/// output's own option list. A state that says nothing the output understands
/// parses to <c>null</c> and is left alone — never coerced into a guess.
/// </summary>
public static class OutputStateParser
{
    /// <summary>
    /// Parses a raw command-topic / device-state payload. <c>null</c> when the
    /// payload is empty, undecodable, or carries nothing this output maps.
    /// </summary>
    public static OutputStateReport? Parse(
        SensorType type, ResolvedOutput output, ReadOnlySpan<byte> payload)
    {
        // Empty payloads and payloads over 16 KiB are rejected before decoding, so oversized
        // reports never reach the JSON parser.
        if (payload.Length == 0 || payload.Length > 16 * 1024)
            return null;

        var text = Encoding.UTF8.GetString(payload).Trim();
        if (text.Length == 0) return null;

        if (text[0] == '{')
        {
            try
            {
                // Text that starts with a brace but parses to something other than an object, or
                // fails to parse, yields null rather than falling back to positional reading.
                return JsonNode.Parse(text) is JsonObject obj ? FromObject(type, output, obj) : null;
            }
            catch (JsonException) { return null; }
        }

        // Some frameworks send JSON-encoded strings: "\"ON\"" -> ON.
        if (text.StartsWith('"') && text.EndsWith('"') && text.Length >= 2)
            text = text[1..^1];

        var attrs = new JsonObject();
        var level = Interpret(type, output, text, attrs);
        var report = new OutputStateReport(level, attrs, null);
        // A token that produced neither a level nor any attribute is reported as null, so the tile
        // keeps its previous state.
        return report.IsEmpty ? null : report;
    }

    /// <summary>
    /// Reads a state object attribute by attribute. When none of them names the
    /// state, the output's own level attribute is lifted out as the level — so a
    /// bare <c>{ "position": 100 }</c> still drives a cover's tile.
    /// </summary>
    private static OutputStateReport? FromObject(
        SensorType type, ResolvedOutput output, JsonObject obj)
    {
        var attrs = new JsonObject();
        double? level = null;
        string? action = null;

        foreach (var (key, node) in obj)
        {
            // JSON nulls are skipped, so a key sent as null never clears an attribute already
            // read.
            if (node is null) continue;

            // Keys match case-insensitively, which is why eventCode appears in lowercase below.
            switch (key.ToLowerInvariant())
            {
                case "state":
                    // The first key that yields a level wins; later state-like keys cannot
                    // overwrite it. A numeric value key below is the exception and always replaces
                    // it.
                    level ??= Interpret(type, output, Scalar(node), attrs);
                    break;

                case "value":
                    if (Number(node) is { } v) level = v;
                    else level ??= Interpret(type, output, Scalar(node), attrs);
                    break;

                case "level":
                    if (Number(node) is { } l) attrs["level"] = Math.Clamp(l, 0, 100);
                    break;

                case "brightness":
                    if (Number(node) is { } b)
                        attrs["level"] = Math.Round(Math.Clamp(b, 0, 254) / 254 * 100, 1);
                    break;

                case "position":
                    if (Number(node) is { } p) attrs["position"] = Math.Clamp(p, 0, 100);
                    break;

                case "color_temp":
                case "colortemp":
                    if (Number(node) is { } mired && mired > 0)
                        attrs["kelvin"] = (int)Math.Round(1_000_000 / mired);
                    break;

                case "kelvin":
                    if (Number(node) is { } kelvin && kelvin > 0)
                        attrs["kelvin"] = (int)Math.Round(kelvin);
                    break;

                case "color":
                    if (node is JsonValue cv && cv.TryGetValue(out string? hex))
                        attrs["color"] = hex;
                    break;

                case "setpoint":
                case "current_heating_setpoint":
                case "occupied_heating_setpoint":
                    if (Number(node) is { } sp) attrs["setpoint"] = sp;
                    break;

                case "temperature":
                case "local_temperature":
                    if (Number(node) is { } act) attrs["temperature"] = act;
                    break;

                case "system_mode":
                case "mode":
                    if (Scalar(node) is { Length: > 0 } mode)
                        attrs["mode"] = mode.ToLowerInvariant();
                    break;

                case "speed":
                case "fan_mode":
                    if (Scalar(node) is { Length: > 0 } speed)
                        attrs["speed"] = speed.ToLowerInvariant();
                    break;

                case "option":
                    if (Scalar(node) is { Length: > 0 } opt)
                        attrs["option"] = opt;
                    break;

                case "eventcode":
                    action = Scalar(node);
                    break;
            }
        }

        // No status key named the state — lift the output's own level attribute.
        level ??= type switch
        {
            SensorType.Light or SensorType.Dimmer
                when attrs["level"] is JsonValue lv => lv.GetValue<double>(),
            SensorType.Cover when attrs["position"] is JsonValue pv => pv.GetValue<double>(),
            SensorType.Thermostat when attrs["temperature"] is JsonValue tv => tv.GetValue<double>(),
            SensorType.Fan when attrs["speed"] is JsonValue sv => output.IndexOf(sv.GetValue<string>()),
            SensorType.SelectOutput when attrs["option"] is JsonValue ov => output.IndexOf(ov.GetValue<string>()),
            _ => null,
        };

        // A light that also reports a 0–100 level keeps it; one that says
        // `off` falls back to 0 so it still renders off.
        if (type is SensorType.Light or SensorType.Dimmer &&
            attrs["on"] is JsonValue onv && !onv.GetValue<bool>())
        {
            // An explicit off overrides any level lifted from brightness or a state key, so a
            // light reporting brightness with state OFF still renders at 0.
            level = 0;
        }

        // A cover reports position directly; keep it as the canonical level too.
        if (type == SensorType.Cover && attrs["position"] is JsonValue pos)
            level = pos.GetValue<double>();

        var outcome = new OutputStateReport(level, attrs, action);
        return outcome.IsEmpty ? null : outcome;
    }

    /// <summary>
    /// Reads a bare string or one state-attribute value against the output's
    /// vocabulary. Returns the canonical level, <c>null</c> when the token says
    /// nothing usable; embedded keys (<c>moving</c>, <c>speed</c>, …) may be
    /// added to <paramref name="attrs"/> as a side effect.
    /// </summary>
    internal static double? Interpret(
        SensorType type, ResolvedOutput output, string token, JsonObject attrs)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        var word = token.Trim().ToUpperInvariant();
        // The number is parsed from the raw token with the invariant culture, so "1,5" is not read
        // as 1.5. NaN and infinities count as no number.
        var number = double.TryParse(token,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n)
            ? (double?)n : null;

        switch (type)
        {
            case SensorType.Switch or SensorType.MomentaryRelay or
                 SensorType.Switch or SensorType.Siren or SensorType.Valve:
                if (word is "ON" or "TRUE" or "OPEN" or "ACTIVE" or "WARNING" or "SOUNDING" or "1")
                    return 1;
                // Motion words such as OPENING fall through both lists, because only the exact
                // open and close words imply a level.
                if (word is "OFF" or "FALSE" or "CLOSE" or "CLOSED" or "SILENT"
                    or "IDLE" or "STOP" or "0")
                    return 0;
                // Curtain motors report motion states — remembered as an
                // attribute, with no level implied.
                if (word is "OPENING" or "CLOSING")
                {
                    attrs["moving"] = word.ToLowerInvariant();
                    return null;
                }
                return null;

            case SensorType.Lock:
                if (word is "LOCK" or "LOCKED" or "1" or "TRUE") return 1;
                if (word is "UNLOCK" or "UNLOCKED" or "0" or "FALSE") return 0;
                // A lock that is jammed or only partly locked gets level 2, kept apart from locked
                // (1) and unlocked (0).
                if (word is "JAMMED" or "NOT_FULLY_LOCKED") return 2;
                return null;

            case SensorType.Light or SensorType.Dimmer:
                // ON carries no brightness, so it sets only the on flag and leaves the level to a
                // brightness or level attribute.
                if (word is "ON" or "TRUE") { attrs["on"] = true; return null; }
                if (word is "OFF" or "FALSE") { attrs["on"] = false; return 0; }
                return number is { } lvl ? Math.Clamp(lvl, 0, 100) : null;

            case SensorType.Cover:
                if (word == "OPEN") return 100;
                if (word is "CLOSED" or "CLOSE") return 0;
                if (word is "OPENING" or "CLOSING" or "STOPPED")
                {
                    // STOPPED writes a null attribute rather than removing the key, which clears
                    // any earlier motion word while keeping the key present.
                    attrs["moving"] = word == "STOPPED" ? null : word.ToLowerInvariant();
                    return null;
                }
                return number is { } pos ? Math.Clamp(pos, 0, 100) : null;

            case SensorType.Thermostat:
                // A bare number is the setpoint (the current temperature lives in
                // the object form); a word might still name an output mode.
                if (number is { } sp) return sp;
                // A word becomes a mode only when it matches one of the output's own options,
                // ignoring case. Any other word is dropped instead of guessed.
                if (output.Options.Any(o => string.Equals(o, token.Trim(), StringComparison.OrdinalIgnoreCase)))
                    attrs["mode"] = token.Trim().ToLowerInvariant();
                return null;

            case SensorType.Fan or SensorType.SelectOutput:
                // A token matching an option yields that option's index as the level, with the
                // option's own spelling stored. A bare number passes through unchanged.
                if (output.IndexOf(token.Trim()) is { } idx)
                {
                    attrs[type == SensorType.Fan ? "speed" : "option"] = output.Options[idx];
                    return idx;
                }
                return number;

            default:
                // Analog outputs (and numeric switch states) carry their own number.
                return number;
        }
    }

    private static string? Scalar(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<string>(out var s)) return s;
        // Booleans map to ON/OFF so Interpret sees the same words as in a text payload.
        if (v.TryGetValue<bool>(out var b)) return b ? "ON" : "OFF";
        // Numbers are rendered with the invariant culture so Interpret can parse them back to the
        // same value.
        if (v.TryGetValue<double>(out var d)) return d.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    private static double? Number(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d)) return d;
        if (v.TryGetValue<string>(out var s) &&
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && double.IsFinite(p))
            return p;
        return null;
    }
}
