using System.Globalization;
using System.Text.Json;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>JSON payload, topic and ack conventions for <see cref="OutputKind.Mqtt"/>.</summary>
public static class MqttCommandCodec {
    public const string TopicPrefix = "cyrerix/out/";

    public const int MaxCustomTopicLength = 200;

    public static string CommandTopic(int sensorId, ResolvedOutput output) {
        var t = output.Mqtt.CommandTopic;
        // An empty configured topic falls back to cyrerix/out/<id>/set, for example
        // cyrerix/out/42/set.
        return string.IsNullOrEmpty(t)
            ? TopicPrefix + sensorId.ToString(CultureInfo.InvariantCulture) + "/set"
            : t;
    }

    public static string StateTopic(int sensorId, ResolvedOutput output) {
        var t = output.Mqtt.StateTopic;
        return string.IsNullOrEmpty(t)
            ? TopicPrefix + sensorId.ToString(CultureInfo.InvariantCulture) + "/state"
            : t;
    }

    /// <summary>
    /// The ack topic is always synthesised and cannot be overridden, so custom topics are kept out
    /// of the cyrerix/ namespace.
    /// </summary>
    public static string AckTopic(int sensorId)
        => TopicPrefix + sensorId.ToString(CultureInfo.InvariantCulture) + "/ack";

    /// <summary>True only for topics Cyrerix synthesises (<c>cyrerix/out/&lt;id&gt;/&lt;set|state|ack&gt;</c>).</summary>
    public static bool TryParseTopic(string topic, out int sensorId, out TopicKind kind) {
        sensorId = 0;
        kind = TopicKind.Set;
        if (!topic.StartsWith(TopicPrefix, StringComparison.Ordinal)) return false;
        var rest = topic.AsSpan(TopicPrefix.Length);
        var slash = rest.IndexOf('/');
        // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" never parse as
        // an id; slash <= 0 also rejects an empty id such as "cyrerix/out//set".
        if (slash <= 0 || !int.TryParse(rest[..slash], NumberStyles.None,
                CultureInfo.InvariantCulture, out sensorId)) return false;
        // The suffix must equal set, state or ack exactly, so a deeper path like "5/set/x" is
        // rejected.
        var suffix = rest[(slash + 1)..];
        if (suffix.SequenceEqual("set")) { kind = TopicKind.Set; return true; }
        if (suffix.SequenceEqual("state")) { kind = TopicKind.State; return true; }
        if (suffix.SequenceEqual("ack")) { kind = TopicKind.Ack; return true; }
        return false;
    }

    public enum TopicKind { Set, State, Ack }

    /// <summary>
    /// Reasons a custom device topic is rejected, or null when it is acceptable. Custom
    /// topics are free-form string fields, so an operator could otherwise overlap the
    /// <c>cyrerix/out/&lt;id&gt;/ack</c> topic the forwarder confirms commands on (spoofing
    /// delivery), or publish into the reserved <c>cyrerix/</c> namespace.
    /// </summary>
    public static string? ValidateCustomTopic(string? topic) {
        // Whitespace-only input is treated like empty and falls back to the synthesised topic.
        if (string.IsNullOrWhiteSpace(topic)) return null; // empty → synthesised default
        if (topic.Length > MaxCustomTopicLength)
            return $"Topics are limited to {MaxCustomTopicLength} characters.";
        if (topic.Contains('+') || topic.Contains('#'))
            return "Wildcards (+, #) are not allowed in a device topic.";
        if (topic.StartsWith('$')) return "Topics starting with $ are reserved.";
        // The reserved prefix is checked case-insensitively so "CYRERIX/out/5/ack" cannot overlap
        // the ack topic either.
        if (topic.StartsWith("cyrerix/", StringComparison.OrdinalIgnoreCase))
            return "Topics under cyrerix/ are reserved for Cyrerix.";
        // Spaces and control characters count as rejects even though they are not wildcards.
        if (topic.Any(c => char.IsControl(c) || c == ' '))
            return "Topics may not contain spaces or control characters.";
        return null;
    }

