/*
 * Works out which device functions a Zigbee device offers from its interviewed endpoints, turns
 * incoming cluster reports into readings or output states, and turns named commands into
 * coordinator calls. Suggest reads each endpoint's server clusters and adds one FeatureSuggestion
 * per function it finds, each carrying a ZigbeeFeature (endpoint plus kind). Accepts checks which
 * SensorType a feature kind may be bound as. Map and ExecuteAsync both dispatch on that same
 * feature kind, one for each direction. ToTransportResult then maps the ZclStatus that a command
 * returns to a TransportResult.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using EmberZNet;
using Cyrerix.Models;
using Cyrerix.Services.Devices;

namespace Cyrerix.Services.Zigbee;

#pragma warning disable SA1117, SA1127

// The ZCL side of the driver: which functions a device offers (from its simple
// descriptors), how a cluster report becomes a value, and how a command becomes a
// cluster command - plus what that answers with.
public static class ZigbeeFeatures
{
    // Cluster ids we act on
    private const ushort OnOffCluster = 0x0006;
    private const ushort Level = 0x0008;
    private const ushort Scenes = 0x0005;
    private const ushort DoorLock = 0x0101;
    private const ushort Covering = 0x0102;
    private const ushort ThermostatCluster = 0x0201;
    private const ushort FanControl = 0x0202;
    private const ushort Color = 0x0300;
    private const ushort IlluminanceCluster = 0x0400;
    private const ushort TemperatureCluster = 0x0402;
    private const ushort PressureCluster = 0x0403;
    private const ushort HumidityCluster = 0x0405;
    private const ushort OccupancyCluster = 0x0406;
    private const ushort IasZone = 0x0500;
    private const ushort IasWd = 0x0502;
    private const ushort Metering = 0x0702;
    private const ushort Electrical = 0x0B04;

    // IAS zone types
    private const ushort ZoneMotion = 0x000D;
    private const ushort ZoneContact = 0x0015;
    private const ushort ZoneFire = 0x0028;
    private const ushort ZoneWater = 0x002A;
    private const ushort ZoneCo = 0x002B;
    private const ushort ZonePersonalEmergency = 0x002C;
    private const ushort ZoneVibration = 0x002D;
    private const ushort ZoneRemote = 0x010F;
    private const ushort ZoneKeyFob = 0x0115;
    private const ushort ZoneGlassBreak = 0x0226;

    // Application profiles whose endpoints are always considered
    private const ushort HomeAutomationProfile = 0x0104;
    private const ushort LightLinkProfile = 0xC05E;

    // The inputs an alarm system may bind as intrusion zones.
    private static readonly SensorType[] IntrusionInputs =
    [
        SensorType.DoorContact, SensorType.WindowContact, SensorType.ShockVibration, SensorType.PhotoelectricBeam,
        SensorType.TamperSensor, SensorType.AlarmSensor, SensorType.Motion, SensorType.ShockVibration,
        SensorType.GlassBreak, SensorType.WaterLeak, SensorType.PhotoelectricSmoke, SensorType.CarbonMonoxide,
        SensorType.PanicButton,
    ];

    /// <summary>
    /// What the device's simple descriptors actually say: clusters as facts.
    /// Roles come from which clusters an endpoint offers.
    /// </summary>
    public static IReadOnlyList<FeatureSuggestion> Suggest(ZigbeeInterview interview, string? model)
    {
        // Suggestions are appended in a fixed order for each endpoint, so one endpoint can yield
        // several features, for example a light together with a power meter.
        var result = new List<FeatureSuggestion>();
        // This counts the endpoints that serve OnOff. When it is above one, every feature name
        // gets its endpoint number appended and plain switches are called "relay", so each channel
        // of a multi-gang device has its own name.
        var endpoints = interview.Endpoints.Count(e => e.InClusters.Contains(OnOffCluster));
        // The label is used as a name prefix, so it falls back to a generic text when no model is
        // known.
        var label = string.IsNullOrWhiteSpace(model) ? "Zigbee device" : model.Trim();

        // Home Automation and Light Link endpoints are kept even with no server clusters, because
        // a remote that only sends commands still needs its button feature. Endpoints of any other
        // profile are kept only when they serve at least one cluster.
        foreach (var ep in interview.Endpoints.Where(e => e.ProfileId is HomeAutomationProfile or LightLinkProfile || e.InClusters.Length > 0))
        {
            // The Has helper checks only these server (input) clusters. Client (output) clusters
            // are looked at only in the button rule.
            var server = ep.InClusters;             // what the device can report
            // Example: with OnOff on endpoints 1 and 2 and a model of "Plug", the names come out
            // as "Plug relay 1" and "Plug relay 2". With a single OnOff endpoint the name is "Plug
            // switch".
            var suffix = endpoints > 1 ? $" {ep.Endpoint}" : "";

            if (Has(IasWd))
            {
                Add(ZigbeeFeatureKind.Siren, SensorType.Siren, "siren");
            }

            if (Has(DoorLock))
            {
                Add(ZigbeeFeatureKind.Lock, SensorType.Lock, "lock");
            }
            if (Has(Covering))
            {
                Add(ZigbeeFeatureKind.Cover, SensorType.Cover, "cover", [SensorType.Cover, SensorType.GarageDoor]);
            }
            if (Has(ThermostatCluster))
            {
                Add(ZigbeeFeatureKind.Thermostat, SensorType.Thermostat, "thermostat");
            }
            if (Has(FanControl))
            {
                Add(ZigbeeFeatureKind.Fan, SensorType.Fan, "fan");
            }

            // An endpoint that also serves DoorLock or Covering is already described by its lock
            // or cover feature, so it gets no extra switch or light.
            if (Has(OnOffCluster) && !Has(DoorLock) && !Has(Covering))
            {
                // Color wins over Level, so a colour bulb is suggested as a Light with Dimmer and
                // Switch as alternatives.
                if (Has(Color))
                {
                    Add(ZigbeeFeatureKind.Light, SensorType.Light, "light",
                        [SensorType.Light, SensorType.Dimmer, SensorType.Switch]);
                }
                else if (Has(Level))
                {
                    // A dimmer lists its commands explicitly so that set_level is offered. The
                    // other calls leave output null.
                    Add(ZigbeeFeatureKind.Light, SensorType.Dimmer, "dimmer",
                        [SensorType.Dimmer, SensorType.Switch],
                        new OutputSpec { Commands = ["on", "off", "toggle", "set_level"] });
                }
                else
                {
                    // A plain on/off endpoint may also be bound as a momentary relay or a garage
                    // door opener.
                    Add(
                        ZigbeeFeatureKind.OnOff,
                        SensorType.Switch,
                        endpoints > 1 ? "relay" : "switch",
                        [SensorType.Switch, SensorType.MomentaryRelay, SensorType.GarageDoor]);
                }
            }

            if (Has(IasZone))
            {
                // The zone type is read from the interview cache. When it is missing, the value
                // falls back to 0, which hits the default arm and is suggested as a generic
                // door-contact "sensor".
                var zoneType = (ushort)(interview.Get(ep.Endpoint, IasZone, 1) ?? 0);
                var (role, noun) = zoneType switch
                {
                    ZoneMotion => (SensorType.Motion, "motion"),
                    ZoneContact => (SensorType.DoorContact, "contact"),
                    ZoneFire => (SensorType.PhotoelectricSmoke, "smoke"),
                    ZoneWater => (SensorType.WaterLeak, "water leak"),
                    ZoneCo => (SensorType.CarbonMonoxide, "CO"),
                    ZoneVibration => (SensorType.ShockVibration, "vibration"),
                    ZoneGlassBreak => (SensorType.GlassBreak, "glass break"),
                    ZonePersonalEmergency or ZoneRemote or ZoneKeyFob => (SensorType.PanicButton, "panic button"),
                    _ => (SensorType.DoorContact, "sensor"),
                };

                // The suggested role goes first in the alternatives, unless it is already one of
                // the intrusion inputs, in which case the shared list is used as it is.
                SensorType[] alternatives = IntrusionInputs.Contains(role) ? IntrusionInputs : [role, .. IntrusionInputs];
                Add(ZigbeeFeatureKind.IasZone, role, noun, alternatives);
            }

            // A thermostat's own room temperature is already reported by the thermostat feature
            // (attribute 0 in Map), so a separate temperature feature is added only when there is
            // no thermostat cluster.
            if (Has(TemperatureCluster) && !Has(ThermostatCluster))
            {
                Add(ZigbeeFeatureKind.Temperature, SensorType.Temperature, "temperature", [SensorType.Temperature, SensorType.FixedTempHeat]);
            }

            if (Has(HumidityCluster))
            {
                Add(ZigbeeFeatureKind.Humidity, SensorType.Humidity, "humidity", [SensorType.Humidity, SensorType.ServerRoomHumidity]);
            }
            if (Has(PressureCluster))
            {
                Add(ZigbeeFeatureKind.Pressure, SensorType.AirPressure, "pressure");
            }
            if (Has(IlluminanceCluster))
            {
                Add(ZigbeeFeatureKind.Illuminance, SensorType.Illuminance, "illuminance");
            }
            if (Has(OccupancyCluster) && !Has(IasZone)) // IAS occupancy is part of the zone
            {
                Add(ZigbeeFeatureKind.Occupancy, SensorType.Motion, "occupancy", [SensorType.Motion, SensorType.MicrowaveMotion]);
            }
            // Either cluster gives one power feature. Map then accepts active power from
            // Electrical or demand from Metering.
            if (Has(Metering) || Has(Electrical))
            {
                Add(ZigbeeFeatureKind.Power, SensorType.PowerMeter, "power");
            }

            // an endpoint that only sends switching commands is a button
            if (!Has(OnOffCluster) && ep.OutClusters.Any(c => c is Scenes or OnOffCluster or Level))
            {
                Add(
                    ZigbeeFeatureKind.Button,
                    SensorType.SceneButton,
                    "button",
                    [SensorType.SceneButton, SensorType.PanicButton]);
            }

            // Add and Has are local functions declared inside the loop, so they capture the
            // current endpoint, its server clusters and its name suffix. When no alternatives are
            // passed, the suggested type is the only alternative.
            void Add(ZigbeeFeatureKind kind, SensorType type, string name,
                SensorType[]? alternatives = null, OutputSpec? output = null)
                => result.Add(new FeatureSuggestion(
                    new ZigbeeFeature(ep.Endpoint, kind), type,
                    $"{label} {name}{suffix}".Trim(),
                    alternatives ?? [type],
                    output));

            bool Has(ushort cluster) => server.Contains(cluster);
        }

        return result;
    }

    /// <summary>Whether a feature of this kind may be bound as the given type.</summary>
    public static bool Accepts(ZigbeeFeatureKind kind, SensorType type) => kind switch
    {
        ZigbeeFeatureKind.OnOff => type is SensorType.Switch or SensorType.Switch or SensorType.GarageDoor or SensorType.MomentaryRelay,
        ZigbeeFeatureKind.Light => type is SensorType.Switch or SensorType.Dimmer or SensorType.Light,
        ZigbeeFeatureKind.Lock => type == SensorType.Lock,
        ZigbeeFeatureKind.Cover => type is SensorType.Cover or SensorType.GarageDoor,
        ZigbeeFeatureKind.Thermostat => type == SensorType.Thermostat,
        ZigbeeFeatureKind.Fan => type == SensorType.Fan,
        ZigbeeFeatureKind.Siren => type == SensorType.Siren,
        ZigbeeFeatureKind.IasZone => IntrusionInputs.Contains(type) || (!OutputCatalog.IsOutput(type) && SensorMeta.IsBinary(type)),
        ZigbeeFeatureKind.Temperature => type is SensorType.Temperature or SensorType.FixedTempHeat,
        ZigbeeFeatureKind.Humidity => type is SensorType.Humidity or SensorType.ServerRoomHumidity,
        ZigbeeFeatureKind.Pressure => type == SensorType.AirPressure,
        ZigbeeFeatureKind.Illuminance => type == SensorType.Illuminance,
        ZigbeeFeatureKind.Occupancy => type is SensorType.Motion or SensorType.MicrowaveMotion,
        ZigbeeFeatureKind.Power => type == SensorType.PowerMeter,
        ZigbeeFeatureKind.Button => type is SensorType.SceneButton or SensorType.PanicButton,
        _ => false,
    };

    /// <summary>Turns a device report into a value of the bound feature, or null when it is not one.</summary>
    public static ZigbeeValue? Map(ZigbeeFeature feature, SensorType type, DeviceReportEventArgs r, ZigbeeInterview interview)
    {
        // Reports from other endpoints of the same device are ignored, so one device can carry one
        // bound feature per endpoint.
        if (r.Endpoint != feature.Endpoint)
        {
            return null;
        }

        // Apart from the IAS zone and button cases, every case accepts only attribute reports.
        // Command frames are ignored there.
        var attribute = r.Kind == DeviceReportKind.Attribute;
        switch (feature.Kind)
        {
            case ZigbeeFeatureKind.Temperature:
                if (attribute && r.ClusterId == TemperatureCluster && r.AttributeId == 0 && Num(r.Raw) is double temperature)
                {
                    // The raw value is in hundredths of a degree. For example, 2150 becomes 21.5.
                    return new ZigbeeValue.Reading(Math.Round(temperature / 100, 2), null);
                }
                break;

            case ZigbeeFeatureKind.Humidity:
                if (attribute && r.ClusterId == HumidityCluster && r.AttributeId == 0 && Num(r.Raw) is double humidity)
                {
                    // The raw value is in hundredths of a percent. For example, 4567 becomes 45.7
                    // after rounding to one decimal.
                    return new ZigbeeValue.Reading(Math.Round(humidity / 100, 1), null);
                }
                break;

            case ZigbeeFeatureKind.Pressure:
                if (attribute && r.ClusterId == PressureCluster && r.AttributeId == 0 && Num(r.Raw) is double pressure)
                {
                    // Pressure is passed on unscaled.
                    return new ZigbeeValue.Reading(pressure, null);
                }
                break;

            case ZigbeeFeatureKind.Illuminance:
                if (attribute && r.ClusterId == IlluminanceCluster && r.AttributeId == 0 && Num(r.Raw) is double illuminance)
                {
                    // The raw value is logarithmic: lux = 10^((raw - 1) / 10000). For example,
                    // 10001 gives 10 lux and 40001 gives 10000 lux. Zero or negative input reads
                    // as 0.
                    return new ZigbeeValue.Reading(illuminance <= 0 ? 0 : Math.Round(Math.Pow(10, (illuminance - 1) / 10000), 1), null);
                }
                break;

            case ZigbeeFeatureKind.Occupancy:
                if (attribute && r.ClusterId == OccupancyCluster && r.AttributeId == 0 && Num(r.Raw) is double occupancy)
                {
                    // Only bit 0 of the occupancy bitmap counts. For example, 3 gives 1 and 2
                    // gives 0.
                    return new ZigbeeValue.Reading(((long)occupancy & 1) != 0 ? 1 : 0, null);
                }
                break;

            case ZigbeeFeatureKind.IasZone:
                // The report kind is not checked here, so any report naming this cluster and
                // attribute 2 is read as a zone status.
                if (r.ClusterId == IasZone && r.AttributeId == 2 && Num(r.Raw) is double zoneStatus)
                {
                    var status = (int)zoneStatus;
                    var alarm = (status & 3) != 0;
                    // Bits 0 and 1 are the alarm, bit 2 gives a tamper note, and bit 3 gives a
                    // low-battery note only while nothing is alarming. For example, 5 gives
                    // reading 1 with "TamperAlarm", 8 gives 0 with "LowBattery", and 9 gives 1
                    // with no note.
                    var note = (status & 4) != 0 ? "TamperAlarm" : (status & 8) != 0 && !alarm ? "LowBattery" : null;
                    return new ZigbeeValue.Reading(alarm ? 1 : 0, note);
                }
                break;

            case ZigbeeFeatureKind.Power:
                if (attribute && r.ClusterId == Electrical && r.AttributeId == 0x050B && Num(r.Raw) is double activePower)
                {
                    // The multiplier and divisor come from the interview cache through Scale. For
                    // example, a raw value of 1234 with multiplier 1 and divisor 10 gives 123.4.
                    return new ZigbeeValue.Reading(Math.Round(activePower * Scale(interview, r.Endpoint, Electrical, 0x0604, 0x0605), 1), null);
                }
                if (attribute && r.ClusterId == Metering && r.AttributeId == 0x0400 && Num(r.Raw) is double demand)
                {
                    // A missing unit attribute counts as 0.
                    var unit = interview.Get(r.Endpoint, Metering, 0x0300).GetValueOrDefault();
                    // When the unit is 0, the scaled demand is multiplied by 1000. For example,
                    // demand 2 with divisor 1000 and unit 0 gives 2*0.001*1000 = 2.0.
                    var watts = demand * Scale(interview, r.Endpoint, Metering, 0x0301, 0x0302) * (unit == 0 ? 1000 : 1);
                    return new ZigbeeValue.Reading(Math.Round(watts, 1), null);
                }
                break;

            case ZigbeeFeatureKind.Button:
                if (r.Kind == DeviceReportKind.Command)
                {
                    // Any command counts as a press, and the cluster decides the number: OnOff
                    // command 0 gives 2, any other OnOff command gives 1, Level gives 3, and every
                    // other cluster gives 4.
                    var press = r.ClusterId switch
                    {
                        OnOffCluster => r.CommandId == 0 ? 2 : 1,
                        Level => 3,
                        _ => 4,
                    };
                    return new ZigbeeValue.Reading(press, type == SensorType.PanicButton ? "AudiblePanic" : "ButtonPressed");
                }
                break;

            case ZigbeeFeatureKind.OnOff:
                // Here the raw value must be an actual bool. A numeric on/off value does not
                // match, unlike the cases that go through Num.
                if (attribute && r.ClusterId == OnOffCluster && r.AttributeId == 0 && r.Raw is bool switchedOn)
                {
                    return State(switchedOn ? 1 : 0);
                }
                break;

            case ZigbeeFeatureKind.Light:
                if (attribute && r.ClusterId == OnOffCluster && r.AttributeId == 0 && r.Raw is bool lightOn)
                {
                    // When the feature is bound as a light or dimmer, "on" carries no value, so
                    // the level keeps coming from Level reports, while "off" sets the value to 0.
                    // When bound as a Switch, the value is just 1 or 0.
                    if (type != SensorType.Switch)
                    {
                        return lightOn ? State(null, ("on", true)) : State(0, ("on", false));
                    }
                    return State(lightOn ? 1 : 0);
                }
                if (attribute && r.ClusterId == Level && r.AttributeId == 0 && Num(r.Raw) is double level
                    && type != SensorType.Switch)
                {
                    // The level is clamped to 0..254 and shown as a percent. For example, 127
                    // becomes 50.0 and 254 becomes 100.0. Level reports are dropped for a feature
                    // bound as a Switch.
                    return State(null, ("level", Math.Round(Math.Clamp(level, 0, 254) / 254 * 100, 1)));
                }
                if (attribute && r.ClusterId == Color && r.AttributeId == 7 && Num(r.Raw) is double mireds && mireds > 0)
                {
                    // Mireds are turned into kelvin as 1e6 / mireds. For example, 370 gives 2703.
                    // Zero is excluded by the guard, so there is no division by zero.
                    return State(null, ("kelvin", Math.Round(1e6 / mireds)));
                }
                break;

            case ZigbeeFeatureKind.Lock:
                if (attribute && r.ClusterId == DoorLock && r.AttributeId == 0 && Num(r.Raw) is double lockState)
                {
                    // Lock state 1 gives 1 and 2 gives 0. Every other value, including 0, gives 2.
                    return State(lockState switch
                    {
                        1 => 1,
                        2 => 0,
                        _ => 2,
                    });
                }
                break;

            case ZigbeeFeatureKind.Cover:
                if (attribute && r.ClusterId == Covering && r.AttributeId == 8 && Num(r.Raw) is double lift)
                {
                    if (type != SensorType.GarageDoor)
                    {
                        // The device reports how far the cover is closed, so the value is inverted
                        // into an open percent. For example, a lift of 30 becomes 70.
                        return State(100 - Math.Clamp(lift, 0, 100));
                    }
                    // For a garage door, only a fully closed lift (100 or more) reads as closed
                    // (0). Any other position reads as open (1).
                    return State(lift >= 100 ? 0 : 1);
                }
                break;

            case ZigbeeFeatureKind.Thermostat:
                if (attribute && r.ClusterId == ThermostatCluster && Num(r.Raw) is double thermostat)
                {
                    // Attribute 0 becomes the main value, attributes 0x0012 and 0x001C go into the
                    // state attributes, and any other thermostat attribute gives null.
                    return r.AttributeId switch
                    {
                        0 => State(Math.Round(thermostat / 100, 2)),
                        0x0012 => State(null, ("setpoint", Math.Round(thermostat / 100, 2))),
                        0x001C => State(null, ("mode", ModeName((byte)thermostat))),
                        _ => null,
                    };
                }
                break;

            case ZigbeeFeatureKind.Fan:
                if (attribute && r.ClusterId == FanControl && r.AttributeId == 0 && Num(r.Raw) is double fanMode)
                {
                    var speed = SpeedName((byte)fanMode);
                    // The value is the speed name's position in OutputCatalog.FanSpeeds, or -1
                    // when the name is not in that list.
                    return State(OutputCatalog.FanSpeeds.ToList().IndexOf(speed), ("speed", speed));
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// This wraps an optional value and named attributes in an OutputStateReport. Entries with a
    /// null key are skipped, and values that are not bool, double, string or int are stored as JSON
    /// null.
    /// </summary>
    private static ZigbeeValue State(double? value, params (string Key, object Value)[] attributes)
    {
        var json = new JsonObject();
        foreach (var (key, item) in attributes)
        {
            if (key != null)
            {
                json[key] = item switch
                {
                    bool b => JsonValue.Create(b),
                    double d => JsonValue.Create(d),
                    string s => JsonValue.Create(s),
                    int n => JsonValue.Create(n),
                    _ => null,
                };
            }
        }

        return new ZigbeeValue.State(new OutputStateReport(value, json, null));
    }

    private static double Scale(ZigbeeInterview i, byte ep, ushort cluster, ushort multiplierAttr, ushort divisorAttr)
    {
        // A missing, zero or negative multiplier or divisor counts as 1, so an uncached attribute
        // leaves the value unscaled. For example, multiplier 1 with divisor 1000 gives 0.001.
        var multiplier = i.Get(ep, cluster, multiplierAttr) is double m && m > 0 ? m : 1;
        var divisor = i.Get(ep, cluster, divisorAttr) is double d && d > 0 ? d : 1;
        return multiplier / divisor;
    }

    /// <summary>
    /// Bools become 1 or 0, and every CLR numeric type becomes a double in the invariant culture.
    /// Anything else, such as strings, byte arrays or null, gives null, which makes the callers'
    /// pattern fail so the report is skipped.
    /// </summary>
    internal static double? Num(object? raw) => raw switch
    {
        bool b => b ? 1 : 0,
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double
            => Convert.ToDouble(raw, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Off, Cool and both heat modes map to their own names. Every other mode value reads as
    /// "auto".
    /// </summary>
    private static string ModeName(byte mode) => (ThermostatSystemMode)mode switch
    {
        ThermostatSystemMode.Off => "off",
        ThermostatSystemMode.Cool => "cool",
        ThermostatSystemMode.Heat or ThermostatSystemMode.EmergencyHeat => "heat",
        _ => "auto",
    };

    /// <summary>
    /// Both High and On read as "high". Any value outside the listed modes reads as "auto".
    /// </summary>
    private static string SpeedName(byte mode) => (FanMode)mode switch
    {
        FanMode.Off => "off",
        FanMode.Low => "low",
        FanMode.Medium => "medium",
        FanMode.High or FanMode.On => "high",
        _ => "auto",
    };

    /// <summary>Sends a command to the feature's endpoint; unknown commands answer as unsupported.</summary>
    public static Task<ZclStatus> ExecuteAsync(IZigbeeCoordinator c, string eui64, ZigbeeFeature feature, SensorType type,
        string command, CommandArgs a, CancellationToken ct)
    {
        // ExecuteAsync does not wait on the device itself. It returns the coordinator's task, or a
        // completed UnsupportedCommand task.
        var ep = feature.Endpoint;
        // Transition time goes to the device in tenths of a second. For example, 1.5 s becomes 15,
        // and a missing value becomes 0.
        var transition = (ushort)Math.Round(a.TransitionSeconds.GetValueOrDefault() * 10);

        // When an arm's when-guard fails, such as set_color with a colour HueSat rejects or
        // set_level without a level, matching falls through to the final arm and answers
        // UnsupportedCommand. Worked values: set_level 50 sends 127, while 0.1 is raised to 1 and
        // 0 or less switches off. Set_color_temp 2700 K sends 370 mireds. Set_position 70 sends
        // lift 30. Set_setpoint 21.5 sends 2150. Unknown mode, speed or siren names fall back to
        // Auto, Auto and Burglar. A siren sounds for 30 s by default, limited to 1..600, with the
        // strobe on by default.
        return (feature.Kind, command) switch
        {
            (ZigbeeFeatureKind.OnOff or ZigbeeFeatureKind.Light, "on" or "open") => c.SetOnOffAsync(eui64, ep, true, ct),
            (ZigbeeFeatureKind.OnOff or ZigbeeFeatureKind.Light, "off" or "close") => c.SetOnOffAsync(eui64, ep, false, ct),
            (ZigbeeFeatureKind.OnOff or ZigbeeFeatureKind.Light, "toggle") => c.ToggleAsync(eui64, ep, ct),
            (ZigbeeFeatureKind.OnOff, "pulse") => c.PulseAsync(eui64, ep, a.DurationMs ?? 1000, ct),

            (ZigbeeFeatureKind.Light, "set_level") when a.Level is double level => level <= 0
                ? c.SetOnOffAsync(eui64, ep, false, ct)
                : c.SetLevelAsync(eui64, ep, (byte)Math.Clamp(Math.Round(level * 2.54), 1, 254), transition, ct),
            (ZigbeeFeatureKind.Light, "set_color") when HueSat(a.Color) is (byte hue, byte saturation)
                => c.SetColorAsync(eui64, ep, hue, saturation, transition, ct),
            (ZigbeeFeatureKind.Light, "set_color_temp") when a.Kelvin is int kelvin && kelvin > 0
                => c.SetColorTemperatureAsync(eui64, ep, (ushort)Math.Round(1e6 / kelvin), transition, ct),

            (ZigbeeFeatureKind.Lock, "lock") => c.SetLockAsync(eui64, ep, true, ct),
            (ZigbeeFeatureKind.Lock, "unlock") => c.SetLockAsync(eui64, ep, false, ct),

            (ZigbeeFeatureKind.Cover, "open") => c.MoveWindowCoveringAsync(eui64, ep, CoverCommand.Open, 0, ct),
            (ZigbeeFeatureKind.Cover, "close") => c.MoveWindowCoveringAsync(eui64, ep, CoverCommand.Close, 0, ct),
            (ZigbeeFeatureKind.Cover, "stop") => c.MoveWindowCoveringAsync(eui64, ep, CoverCommand.Stop, 0, ct),
            (ZigbeeFeatureKind.Cover, "set_position") when a.Position is double position
                => c.MoveWindowCoveringAsync(eui64, ep, CoverCommand.GoToLiftPercentage, (byte)Math.Clamp(100 - Math.Round(position), 0, 100), ct),

            (ZigbeeFeatureKind.Thermostat, "set_setpoint") when a.Setpoint is double setpoint
                => c.SetThermostatSetpointAsync(eui64, ep, (short)Math.Round(setpoint * 100), ct),
            (ZigbeeFeatureKind.Thermostat, "set_mode") when a.Mode is string mode
                => c.SetThermostatModeAsync(eui64, ep, mode switch
                {
                    "off" => ThermostatSystemMode.Off,
                    "heat" => ThermostatSystemMode.Heat,
                    "cool" => ThermostatSystemMode.Cool,
                    _ => ThermostatSystemMode.Auto,
                }, ct),

            (ZigbeeFeatureKind.Fan, "set_speed") when a.Speed is string speed
                => c.SetFanModeAsync(eui64, ep, speed switch
                {
                    "off" => FanMode.Off,
                    "low" => FanMode.Low,
                    "medium" => FanMode.Medium,
                    "high" => FanMode.High,
                    _ => FanMode.Auto,
                }, ct),

            (ZigbeeFeatureKind.Siren, "warn") => c.StartWarningAsync(eui64, ep, a.Mode switch
                {
                    "fire" => WarningMode.Fire,
                    "emergency" => WarningMode.Emergency,
                    "police" => WarningMode.PolicePanic,
                    _ => WarningMode.Burglar,
                }, (ushort)Math.Clamp(a.DurationSeconds ?? 30, 1, 600), a.Strobe ?? true, ct),
            (ZigbeeFeatureKind.Siren, "stop") => c.StopWarningAsync(eui64, ep, ct),
            (ZigbeeFeatureKind.Siren, "squawk") => c.SquawkAsync(eui64, ep, ct),

            _ => Task.FromResult(ZclStatus.UnsupportedCommand),
        };
    }

    // "#RRGGBB" to ZCL hue and saturation (0-254), or null when it is no such colour.
    internal static (byte Hue, byte Saturation)? HueSat(string? color)
    {
        // Only exactly "#" plus six hex digits passes. Six digits fit in an int, so the parse
        // cannot overflow.
        if (color == null || color.Length != 7 || color[0] != '#'
            || !int.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }

        // Each channel is scaled to 0..1 before the usual max/min hue and saturation calculation.
        var red = ((rgb >> 16) & 0xFF) / 255d;
        var green = ((rgb >> 8) & 0xFF) / 255d;
        var blue = (rgb & 0xFF) / 255d;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;

        // For example, "#00FF00" has green as its max, so the hue is 60*(0+2) = 120 degrees. A
        // grey with delta 0 gets hue 0.
        var hue = delta == 0 ? 0
            : max == red ? 60 * ((green - blue) / delta % 6)
            : max == green ? 60 * ((blue - red) / delta + 2)
            : 60 * ((red - green) / delta + 4);
        // C# % keeps the sign, so a red-max colour with blue above green comes out negative. For
        // example, "#FF00FF" gives -60, which becomes 300.
        if (hue < 0)
        {
            hue += 360;
        }
        // Black (max 0) gets saturation 0 rather than dividing by zero.
        var saturation = max == 0 ? 0 : delta / max;

        // Degrees and the 0..1 saturation are scaled to 0..254. For example, 300 degrees becomes
        // round(211.67) = 212, and "#FF0000" becomes (0, 254).
        return ((byte)Math.Round(hue / 360 * 254), (byte)Math.Round(saturation * 254));
    }

    /// <summary>
    /// Success counts as acknowledged. Any status without its own message is reported by its enum
    /// name.
    /// </summary>
    public static TransportResult ToTransportResult(ZclStatus status) => status switch
    {
        ZclStatus.Success => TransportResult.Acknowledged,
        ZclStatus.NotFound => TransportResult.Failed("The coordinator does not know this device (re-pair it)."),
        ZclStatus.Timeout => TransportResult.Failed("The device did not answer (asleep or out of range)."),
        ZclStatus.NoRoute => TransportResult.Failed("No route to the device."),
        ZclStatus.UnsupportedCommand => TransportResult.Failed("The device does not support this command."),
        _ => TransportResult.Failed($"The device refused the command ({status})."),
    };
}
