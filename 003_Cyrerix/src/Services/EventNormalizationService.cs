using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Maps raw sensor/person readings to a consistent <see cref="NormalizedEvent"/> vocabulary.
///
/// Used opportunistically during ingestion — the raw data is always stored first and
/// normalization never blocks or throws. Extend the switch statements when adding new
/// sensor types.
/// </summary>
public class EventNormalizationService
{
    /// <summary>
    /// This value is stamped into MappingVersion on every event produced here, so stored events
    /// record which classification tables produced them. Changing a table without changing this
    /// value leaves old and new mappings indistinguishable.
    /// </summary>
    private const string Version = "1.0.0";

    /// <summary>
    /// The value can change only the nature, never the domain, so any value gives the same domain
    /// for a given type.
    /// </summary>
    public static string GetEventDomain(SensorType type, double value) => ClassifySensor(type, value).Domain;

    /// <summary>
    /// This is the person-event counterpart of GetEventDomain. An unlisted event type yields
    /// "Unknown".
    /// </summary>
    public static string GetPersonEventDomain(PersonEventType eventType) => ClassifyPersonEvent(eventType).Domain;

    // Lazy: computed once, behaves like a static class field
    private static readonly Lazy<Dictionary<SensorType, string[]>>   _eventTypesBySensorType =
        new(() => Enum.GetValues<SensorType>().ToDictionary(t => t, ProducedEventTypes));
    /// <summary>
    /// This factory reads _eventTypesBySensorType.Value, so the per-type table is built first on
    /// first access. Every type returned by GetTypesInCategory has a key, because the per-type
    /// table is keyed on every SensorType enum value. The Lazy default mode runs each factory once,
    /// even under concurrent first access.
    /// </summary>
    private static readonly Lazy<Dictionary<SensorCategory, string[]>> _eventTypesByCategory  =
        new(() => Enum.GetValues<SensorCategory>().ToDictionary(c => c, c =>
            SensorMeta.GetTypesInCategory(c)
                .SelectMany(t => _eventTypesBySensorType.Value[t])
                .Distinct().ToArray()));

