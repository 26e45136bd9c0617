/*
 * Turns sensor readings, camera frames, on-device detections, person events and unrecognized
 * payloads into NormalizedEvent records that share one field layout. Two private classifiers map a
 * sensor type or a person event type to a tuple of domain, category, event type, nature and
 * severity. The sensor classifier looks first at the category SensorMeta reports and then at the
 * type, and anything unmatched falls back to an Unknown/UnknownEvent/Status/Info tuple. Each
 * Normalize method pairs that tuple, or fixed values for camera and detection frames, with
 * identity fields from the sensor or person and protocol data from the IngestSource, stamping the
 * current UTC time and the mapping version. Lazily built static tables list the event types each
 * sensor type or category can produce, derived by probing the same sensor classifier so the lists
 * follow its mapping. The instance methods read no instance state.
 */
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
    /// Stamped into MappingVersion by every Normalize method here, so stored events record which
    /// set of classification tables produced them.
    /// </summary>
    private const string Version = "1.0.0";

    /// <summary>
    /// Runs the full sensor classification and keeps only the domain. In the tables below, the
    /// value only ever feeds NatureFromBinary, which sets the nature, so the returned domain
    /// depends on the type alone.
    /// </summary>
    public static string GetEventDomain(SensorType type, double value) => ClassifySensor(type, value).Domain;

    /// <summary>
    /// Same as above for person events; any PersonEventType outside the three listed in
    /// ClassifyPersonEvent yields "Unknown".
    /// </summary>
    public static string GetPersonEventDomain(PersonEventType eventType) => ClassifyPersonEvent(eventType).Domain;

    // Lazy: computed once, behaves like a static class field
    private static readonly Lazy<Dictionary<SensorType, string[]>>   _eventTypesBySensorType =
        new(() => Enum.GetValues<SensorType>().ToDictionary(t => t, ProducedEventTypes));
    /// <summary>
    /// Built on first use of EventTypesFor(SensorCategory). Its factory reads
    /// _eventTypesBySensorType.Value, so the per-type table is always built before it. Each
    /// category's list is the de-duplicated union of the lists of the types SensorMeta places in
    /// that category, kept in first-seen order.
    /// </summary>
    private static readonly Lazy<Dictionary<SensorCategory, string[]>> _eventTypesByCategory  =
        new(() => Enum.GetValues<SensorCategory>().ToDictionary(c => c, c =>
            SensorMeta.GetTypesInCategory(c)
                .SelectMany(t => _eventTypesBySensorType.Value[t])
                .Distinct().ToArray()));

    /// <summary>
    /// Lists what one sensor type may emit: the classifier's event type, plus SensorReading and
    /// ThresholdExceeded when SensorMeta says the type supports limits, plus the detection types
    /// when it is visual. For example, a type classified as SensorReading that supports limits ends
    /// up as [SensorReading, ThresholdExceeded], because the repeated SensorReading is dropped.
    /// </summary>
    private static string[] ProducedEventTypes(SensorType t)
    {
        // Probes at 1.0 and 0.0 to cover both states of a binary sensor. In ClassifySensor the
        // event type is chosen by the type alone, so both probes return the same name and Distinct
        // keeps one.
        var types = new List<string> { ClassifySensor(t, 1.0).EventType, ClassifySensor(t, 0.0).EventType };
        // ThresholdExceeded is never returned by ClassifySensor, so it reaches the list only
        // through this branch.
        if (SensorMeta.SupportsLimits(t))
            types.AddRange(["SensorReading", "ThresholdExceeded"]);
        // ObjectDetected and ObjectCleared are the names NormalizeFromDetection emits;
        // ClassifySensor never returns them, so visual types would not list them without this
        // branch.
        if (SensorMeta.IsVisual(t))
            types.AddRange(["ObjectDetected", "ObjectCleared"]);
        // Distinct keeps first occurrences, so the classifier's own event type stays first in each
        // list.
        return types.Distinct().ToArray();
    }

    /// <summary>
    /// Returns the cached array for one type. The first call to either overload builds the per-type
    /// table for every SensorType value at once.
    /// </summary>
    public static IReadOnlyList<string> EventTypesFor(SensorType   type)     => _eventTypesBySensorType.Value[type];
    /// <summary>
    /// Looks up the per-category union; the first call builds both lazy tables, types before
    /// categories.
    /// </summary>
    public static IReadOnlyList<string> EventTypesFor(SensorCategory category) => _eventTypesByCategory.Value[category];

    /// <summary>
    /// Merges the lists of several categories and types into a new set, so a name reachable both
    /// through a type and through its category appears once. Empty inputs give an empty set.
    /// Example: a category yielding [A, B] and a type yielding [B, C] give {A, B, C}.
    /// </summary>
    public static HashSet<string> EventTypesFor(IEnumerable<SensorCategory> categories, IEnumerable<SensorType> types)
    {
        // Ordinal comparison, so event names that differ only in letter case stay separate
        // entries.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in categories) result.UnionWith(EventTypesFor(c));
        foreach (var t in types)      result.UnionWith(EventTypesFor(t));
        return result;
    }

    /// <summary>
    /// Builds an event for one numeric reading. The five classification fields come from
    /// ClassifySensor on the sensor's type and this value, and the rest is copied from the sensor,
    /// its site and the ingest source. Timestamp is the moment of normalization in UTC, not a time
    /// carried in the payload.
    /// </summary>
    public NormalizedEvent NormalizeFromSensor(
        Sensor sensor, double value, int readingId, IngestSource source)
    {
        // The value changes only the nature, and only for types routed through NatureFromBinary.
        // For a non-door type, 1.0 gives Alarm and 0.0 gives Restore, while door types give
        // OpenClose for any value.
        var (domain, category, eventType, nature, severity) = ClassifySensor(sensor.Type, value);
        // Zone and SiteName both take the site's name and are null when sensor.Site is null.
        // SensorReadingId stores readingId as given, with no zero check, unlike the person path.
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
        Nature          = EventNature.Status,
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
    /// <see cref="DetectionGroup.People"/> is present when the scene began, and is Info when
    /// it's just clearing.
    /// </summary>
    public NormalizedEvent NormalizeFromDetection(Sensor sensor, DetectionEventPayload payload, IngestSource source)
    {
        // Only the exact, case-sensitive string "detected" counts as a start. Any other Kind,
        // including null, takes the clear path and yields ObjectCleared, Restore and Info.
        var started  = payload.Kind == "detected";
        // A clear is always Info. A start containing the People group maps to High, and any
        // other start maps to Medium.
        var severity = !started ? EventSeverity.Info
                     : payload.Groups.Contains(DetectionGroup.People) ? EventSeverity.High
                     : EventSeverity.Medium;

        // RawPayload is the payload re-serialized with ToJson rather than source.Body.
        // NumericValue is the highest object score for a start that has objects: scores 0.4 and
        // 0.9 give 0.9. It is null for a clear or an empty object list. CameraImageId comes from
        // the payload, not from a parameter.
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

    /// <summary>
    /// Builds an event for a person's report. Unlike the sensor paths, it sets no zone, site name
    /// or SiteId, and it carries the coordinates exactly as given, including nulls.
    /// </summary>
    public NormalizedEvent NormalizeFromPerson(
        Person person, PersonEventType eventType,
        double? lat, double? lng, int readingId, IngestSource source)
    {
        // Classification uses only the event type; the coordinates and source never affect domain,
        // nature or severity.
        var (domain, category, eventTypeName, nature, severity) = ClassifyPersonEvent(eventType);
        // A readingId of zero or below is stored as a null SensorReadingId, so 0 leaves no reading
        // link while 42 stays 42.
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
            Nature         = EventNature.Status,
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
            SensorCategory.IntrusionDetection => type switch
            {
                SensorType.Motion     => ("Intrusion",     "Interior",    "MotionDetected",  NatureFromBinary(value), EventSeverity.High),
                SensorType.Door        => ("AccessControl", "Door",        "DoorForcedOpen",  NatureFromBinary(value, isDoorType: true), EventSeverity.High),
                SensorType.UltrasonicMotion
                or SensorType.PirMotion
                or SensorType.DualTechMotion
                or SensorType.MicrowaveMotion
                or SensorType.PressureMat
                or SensorType.CapacitanceProximity  => ("Intrusion",     "Interior",    "MotionDetected",  EventNature.Alarm,   EventSeverity.High),
                SensorType.GlassBreak  => ("Intrusion",     "Perimeter",   "GlassBreak",      EventNature.Alarm,   EventSeverity.Medium),
                SensorType.ShockVibration         => ("Intrusion",     "Interior",    "VibrationDetected",EventNature.Alarm,  EventSeverity.High),
                SensorType.DoorContact
                or SensorType.WindowContact
                or SensorType.DoorTilt  => ("Intrusion",     "Perimeter",   "BurglaryAlarm",   NatureFromBinary(value, isDoorType: true), EventSeverity.Medium),
                SensorType.PhotoelectricBeam
                or SensorType.LaserBeam     => ("Intrusion",     "Interior",    "InfraredTrip",    EventNature.Alarm,   EventSeverity.High),
                SensorType.FenceVibration
                or SensorType.FiberOpticFence => ("Intrusion",     "Perimeter",   "FenceDisturbance",EventNature.Alarm,   EventSeverity.Medium),
                SensorType.PanicButton       => ("Panic",         "Emergency",   "AudiblePanic",    NatureFromBinary(value), EventSeverity.Critical),
                _                      => ("Unknown",       "Unknown",     "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.Perimeter => type switch
            {
                SensorType.BuriedCable  => ("Intrusion",     "Perimeter",   "FenceDisturbance",EventNature.Alarm,   EventSeverity.High),
                _                      => ("Intrusion",     "Perimeter",   "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Medium)
            },
            SensorCategory.VideoOptical => type switch
            {
                SensorType.LineCrossing                 => ("Video", "Analytics", "LineCross",       EventNature.Alarm,    EventSeverity.High),
                SensorType.ObjectLeftBehind                   => ("Video", "Analytics", "ObjectLeft",      EventNature.Alarm,    EventSeverity.High),
                SensorType.ObjectRemoval                => ("Video", "Analytics", "ObjectRemoved",   EventNature.Alarm,    EventSeverity.High),
                SensorType.FacialRecognition
                or SensorType.LicensePlate          => ("Video", "Analytics", "ValidAccess",     EventNature.Status,   EventSeverity.Info),
                SensorType.CameraTamper
                or SensorType.CameraDefocus         => ("Video", "Camera",    "CameraTamper",    EventNature.Alarm,    EventSeverity.High),
                SensorType.Camera
                or SensorType.LiveCamera          => ("Video", "Camera",    "CameraOnline",    EventNature.Status,   EventSeverity.Info),
                _                                       => ("Video", "Analytics", "MotionDetected",  EventNature.Alarm,    EventSeverity.High)
            },
            SensorCategory.Acoustic => type switch
            {
                SensorType.GunShot
                or SensorType.AggressionAudio
                or SensorType.ExplosionAcoustic    => ("Intrusion",    "General",     "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.VehicleCrash
                or SensorType.MachinerySound  => ("Intrusion",    "Interior",    "MotionDetected",  EventNature.Alarm,   EventSeverity.High),
                SensorType.GlassVibration   => ("Intrusion",    "Perimeter",   "GlassBreak",      EventNature.Alarm,   EventSeverity.Medium),
                SensorType.DroneAcoustic    => ("Intrusion",    "Perimeter",   "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Medium),
                _                            => ("Unknown",      "Unknown",     "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.RfWireless => type switch
            {
                SensorType.RfJammer
                or SensorType.UnauthorizedWireless           => ("System",         "Tamper",      "TamperAlarm",    EventNature.Alarm,  EventSeverity.Medium),
                SensorType.BluetoothBeacon
                or SensorType.UwbAssetTracking
                or SensorType.RfidGate    => ("AccessControl",  "Credential",  "ValidAccess",    EventNature.Status, EventSeverity.Info),
                SensorType.CellularSignal                     => ("System",         "Supervision", "CommFailure",    EventNature.Status, EventSeverity.Low),
                _                                       => ("Unknown",        "Unknown",     "UnknownEvent",   EventNature.Status, EventSeverity.Info)
            },
            SensorCategory.LifeSafety => type switch
            {
                SensorType.PhotoelectricSmoke
                or SensorType.IonizationSmoke         => ("Fire",         "Detection",       "SmokeDetected",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.FixedTempHeat
                or SensorType.RateOfRiseHeat        => ("Fire",         "Detection",       "HeatDetected",    EventNature.Alarm,   EventSeverity.Critical),
                SensorType.FlameUv
                or SensorType.FlameIr           => ("Fire",         "Detection",       "FlameDetected",   EventNature.Alarm,   EventSeverity.Critical),
                SensorType.CarbonMonoxide       => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Critical),
                SensorType.CarbonDioxide    => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Medium),
                SensorType.MethaneGas
                or SensorType.PropaneGas
                or SensorType.HydrogenGas          => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.Environmental => type switch
            {
                SensorType.WaterLeak
                or SensorType.Flood             => ("Environmental","Water",           "WaterLeak",       EventNature.Alarm,   EventSeverity.Medium),
                SensorType.RefrigerantLeak              => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Medium),
                SensorType.Temperature
                or SensorType.FreezerTemperature           => ("Environmental","Temperature",     "SensorReading",   EventNature.Status,  EventSeverity.Info),
                _                               => ("Environmental","Air",             "SensorReading",   EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.Structural => type switch
            {
                SensorType.PowerFailure           => ("Environmental","Power",           "MainsFailure",    EventNature.Alarm,   EventSeverity.Medium),
                SensorType.UpsBattery              => ("System",       "Battery",         "LowBattery",      NatureFromBinary(value, false), EventSeverity.Info),
                SensorType.GeneratorStatus         => ("Environmental","Power",           "MainsRestored",   EventNature.Status,  EventSeverity.Info),
                SensorType.FoundationMovement
                or SensorType.BuildingVibration
                or SensorType.StrainGauge
                or SensorType.CrackMonitoring     => ("System",       "Supervision",     "VibrationDetected",EventNature.Alarm,  EventSeverity.High),
                SensorType.ElevatorDoor
                or SensorType.EscalatorSafety          => ("AccessControl","Door",            "DoorHeldOpen",    EventNature.Alarm,   EventSeverity.High),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.ChemicalHazard => type switch
            {
                SensorType.AmmoniaGas              => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                SensorType.IndustrialChemical
                or SensorType.HydrogenSulfide
                or SensorType.Radiation               => ("Environmental","Air",             "GasDetected",     EventNature.Alarm,   EventSeverity.Critical),
                SensorType.OxygenDeficiency           => ("Environmental","Air",             "CODetected",      EventNature.Alarm,   EventSeverity.Critical),
                SensorType.DustConcentration                  => ("Environmental","Air",             "SensorReading",   EventNature.Status,  EventSeverity.Info),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.AssetEquipment => type switch
            {
                SensorType.ServerRackDoor
                or SensorType.EquipmentTilt
                or SensorType.CabinetOpen
                or SensorType.WeaponLocker
                or SensorType.CashDrawer        => ("AccessControl","Door",            "DoorForcedOpen",  EventNature.Alarm,   EventSeverity.Medium),
                SensorType.AtmVibration
                or SensorType.SafeDoor          => ("Intrusion",    "Interior",        "VibrationDetected",EventNature.Alarm,  EventSeverity.Medium),
                SensorType.AssetRemoval        => ("Intrusion",    "General",         "BurglaryAlarm",   EventNature.Alarm,   EventSeverity.Medium),
                SensorType.PowerMeter               => ("Environmental","Power",           "SensorReading",   EventNature.Status,  EventSeverity.Info),
                _                               => ("Unknown",      "Unknown",         "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.AccessControl => type switch
            {
                SensorType.DoorPosition
                or SensorType.VehicleGate    => ("AccessControl", "Door",       "DoorForcedOpen",  EventNature.OpenClose,  EventSeverity.High),
                SensorType.DoorForcedOpen         => ("AccessControl", "Door",       "DoorForcedOpen",  EventNature.Alarm,   EventSeverity.Medium),
                SensorType.DoorHeldOpen         => ("AccessControl", "Door",       "DoorHeldOpen",    EventNature.Alarm,   EventSeverity.High),
                SensorType.RequestToExit           => ("AccessControl", "Door",       "RequestToExit",   EventNature.Status,  EventSeverity.Info),
                SensorType.ParkingOccupancy          => ("AccessControl", "General",    "ValidAccess",     EventNature.Status,  EventSeverity.Info),
                _                               => ("Unknown",       "Unknown",    "UnknownEvent",    EventNature.Status,  EventSeverity.Info)
            },
            SensorCategory.Control => type switch
            {
                SensorType.SceneButton => ("Automation","Output",           "ButtonPressed",   EventNature.Status,  EventSeverity.Info),
                _                      => ("Automation",   "Output",          "OutputChanged",   EventNature.Status,  EventSeverity.Info)
            },
            _ => ("Unknown", "Unknown", "UnknownEvent", EventNature.Status, EventSeverity.Info)
        };

    /// <summary>
    /// Maps the three person event types handled here. Any other value, including an undefined
    /// cast, yields the Unknown/UnknownEvent/Status/Info tuple. PanicAlarm is the only alarm, at
    /// Critical severity, and Movement and Keepalive are Info status events.
    /// </summary>
    private static (string Domain, string Category, string EventType,
                    EventNature Nature, EventSeverity Severity) ClassifyPersonEvent(
        PersonEventType eventType)
        => eventType switch
        {
            PersonEventType.PanicAlarm    => ("Person","Emergency",  "AudiblePanic",   EventNature.Alarm,   EventSeverity.Critical),
            PersonEventType.Movement    => ("Person","Location",   "PersonMovement", EventNature.Status,  EventSeverity.Info),
            PersonEventType.Keepalive=> ("Person","Tracking",   "PersonKeepalive",EventNature.Status,  EventSeverity.Info),
            _                        => ("Unknown","Unknown",   "UnknownEvent",   EventNature.Status,  EventSeverity.Info)
        };

    /// <summary>
    /// With isDoorType true the result is always OpenClose, whatever the value. Otherwise only an
    /// exact 1.0 gives Alarm, and any other value (0, 0.5, NaN) gives Restore. For example, 1.0
    /// gives Alarm and 0.99 gives Restore.
    /// </summary>
    private static EventNature NatureFromBinary(double value,
        bool isDoorType = false)
        => isDoorType
            ? EventNature.OpenClose
            : (value == 1.0 ? EventNature.Alarm : EventNature.Restore);
}