    /// <summary>
    /// The (payload, content-type, delay) messages one command becomes: one for the plain
    /// style or a Cyrerix JSON command, two for the plain style's timed pulse, where the
    /// second message carries the pulse duration (1000 when none is given).
    /// </summary>
    public static IReadOnlyList<(byte[] Payload, string? ContentType, int ResendSeconds)> Encode(
        OutboundCommand cmd) {
        if (cmd.Output.Mqtt.Format == MqttPayloadFormat.Plain) {
            // The plain pulse becomes ON then OFF, the OFF carrying DurationMs, or 1000 when none
            // is given, in the delay slot.
            if (cmd.Command == OutputCommands.Pulse) {
                return new[]
                {
                    (Utf8("ON"), (string?)null, 0),
                    (Utf8("OFF"), (string?)null, cmd.Args.DurationMs ?? 1000)
                };
            }
            return new[] { (Utf8(Plain(cmd.Command, cmd.Args)), (string?)null, 0) };
        }
        // Non-plain formats always send one JSON message carrying the correlation id, so the
        // device can echo it on the ack topic.
        var body = new CyrerixCommand(cmd.CorrelationId, cmd.Command, cmd.Args,
            cmd.ExpiresAt.ToString("o", CultureInfo.InvariantCulture));
        var json = JsonSerializer.SerializeToUtf8Bytes(body, Wire);
        return new[] { (json, (string?)"application/json", 0) };
    }

    /// <summary>
    /// What the plain style publishes for a command's verb. Simple verbs become their
    /// upper-case names (ON, OPEN, UNLOCK…), setters send their argument; anything else goes
    /// out upper-cased.
    /// </summary>
    public static string Plain(string command, CommandArgs a) => command switch {
        OutputCommands.On or OutputCommands.Warn => "ON",
        OutputCommands.Off => "OFF",
        OutputCommands.Open => "OPEN",
        OutputCommands.Close => "CLOSE",
        OutputCommands.Stop => "STOP",
        OutputCommands.Lock => "LOCK",
        OutputCommands.Unlock => "UNLOCK",
        OutputCommands.Toggle => "TOGGLE",
        OutputCommands.Squawk => "SQUAWK",
        OutputCommands.Select => a.Option ?? "",
        OutputCommands.SetLevel => Num(a.Level),
        OutputCommands.SetValue => Num(a.Value),
        OutputCommands.SetColor => a.Color ?? "",
        OutputCommands.SetColorTemp => a.Kelvin?.ToString(CultureInfo.InvariantCulture) ?? "",
        OutputCommands.SetSpeed => a.Speed ?? "",
        OutputCommands.SetMode => a.Mode ?? "",
        OutputCommands.SetPosition => Num(a.Position),
        OutputCommands.SetSetpoint => Num(a.Setpoint),
        _ => command.ToUpperInvariant()
    };

    /// <summary>Parse a device ack; null when not a recognisable JSON object.</summary>
    public static Ack? ParseAck(ReadOnlySpan<byte> payload) {
        // Empty or oversized payloads are dropped before parsing; the limit is 4096 bytes.
        if (payload.Length == 0 || payload.Length > 4 * 1024) return null; // ack payloads are tiny
        try {
            using var doc = JsonDocument.Parse(payload.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!TryGet(root, "id", out var idEl) || idEl.ValueKind != JsonValueKind.String
                || !Guid.TryParse(idEl.GetString(), out var id)) return null;
            // A missing status or ok field counts as success; only an explicit non-success status
            // string or ok=false marks the ack failed.
            var ok = true;
            // When both are present, a string status wins and ok is never consulted.
            if (TryGet(root, "status", out var sEl) && sEl.ValueKind == JsonValueKind.String) {
                var s = sEl.GetString()?.Trim().ToLowerInvariant();
                // Status matching is trimmed and case-insensitive, so " Done " is a success and
                // any other word is a failure.
                ok = s is "ok" or "success" or "done" or "executed";
            } else if (TryGet(root, "ok", out var oEl)
                       && oEl.ValueKind is JsonValueKind.True or JsonValueKind.False) {
                ok = oEl.GetBoolean();
            }
            var message = TryGet(root, "message", out var mEl) && mEl.ValueKind == JsonValueKind.String
                ? mEl.GetString() : null;
            return new Ack(id, ok, message);
        } catch (JsonException) { return null; }
    }

    public sealed record Ack(Guid Id, bool Ok, string? Message);

    /// <summary>
    /// The wire shape of a Cyrerix JSON command, with the keys <c>id</c>/<c>command</c>/
    /// <c>args</c>/<c>expiresAt</c>.
    /// </summary>
    private sealed record CyrerixCommand(Guid Id, string Command, CommandArgs Args, string ExpiresAt);

    /// <summary>
    /// Web defaults give camelCase keys, matching id/command/args/expiresAt, and null args fields
    /// are left out of the payload.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keys match case-insensitively and the first match wins, so {"ID":…,"id":…} reads the first.
    /// </summary>
    private static bool TryGet(JsonElement obj, string name, out JsonElement value) {
        foreach (var p in obj.EnumerateObject()) {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 12.5 becomes "12.5", 1.23456 becomes
    /// "1.235"; null becomes an empty string.
    /// </summary>
    private static string Num(double? v) => v?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
}
