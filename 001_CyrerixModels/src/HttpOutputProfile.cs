using Cyrerix.Models;

namespace Cyrerix.Models;

/// <summary>
/// How to actuate and poll an actuator over HTTP — the universal protocol. A GENERIC CONFIG shape,
/// not a per-vendor one: URL/method/body/headers interpolate {{placeholders}}, with one verb-keyed
/// overlay for devices whose commands each have their own HTTP route (Shelly's Switch.Set /
/// Switch.Toggle) — unknown verbs fall back to the base profile. True on/off devices (Shelly,
/// Tasmota, ESPHome) map onto the existing on/off bistate. Pure — no I/O; the
/// <c>HttpOutputController</c> in Cyrerix.Core.Integrations.Http executes it and the state poller
/// reads it through <see cref="State"/>. Preset shapes (Shelly, Tasmota, ESPHome, generic JSON) live
/// in <see cref="HttpOutputPresets"/> as defaults the UI offers, never hardcoded.
/// </summary>
public sealed class HttpOutputProfile
{
    /// <summary>
    /// TimeoutSeconds is expected within 1..30 s, with a default of 10 s.
    /// </summary>
    public const int MinTimeoutSeconds = 1;
    /// <summary>Hard ceiling shared with the controller defensive clamp and the presets' own floor:
    /// the Outputs UI lets the operator raise past the old hardcoded 10 s cap for slow endpoints,
    /// and a long press must not strand an actuation task indefinitely.</summary>
    public const int MaxTimeoutSeconds = 30;
    public const int DefaultTimeoutSeconds = 10;
    /// <summary>Upper bounds validated on create/update — adopted URLs (SSRF validation) and
    /// stored rows otherwise allowed unbounded strings, and /actions echoes these columns.</summary>
    public const int MaxUrlLength = 2000;
    /// <summary>
    /// Length and count limits checked on create and update, covering body text, number of headers,
    /// and each header value.
    /// </summary>
    public const int MaxBodyLength = 4000;
    public const int MaxHeaders = 10;
    public const int MaxHeaderValueLength = 1000;

    public string Url { get; set; } = null!;
    public string Method { get; set; } = "POST";
    public string? Body { get; set; }
    public string? ContentType { get; set; }

    /// <summary>Static headers applied to every command and state request (auth tokens, etc.) —
    /// high-risk values, AI-friendly keys: header name → value.</summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>Per-VERB endpoint override (key = command verb): a command with its own entry
    /// uses that URL/method/body instead of the base shape (Shelly Gen 2's Switch.Set /
    /// Switch.Toggle RPCs). Unlisted verbs use the base profile unchanged.</summary>
    public Dictionary<string, HttpCommandProfile>? Commands { get; set; }

    /// <summary>Shelly Gen 1 channel id for webhooks (0..num_outputs-1): Cyrerix's action webhook call
    /// has no URL/query/header lever, so the id must travel as a constant. Native
    /// shelly-gen1://on|off only ever targets channel 0.</summary>
    public int? RelayId { get; set; }

    /// <summary>
    /// Starts at 10 s. Values outside Min..Max are held in range by validation and the controller
    /// clamp described above.
    /// </summary>
    public int TimeoutSeconds { get; set; } = DefaultTimeoutSeconds;

    public HttpStateProfile? State { get; set; }

    /// <summary>Effective (url, method, body) for a verb — its override (base fallback) merged
    /// over this profile (url/method/body, base fallback).</summary>
    public (string Url, string Method, string? Body) For(string command)
    {
        // A verb has an override only when Commands holds an exact key for it. A null dictionary
        // or an unknown verb both fall through to the base shape.
        var c = Commands is not null && Commands.TryGetValue(command, out var o) ? o : null;
        // Each field falls back on its own. A blank override URL or method uses the base value,
        // and a blank base method becomes "POST". Body is not trimmed, and a null override body
        // inherits the base body.
        return (Clean(c?.Url) ?? Clean(Url), Clean(c?.Method) ?? (string.IsNullOrWhiteSpace(Method) ? "POST" : Method.Trim()), c?.Body ?? Body);
    }

    /// <summary>
    /// Whitespace-only strings are treated as absent, so they count as "unset" for the fallbacks
    /// above.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

public sealed class HttpCommandProfile
{
    /// <summary>Per-VERB overlay — each operation's url/method/body ride here (the AI-shaped
    /// surface), with the profile's verb-agnostic Url/Method/Body as the fallback so adding one
    /// endpoint's override never silences the rest.</summary>
    public string? Url { get; set; }
    public string? Method { get; set; }
    public string? Body { get; set; }
}

/// <summary>
/// Self-polled STATE reader (no notify channel): periodically GET a dedicated
/// state endpoint and extract the current numeric state from the JSON response via a dot-path. The
/// JSON contract Cyrerix already speaks (OutputCatalog's numeric world: 1/0 on-off, level, position,
/// temperature) so a HTTP on/off device's poll drives the same OnStateChanged bistate as a webhook,
/// just READ instead of RECEIVED. Vendor-neutral: path↔endpoint is operator config, never code.
/// </summary>
public sealed class HttpStateProfile
{
    /// <summary>
    /// The poll interval is expected within 5..3600 s, defaulting to 30 s.
    /// </summary>
    public const int MinIntervalSeconds = 5;
    public const int MaxIntervalSeconds = 3600;
    public const int DefaultIntervalSeconds = 30;

    /// <summary>Empty = inherit the profile's actuation URL.</summary>
    public string? Url { get; set; }
    /// <summary>
    /// Defaults to GET, matching a read-only status endpoint.
    /// </summary>
    public string Method { get; set; } = "GET";
    public string? Body { get; set; }
    /// <summary>Dot-path into the JSON response to the state's numeric value, e.g. "power", "on",
    /// "state", "data.temperature". Booleans are 1/0; strings parse as numbers; arrays index by
    /// number. Null/unparseable = no observation that cycle (last accepted state is kept).</summary>
    public string? JsonPath { get; set; }
    public int IntervalSeconds { get; set; } = DefaultIntervalSeconds;
}
