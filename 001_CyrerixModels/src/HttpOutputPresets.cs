using Cyrerix.Models;

namespace Cyrerix.Models;

/// <summary>
/// Convenience defaults for the vendors this runs on — purely STARTING POINTS the Outputs UI
/// offers and fills in; the generic <see cref="HttpOutputProfile"/> (url/method/body/headers/
/// per-verb overlay/poll path) is the contract and anything another vendor's HTTP API needs is
/// expressible without a code change. Never hardcoded semantics: addresses are operator config,
/// {{placeholders}} are filled at actuation. Paths follow the vendors' published HTTP APIs
/// (docs.shelly.cloud RPC reference); verify on the device.
/// </summary>
public static class HttpOutputPresets
{
    public static readonly IReadOnlyList<Preset> All =
    [
        // Shelly Gen 1: plain HTTP GET API, no RPC — "no argument returns the status" is the
        // documented poll read, "ison" IS the relay state.
        new("shelly-gen1", "Shelly (Gen 1) relay", new()
        {
            Url = "http://192.168.1.50/relay/0?turn={{command}}", Method = "GET",
            State = new HttpStateProfile { Url = "http://192.168.1.50/relay/0", JsonPath = "ison" }
        }, [SensorType.Switch]),
        new("shelly-gen2", "Shelly (Gen 2 / Plus / Pro) switch", new()
        {
            Url = "http://192.168.1.50/rpc/Switch.Set?id=0&on={{on}}", Method = "GET",
            Commands = new() { ["toggle"] = new() { Url = "http://192.168.1.50/rpc/Switch.Toggle?id=0" } },
            State = new HttpStateProfile { Url = "http://192.168.1.50/rpc/Switch.GetStatus?id=0", JsonPath = "output" }
        }, [SensorType.Switch]),
        new("tasmota", "Tasmota switch", new()
        {
            Url = "http://192.168.1.50/cm?cmnd=Power%20{{command}}", Method = "GET",
            State = new HttpStateProfile { Url = "http://192.168.1.50/cm?cmnd=Power", JsonPath = "POWER" }
        }, [SensorType.Switch]),
        new("esphome", "ESPHome switch (web server)", new()
        {
            Url = "http://192.168.1.50/switch/relay/turn_{{command}}", Method = "POST",
            State = new HttpStateProfile { Url = "http://192.168.1.50/switch/relay", JsonPath = "state" }
        }, [SensorType.Switch]),
        new("json", "Generic JSON endpoint", new()
        {
            Url = "http://192.168.1.50/api/output", Method = "POST", ContentType = "application/json",
            Body = "{\"command\":\"{{command}}\",\"level\":\"{{level}}\"}"
        }, []),
    ];

    /// <summary>
    /// Returns null for an unknown key, and lookup is case-sensitive.
    /// </summary>
    public static Preset? Find(string key)
        => All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Types lists the sensor types a preset fits. An empty array, as on the generic JSON preset,
    /// ties it to no particular type.
    /// </summary>
    public sealed record Preset(string Key, string Name, HttpOutputProfile Profile, SensorType[] Types);
}