    /// <summary>
    /// This lists every event type a sensor type can produce. It combines the classification table
    /// with capability flags from SensorMeta, so a type that supports limits or is visual also
    /// advertises event types that other ingestion paths emit for it.
    /// </summary>
    private static string[] ProducedEventTypes(SensorType t)
    {
        // The type is classified with both binary values, 1.0 and 0.0, so the list covers every
        // event type the type can emit whatever its reading. When the value changes only the
        // nature, both calls return the same name and the Distinct below collapses them.
        var types = new List<string> { ClassifySensor(t, 1.0).EventType, ClassifySensor(t, 0.0).EventType };
        // Types with limits can also yield plain readings and threshold events, which
        // ClassifySensor itself never returns for most types.
        if (SensorMeta.SupportsLimits(t))
            types.AddRange(["SensorReading", "ThresholdExceeded"]);
        // Visual types also produce ObjectDetected and ObjectCleared through
        // NormalizeFromDetection, so they are added here to keep the advertised list in step with
        // that path.
        if (SensorMeta.IsVisual(t))
            types.AddRange(["ObjectDetected", "ObjectCleared"]);
        // Order is kept: the classified types come first, then the capability types, with
        // duplicates removed.
        return types.Distinct().ToArray();
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for a value that is not a defined enum member, such
    /// as an out-of-range cast int. The returned array is the one cached instance shared by every
    /// caller.
    /// </summary>
    public static IReadOnlyList<string> EventTypesFor(SensorType   type)     => _eventTypesBySensorType.Value[type];
    /// <summary>
    /// This has the same lookup rule as the per-type overload. A category with no types yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> EventTypesFor(SensorCategory category) => _eventTypesByCategory.Value[category];

    /// <summary>
    /// Ordinal comparison treats event-type names as exact, case-sensitive identifiers. Empty
    /// inputs give an empty set. A new set is built on every call, so the caller may modify it.
    /// </summary>
    public static HashSet<string> EventTypesFor(IEnumerable<SensorCategory> categories, IEnumerable<SensorType> types)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in categories) result.UnionWith(EventTypesFor(c));
        foreach (var t in types)      result.UnionWith(EventTypesFor(t));
        return result;
    }

    public NormalizedEvent NormalizeFromSensor(
        Sensor sensor, double value, int readingId, IngestSource source)
    {
        // The reading value is passed through because binary types take their nature from it.
        // Domain, category and event type come from the type alone.
        var (domain, category, eventType, nature, severity) = ClassifySensor(sensor.Type, value);
        // Timestamp is the ingestion time in UTC, not the device time. Zone and SiteName both take
        // the site name, and both are null when the sensor has no loaded Site. SensorReadingId is
        // stored exactly as given.
        return new NormalizedEvent
        {
            Timestamp       = DateTime.UtcNow,
            Domain          = domain,
            Category        = category,
            EventType       = eventType,
            Nature          = nature,
            Severity        = severity,
            Protocol        = source.Protocol,
            SourceName      = sensor.Name,
            Zone            = sensor.Site?.Name,
            SiteName        = sensor.Site?.Name,
            DeviceId        = sensor.Token.ToString(),
            RawPayload      = source.Body,
            NumericValue    = value,
            NumericUnit     = sensor.Unit,
            MappingVersion  = Version,
            SensorId        = sensor.Id,
            SiteId          = sensor.SiteId,
            SensorReadingId = readingId
        };
    }

    /// <summary>
    /// Produces the same <see cref="NormalizedEvent"/> shape as <see cref="NormalizeFromSensor"/>,
    /// but for camera heartbeats — which persist as <see cref="CameraImage"/> ("CI:" frames), not
    /// as sensor readings, so no <see cref="SensorReading"/> id is involved.
    /// </summary>
    public NormalizedEvent NormalizeFromCameraImage(Sensor sensor, int imageId, IngestSource source) => new()
    {
        Timestamp       = DateTime.UtcNow,
        Domain          = "Video",
        Category        = "Camera",
        EventType       = "CameraOnline",
        Nature          = EventNature.Normal,
        Severity        = EventSeverity.Info,
        Protocol        = source.Protocol,
        SourceName      = sensor.Name,
        Zone            = sensor.Site?.Name,
        SiteName        = sensor.Site?.Name,
        DeviceId        = sensor.Token.ToString(),
        RawPayload      = source.Body,
        MappingVersion  = Version,
        SensorId        = sensor.Id,
        SiteId          = sensor.SiteId,
        CameraImageId   = imageId
    };

    /// <summary>
    /// Produces the same <see cref="NormalizedEvent"/> shape for on-device motion detections
    /// ("DT:" frames) — an edge-inference camera reporting which preset labels fired, not a
    /// camera thumbnail. <see cref="DetectionEventPayload.Kind"/> decides whether this is an
    /// <see cref="NormalizedEvent.EventType">ObjectDetected</see> or an
    /// <see cref="NormalizedEvent.EventType">ObjectCleared</see>; severity depends on whether
    /// <see cref="DetectionGroup.Intrusion"/> is present when the scene began, and is Info when
    /// it's just clearing.
    /// </summary>
    public NormalizedEvent NormalizeFromDetection(Sensor sensor, DetectionEventPayload payload, IngestSource source)
    {
        // Only the exact, case-sensitive string "detected" counts as a start. Any other Kind,
        // including null or "Detected", is handled as a clear.
        var started  = payload.Kind == "detected";
        // A clear is always Info. A start containing the Intrusion group maps to Warning, and any
        // other start maps to Error.
        var severity = !started ? EventSeverity.Info
                     : payload.Groups.Contains(DetectionGroup.Intrusion) ? EventSeverity.Warning
                     : EventSeverity.Error;

        // RawPayload is serialized from the parsed payload rather than taken from source.Body.
        // NumericValue is the highest object score, set only on a start with at least one object,
        // because Max on an empty sequence would throw.
        return new NormalizedEvent
        {
            Timestamp      = DateTime.UtcNow,
            Domain         = "Video",
            Category       = "Analytics",
            EventType      = started ? "ObjectDetected" : "ObjectCleared",
            Nature         = started ? EventNature.Alarm : EventNature.Restore,
            Severity       = severity,
            Protocol       = source.Protocol,
            SourceName     = sensor.Name,
            Zone           = sensor.Site?.Name,
            SiteName       = sensor.Site?.Name,
            DeviceId       = sensor.Token.ToString(),
            RawPayload     = payload.ToJson(),
            NumericValue   = started && payload.Objects.Count > 0 ? payload.Objects.Max(o => o.Score) : null,
            MappingVersion = Version,
            SensorId       = sensor.Id,
            SiteId         = sensor.SiteId,
            CameraImageId  = payload.ImageId
        };
    }

    public NormalizedEvent NormalizeFromPerson(
        Person person, PersonEventType eventType,
        double? lat, double? lng, int readingId, IngestSource source)
    {
        // Person events have no reading value, so classification depends only on the event type.
        var (domain, category, eventTypeName, nature, severity) = ClassifyPersonEvent(eventType);
        // There is no Zone or Site for a person; position travels in Latitude and Longitude, which
        // may be null. A readingId of zero or less is stored as null rather than as an id.
        return new NormalizedEvent
        {
            Timestamp       = DateTime.UtcNow,
            Domain          = domain,
            Category        = category,
            EventType       = eventTypeName,
            Nature          = nature,
            Severity        = severity,
            Protocol        = source.Protocol,
            SourceName      = person.Name,
            DeviceId        = person.Token.ToString(),
            RawPayload      = source.Body,
            Latitude        = lat,
            Longitude       = lng,
            MappingVersion  = Version,
            PersonId        = person.Id,
            SensorReadingId = readingId > 0 ? readingId : null
        };
    }

    /// <summary>
    /// Creates an error/unknown event when the device token is not recognized.
    /// The raw payload is still stored but the event is flagged for review.
    /// </summary>
    public NormalizedEvent NormalizeUnknown(string rawPayload, IngestSource source,
        int tenantId, int? sensorId = null, int? personId = null)
        => new()
        {
            Timestamp      = DateTime.UtcNow,
            Domain         = "Unknown",
            Category       = "Unknown",
            EventType      = "UnknownEvent",
            Nature         = EventNature.Normal,
            Severity       = EventSeverity.Info,
            Protocol       = source.Protocol,
            RawPayload     = rawPayload,
            MappingVersion = Version,
            TenantId       = tenantId,
            SensorId       = sensorId,
            PersonId       = personId
        };

    // ── Classification tables ────────────────────────────────────────

    private static (string Domain, string Category, string EventType,
                    EventNature Nature, EventSeverity Severity) ClassifySensor(
        SensorType type, double value)
        => SensorMeta.GetCategory(type) switch
        {
            SensorCategory.Intrusion => type switch
            {
                SensorType.Generic     => ("Intrusion",     "Interior",    "MotionDetected",  NatureFromBinary(value), EventSeverity.Error),
                SensorType.Door        => ("AccessControl", "Door",        "DoorForcedOpen",  NatureFromBinary(value, isDoorType: true), EventSeverity.Error),
                SensorType.Mot
                or SensorType.Pir
                or SensorType.DualTech
                or SensorType.Microwave
                or SensorType.Curtain
                or SensorType.Ceiling  => ("Intrusion",     "Interior",    "MotionDetected",  EventNature.Alarm,   EventSeverity.Error),
                SensorType.GlassBreak  => ("Intrusion",     "Perimeter",   "GlassBreak",      EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Vib         => ("Intrusion",     "Interior",    "VibrationDetected",EventNature.Alarm,  EventSeverity.Error),
                SensorType.Contact
                or SensorType.Window
                or SensorType.Shutter  => ("Intrusion",     "Perimeter",   "BurglaryAlarm",   NatureFromBinary(value, isDoorType: true), EventSeverity.Warning),
                SensorType.Ir
                or SensorType.Beam     => ("Intrusion",     "Interior",    "InfraredTrip",    EventNature.Alarm,   EventSeverity.Error),
                SensorType.Fence
                or SensorType.TautWire => ("Intrusion",     "Perimeter",   "FenceDisturbance",EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Panic       => ("Panic",         "Emergency",   "AudiblePanic",    NatureFromBinary(value), EventSeverity.Critical),
                _                      => ("Unknown",       "Unknown",     "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.Perimeter => type switch
            {
                SensorType.FenceCable  => ("Intrusion",     "Perimeter",   "FenceDisturbance",EventNature.Alarm,   EventSeverity.Error),
                _                      => ("Intrusion",     "Perimeter",   "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Warning)
            },
            SensorCategory.VideoAnalytics => type switch
            {
                SensorType.CrossingLine                 => ("Video", "Analytics", "LineCross",       EventNature.Alarm,    EventSeverity.Error),
                SensorType.ObjectLeft                   => ("Video", "Analytics", "ObjectLeft",      EventNature.Alarm,    EventSeverity.Error),
                SensorType.ObjectRemoved                => ("Video", "Analytics", "ObjectRemoved",   EventNature.Alarm,    EventSeverity.Error),
                SensorType.FaceMotion
                or SensorType.PlateRecognition          => ("Video", "Analytics", "ValidAccess",     EventNature.Normal,   EventSeverity.Info),
                SensorType.CameraLine
                or SensorType.CameraDegradation         => ("Video", "Camera",    "CameraTamper",    EventNature.Alarm,    EventSeverity.Error),
                SensorType.Camera
                or SensorType.CameraServerLine          => ("Video", "Camera",    "CameraOnline",    EventNature.Normal,   EventSeverity.Info),
                _                                       => ("Video", "Analytics", "MotionDetected",  EventNature.Alarm,    EventSeverity.Error)
            },
            SensorCategory.AlarmPanel => type switch
            {
                SensorType.PanelBurglary
                or SensorType.PanelHoldUp
                or SensorType.PanelDuress    => ("Intrusion",    "General",     "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.PanelInterior
                or SensorType.PanelFollower  => ("Intrusion",    "Interior",    "MotionDetected",  EventNature.Alarm,   EventSeverity.Error),
                SensorType.PanelGlassBreak   => ("Intrusion",    "Perimeter",   "GlassBreak",      EventNature.Alarm,   EventSeverity.Warning),
                SensorType.PanelPerimeter    => ("Intrusion",    "Perimeter",   "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Warning),
                _                            => ("Unknown",      "Unknown",     "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.Supervision => type switch
            {
                SensorType.Tamper
                or SensorType.EnclosureTamper           => ("System",         "Tamper",      "TamperAlarm",    EventNature.Alarm,  EventSeverity.Warning),
                SensorType.CardReader
                or SensorType.Keypad
                or SensorType.AutomaticAccessControl    => ("AccessControl",  "Credential",  "ValidAccess",    EventNature.Normal, EventSeverity.Info),
                SensorType.CommLink                     => ("System",         "Supervision", "CommFailure",    EventNature.Normal, EventSeverity.Notice),
                _                                       => ("Unknown",        "Unknown",     "UnknownEvent",   EventNature.Normal, EventSeverity.Info)
            },
            SensorCategory.Fire => type switch
            {
                SensorType.Smoke
                or SensorType.BeamSmoke         => ("Fire",         "Detection",       "SmokeDetected",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.Heat
                or SensorType.RateOfRise        => ("Fire",         "Detection",       "HeatDetected",    EventNature.Alarm,   EventSeverity.Critical),
                SensorType.Flame
                or SensorType.FlameIr           => ("Fire",         "Detection",       "FlameDetected",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.CarbonMonoxide       => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Critical),
                SensorType.CarbonMonoxideLow    => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Warning),
                SensorType.NaturalGas
                or SensorType.Propane
                or SensorType.Hydrogen          => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.Environmental => type switch
            {
                SensorType.WaterLeak
                or SensorType.Flood             => ("Environmental","Water",           "WaterLeak",       EventNature.Alarm,   EventSeverity.Warning),
                SensorType.GasLeak              => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Temperature
                or SensorType.Freezer           => ("Environmental","Temperature",     "SensorReading",   EventNature.Normal,  EventSeverity.Info),
                _                               => ("Environmental","Air",             "SensorReading",   EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.Power => type switch
            {
                SensorType.MainsPower           => ("Environmental","Power",           "MainsFailure",    EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Battery              => ("System",       "Battery",         "LowBattery",      NatureFromBinary(value, false), EventSeverity.Info),
                SensorType.MainsRestore         => ("Environmental","Power",           "MainsRestored",   EventNature.Normal,  EventSeverity.Info),
                SensorType.Seismic
                or SensorType.Shock
                or SensorType.Tilt
                or SensorType.SafeVibration     => ("System",       "Supervision",     "VibrationDetected",EventNature.Alarm,  EventSeverity.Error),
                SensorType.DoorHeld
                or SensorType.GateHeld          => ("AccessControl","Door",            "DoorHeldOpen",    EventNature.Alarm,   EventSeverity.Error),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.AirQuality => type switch
            {
                SensorType.Ammonia              => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                SensorType.Chlorine
                or SensorType.Refrigerant
                or SensorType.Voc               => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                SensorType.CoDetector           => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Critical),
                SensorType.Co2                  => ("Environmental","Air",             "SensorReading",   EventNature.Normal,  EventSeverity.Info),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.AccessControl => type switch
            {
                SensorType.DoorContact
                or SensorType.Turnstile
                or SensorType.Gate
                or SensorType.Barrier
                or SensorType.RollerDoor        => ("AccessControl","Door",            "DoorForcedOpen",  EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Vault
                or SensorType.SafeDoor          => ("Intrusion",    "Interior",        "VibrationDetected",EventNature.Alarm,  EventSeverity.Warning),
                SensorType.ArmingStation        => ("Intrusion",    "General",         "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Warning),
                SensorType.Buzzer               => ("Environmental","Power",           "SensorReading",   EventNature.Normal,  EventSeverity.Info),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.OutputControl => type switch
            {
                SensorType.Keyswitch
                or SensorType.OverrideSwitch    => ("AccessControl", "Door",       "DoorForcedOpen",  EventNature.Tamper,  EventSeverity.Error),
                SensorType.DoorActuator         => ("AccessControl", "Door",       "DoorForcedOpen",  EventNature.Alarm,   EventSeverity.Warning),
                SensorType.HoldActuator         => ("AccessControl", "Door",       "DoorHeldOpen",    EventNature.Alarm,   EventSeverity.Error),
                SensorType.ExitButton           => ("AccessControl", "Door",       "RequestToExit",   EventNature.Normal,  EventSeverity.Info),
                SensorType.AccessRelay          => ("AccessControl", "General",    "ValidAccess",     EventNature.Normal,  EventSeverity.Info),
                _                               => ("Unknown",       "Unknown",    "UnknownEvent",    EventNature.Normal,  EventSeverity.Info)
            },
            SensorCategory.Automation => type switch
            {
                SensorType.VirtualButton => ("Automation","Output",           "ButtonPressed",   EventNature.Normal,  EventSeverity.Info),
                _                      => ("Automation",   "Output",          "OutputChanged",   EventNature.Normal,  EventSeverity.Info)
            },
            _ => ("Unknown", "Unknown", "UnknownEvent", EventNature.Normal, EventSeverity.Info)
        };

    /// <summary>
    /// Any event type not listed, including future enum members, maps to the Unknown/UnknownEvent
    /// tuple with Info severity.
    /// </summary>
    private static (string Domain, string Category, string EventType,
                    EventNature Nature, EventSeverity Severity) ClassifyPersonEvent(
        PersonEventType eventType)
        => eventType switch
        {
            PersonEventType.Panic    => ("Person","Emergency",  "AudiblePanic",   EventNature.Alarm,   EventSeverity.Critical),
            PersonEventType.Moved    => ("Person","Location",   "PersonMovement", EventNature.Normal,  EventSeverity.Info),
            PersonEventType.Keepalive=> ("Person","Tracking",   "PersonKeepalive",EventNature.Normal,  EventSeverity.Info),
            _                        => ("Unknown","Unknown",   "UnknownEvent",   EventNature.Normal,  EventSeverity.Info)
        };

    /// <summary>
    /// With isDoorType true the result is always Tamper, whatever the value. Otherwise only an
    /// exact 1.0 gives Alarm, and any other value (0, 0.5, NaN) gives Restore. For example, 1.0
    /// gives Alarm and 0.99 gives Restore.
    /// </summary>
    private static EventNature NatureFromBinary(double value,
        bool isDoorType = false)
        => isDoorType
            ? EventNature.Tamper
            : (value == 1.0 ? EventNature.Alarm : EventNature.Restore);
}
