using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>How an HTTP output command or state is built from what Cyrerix knows at that
/// moment (ADR-0400).
///
/// The unit is the <b>command</b> — on, open, stop, set angle — and not the device, because one
/// device may open with a <c>PUT</c> and close with a <c>POST</c> (ADR-0402), have a url per
/// command (ADR-0528), or differ per site. What the device tells back is a <b>state</b>, which
/// lives beside it (ADR-0518).
///
/// Three things about the escaping decide whether this is safe:
///
/// - An address is escaped as an address. What is substituted is escaped as data, or it would
///   steer where Cyrerix goes.
/// - A substituted header value has its CR/LF switched off: without this an operator can set any
///   header or smuggle a request of their own.
/// - Each value is used once. If a substituted value could contain <c>{{value}}</c> it would be
///   replaced again with our own placeholders.</summary>
public static partial class OutputHttpTemplate
{
    /// <summary>One pass over the text, so a substituted <c>{{x}}</c> is never replaced again.</summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z_]+)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    /// <summary>The placeholders that mean something: what is left over must not be sent.</summary>
    public static IEnumerable<string> Unknown(string template)
        => string.IsNullOrEmpty(template)
            ? []
            : Token().Matches(template).Select(m => m.Groups[1].Value)
                     .Where(n => !Known.Contains(n))
                     .Distinct(StringComparer.Ordinal);

    /// <summary>The value of each placeholder for one command at one moment.</summary>
    public static Dictionary<string, string> Values(
        string command, CommandArgs args, int sensorId, string? sensorName, Guid correlationId)
    {
        // "turn on" / "turn off" tell a bulb or a switch apart without switch-specific words;
        // "open" / "close" and "lock" / "unlock" say the same of a door.
        static string? BoolOf(string verb) => verb switch
        {
            "on" or "open" or "lock" => "true",
            "off" or "close" or "unlock" => "false",
            _ => null,
        };
        // The numbers this command carries, in a form that means one thing: percentages without
        // trailing noise, the colour exactly as it was configured. Colour temperature is offered
        // both in kelvin and in mireds.
        static string Num(double? v) => v?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

        // Every known placeholder gets an entry; a value the command does not carry is empty text,
        // so rendering it leaves nothing rather than the token.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["command"] = command,
            ["on"] = BoolOf(command) ?? "",
            ["level"] = Num(args.Level),
            ["position"] = Num(args.Position),
            ["setpoint"] = Num(args.Setpoint),
            ["value"] = Num(args.Value),
            ["mode"] = args.Mode ?? "",
            ["speed"] = args.Speed ?? "",
            ["option"] = args.Option ?? "",
            ["kelvin"] = args.Kelvin?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["mireds"] = args.Kelvin is > 0
                ? ((int)Math.Round(1_000_000.0 / args.Kelvin.Value)).ToString(CultureInfo.InvariantCulture)
                : "",
            ["color"] = args.Color ?? "",
            ["hex"] = args.Color?.TrimStart('#') ?? "",
            ["duration_ms"] = args.DurationMs?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["duration_s"] = args.DurationSeconds?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["strobe"] = args.Strobe is { } s ? (s ? "true" : "false") : "",
            ["transition"] = Num(args.TransitionSeconds),
            ["id"] = correlationId.ToString("D"),
            ["sensor"] = sensorId.ToString(CultureInfo.InvariantCulture),
            ["name"] = sensorName,
        };

        // "mireds" is 1,000,000 / kelvin, rounded: 3000 K gives 333, 6500 K gives 154. Zero or a
        // negative kelvin gives empty text instead of dividing by zero.
        return values;
    }

    /// <summary>What a <b>state</b> may use: the same names as a command (ADR-0518), but with no
    /// command — a device that reports "on" tells no operator to turn anything on.</summary>
    public static Dictionary<string, string> StateValues(int sensorId, string? sensorName)
        => Values("", new CommandArgs(), sensorId, sensorName, Guid.Empty);

    /// <summary>Fills in a template. A missing value becomes empty text, and the finished text is
    /// what the guards judge — so what leaves us is what the log shows.</summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values, TemplateTarget target)
        => Token().Replace(template, m => Escape(values.TryGetValue(m.Groups[1].Value, out var v) ? v : "", target));

    /// <summary>What a body's content type decides how a substituted value is escaped for.</summary>
    public static TemplateTarget TargetOfBody(string contentType)
    {
        // A null content type is judged as JSON, the same default the client sends under.
        return (contentType ?? "application/json") switch
        {
            var ct when ct.Contains("json", StringComparison.OrdinalIgnoreCase) => TemplateTarget.Json,
            var ct when ct.Contains("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) => TemplateTarget.Form,
            _ => TemplateTarget.Text,
        };
    }

    /// <summary>
    /// The target must match where the token sits: a value escaped for JSON but placed in a URL
    /// still steers the address. TemplateTarget.Form escapes exactly as a URL does, so a space
    /// becomes %20 and not +.
    /// </summary>
    private static string Escape(string value, TemplateTarget target) => target switch
    {
        // An address: one unit, so a substituted ? & space or % becomes data rather than
        // steering where we go.
        TemplateTarget.Url or TemplateTarget.Form => Uri.EscapeDataString(value),

        // Inside a string literal of a JSON body: ", \ and control characters are escaped, so
        // <c>6000","admin":"1</c> comes out one string instead of two fields.
        TemplateTarget.Json => JavaScriptEncoder.UnsafeRelaxedJsonEscaping.Encode(value),

        // Anything else: nothing that could end the line.
        _ => value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal),
    };

    /// <summary>What the editor shows under the fields. One place, so a placeholder added
    /// somewhere cannot fail to be listed here — or listed here and rejected somewhere.</summary>
    public static readonly IReadOnlyList<(string Token, string What)> Placeholders =
    [
        ("command", "The command: on, off, toggle, lock, unlock, open, close, stop, pulse, set_level …"),
        ("on", "true for on / open / lock, false for off / close / unlock"),
        ("level", "Level in percent (set_level)"),
        ("position", "Position in percent (set_position)"),
        ("setpoint", "Setpoint in °C (set_setpoint)"),
        ("value", "Number (set_value)"),
        ("mode", "Thermostat mode, or siren warning mode"),
        ("speed", "Fan speed"),
        ("option", "Chosen option (select)"),
        ("kelvin", "Colour temperature in kelvin"),
        ("mireds", "Colour temperature in mireds"),
        ("color", "Colour as #rrggbb"),
        ("hex", "Colour as rrggbb"),
        ("duration_ms", "Pulse length in milliseconds"),
        ("duration_s", "Siren duration in seconds"),
        ("strobe", "true / false (siren)"),
        ("transition", "Fade time in seconds"),
        ("id", "The command's id (also in the audit log)"),
        ("sensor", "The output's id in Cyrerix"),
        ("name", "The output's name"),
    ];

    private static readonly HashSet<string> Known = Placeholders.Select(p => p.Token).ToHashSet(StringComparer.Ordinal);

    /// <summary>A stand-in for every value <see cref="Values"/> produces. Validation renders
    /// a profile with this mix (ADR-0400), so the absolute part of an address must not depend on
    /// what a command carries. Keep it typical: a percentage, the colour, a kelvin figure that
    /// maps cleanly onto mireds.</summary>
    private static readonly IReadOnlyDictionary<string, string> SampleValues = Values("on",
        new CommandArgs { Level = 50, Position = 50, Setpoint = 21, Value = 1, Kelvin = 3000, Color = "#ff8800", DurationMs = 1000, DurationSeconds = 30 },
        sensorId: 1, sensorName: "output", correlationId: Guid.Empty);

    /// <summary>Headers Cyrerix owns: the HTTP stack itself, and Content-Type, which has its own
    /// field in the profile — two Content-Types would make a server's reading of the request
    /// ambiguous, which is how request smuggling starts.</summary>
    private static readonly HashSet<string> BlockedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Content-Length", "Transfer-Encoding", "Connection", "Upgrade",
        "Expect", "TE", "Trailer", "Proxy-Authorization", "Cookie", "Content-Type",
    };

    private static readonly Regex HeaderName = new(@"^[A-Za-z0-9!#$%&'*+.^_`|~-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>Everything that would make a profile fail at run time, as sentences an operator
    /// can act on — shown in the editor before the output is saved.</summary>
    public static IEnumerable<string> Validate(HttpOutputProfile profile, IReadOnlyList<string> commands)
    {
        // Each address is checked once, under the command it is used as — so a fault names
        // "Opening", not "Command 4".
        var seen = new HashSet<(string, string, string?)>();
        // Commands with no address are collected and reported once, after the loop, as one list.
        var without = new List<string>();
        foreach (var c in commands)
        {
            // For resolves the command's own address, method and body, falling back to the
            // device's; the same triple shared by several commands is checked only once.
            var (url, method, body) = profile.For(c);
            if (url is null) { without.Add(OutputCommands.Label(c)); continue; }
            if (!seen.Add((url, method, body))) continue;

            // What the fault talks about: "the address" when it is the device's own (ADR-0528),
            // and the command it is for when the address is its own.
            var what = profile.Commands?.TryGetValue(c, out var own) == true
                && !string.IsNullOrWhiteSpace(own.Url)
                ? $"The address for “{OutputCommands.Label(c)}”"
                : "The address";

            // Measured before rendering, on the template as the operator wrote it.
            if (url.Length > 2000) yield return $"{what} is too long.";
            // Judged after rendering with the sample values, so a template such as "{{host}}/x"
            // fails here; the sample values never make a relative address absolute.
            if (!Uri.TryCreate(Render(url, SampleValues, TemplateTarget.Url), UriKind.Absolute, out var u)
                || u.Scheme is not ("http" or "https"))
                yield return $"{what} must be an absolute http:// or https:// address.";
            else if (!string.IsNullOrEmpty(u.UserInfo))
                yield return $"{what} must not contain a user name or password: use a header.";
            // Method is the same gate SendDirectAsync applies, so what saves here will not be
            // refused by the verb at run time.
            if (OutboundUrlPolicy.Method(method) is null)
                yield return $"{what} is called with {method}: only GET, POST and PUT are allowed.";

            // A placeholder that means nothing would otherwise leave as written.
            // An operator should hear about that when they save, not when the door next stays shut.
            foreach (var name in Unknown(url).Concat(Unknown(body)).Distinct(StringComparer.Ordinal))
                yield return $"“{{{{{name}}}}}” is not a placeholder ({what.ToLowerInvariant()}).";
            // A null body is allowed; only a given one over 4000 characters is a fault.
            if (body is not null && body.Length > 4000)
                yield return $"The body for {what.ToLowerInvariant()} is too long.";
        }
        // Reported after the loop, so a profile with several commands that lack an address gets
        // one sentence naming them all.
        if (without.Count > 0)
            yield return $"No address for: {string.Join(", ", without)}. Set one for all commands or one for each.";

        // The client clamps to 1–30 as well, but an operator should see a value outside that range
        // rejected rather than changed silently.
        if (profile.TimeoutSeconds is < 1 or > 30) yield return "The timeout must be 1–30 seconds.";
        // The headers belong to the profile, not to a command, so they are checked once, outside
        // the loop.
        foreach (var fault in ValidateHeaders(profile.Headers)) yield return fault;

        // A state section whose URL is only whitespace is refused here rather than treated as no
        // state section.
        if (profile.State is { } state)
        {
            // A blank one would quietly switch the whole state section off.
            if (string.IsNullOrWhiteSpace(state.Url))
                yield return "The status URL is empty: clear the status section or give it a URL.";
            else if (!Uri.TryCreate(Render(state.Url.Trim(), SampleValues, TemplateTarget.Url), UriKind.Absolute, out var u)
                     || u.Scheme is not ("http" or "https"))
                yield return "The status URL must be an absolute http:// or https:// address.";

            // The state request is held to the same verbs as commands.
            if (OutboundUrlPolicy.Method(state.Method) is null)
                yield return $"The status request uses {state.Method}: only GET, POST and PUT are allowed.";
            // A state is polled every IntervalSeconds; below 5 seconds a device would be asked too
            // often, and above 3600 its state would be too old.
            if (state.IntervalSeconds is < 5 or > 3600)
                yield return "The status interval must be 5–3600 seconds.";
            // Unlike the command checks, this does not remove duplicates, so a token in both the
            // URL and the body is reported twice.
            foreach (var name in Unknown(state.Url).Concat(Unknown(state.Body)))
                yield return $"“{{{{{name}}}}}” is not a placeholder (status).";
        }
    }

    /// <summary>The rules every set of headers is held to (ADR-0430): names not owned by the
    /// HTTP stack, a value that fits, and none that could end the line.</summary>
    public static IEnumerable<string> ValidateHeaders(IReadOnlyDictionary<string, string>? headers)
    {
        // No headers is valid: there is nothing to check.
        if (headers is null) yield break;
        // Reported once, but each header is still checked below, so an operator sees every fault
        // at the same time.
        if (headers.Count > 10) yield return $"At most {10} headers.";
        foreach (var (name, value) in headers)
        {
            // A name that is not a valid token is not also checked against BlockedHeaders; one
            // message per name is enough.
            if (!HeaderName.IsMatch(name)) yield return $"“{name}” is not a valid header name.";
            else if (BlockedHeaders.Contains(name))
                yield return $"The {name} header is set by Cyrerix and cannot be overridden (the content type has its own field).";
            // The value is checked as stored; a header holding placeholders is judged before
            // anything is substituted into it.
            if (value.Length > 1000) yield return $"The value of {name} is too long.";
            // A header value that ends the line could start a header of its own, so CR and LF are
            // refused outright rather than replaced.
            if (value.Contains('\r') || value.Contains('\n')) yield return $"The value of {name} must be one line.";
        }
    }

    /// <summary>The names a profile sets, for the audit log and the editor — never the values,
    /// which can be an API key.</summary>
    public static string HeaderNames(IReadOnlyDictionary<string, string>? headers)
        => headers is { Count: > 0 } ? string.Join(", ", headers.Keys) : "";

    /// <summary>The start of a device's answer, for the audit log and the status, on one line:
    /// two hundred characters say whether a device answered without holding a body.</summary>
    public static string Brief(string? text, int max = 200)
    {
        // Null and empty give empty text, so callers can pass a missing body without checking.
        if (string.IsNullOrEmpty(text)) return "";
        // Control characters become spaces, so a device's line breaks and tabs cannot break the
        // audit line.
        var sb = new StringBuilder(Math.Min(text.Length, max));
        foreach (var c in text)
        {
            // With text longer than max, the result is max characters followed by "…", so max + 1
            // in all.
            if (sb.Length >= max) { sb.Append('…'); break; }
            sb.Append(char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString();
    }

}
