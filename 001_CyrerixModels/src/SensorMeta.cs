/*
 * Classifies sensor types for display, alarm handling and event validation, using three fixed
 * tables: a category table of names and icons, a type table of names and categories, and a set of
 * concentration types that may run with limits. Nearly every predicate starts from GetCategory, so
 * a type's category in the type table decides several things: whether it is binary, whether it
 * counts as an alarm, whether it supports limits, whether it is visual, and which event codes it
 * accepts when it lacks its own list. IsBinary feeds CountsAsAlarm, which feeds IsActive.
 * FormatValue tries output states, the panic button, binary labels, pulse codes and then the plain
 * number, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrerix.Models
{
    /// <summary>
    /// The tables are built once by the static initializer, and nothing here writes to them
    /// afterwards. Every method is a lookup or a composition of other methods in this class, plus
    /// OutputCatalog.FormatState in FormatValue. The methods read LimitedConcentrations, which is
    /// declared last, but only after the type initializer has finished, so its position in the
    /// class does not matter.
    /// </summary>
    public static class SensorMeta
    {
        /// <summary>
        /// Enum.GetValues returns every defined SensorCategory member as an array sorted by
        /// underlying value. This happens whether or not the member has a row in the category
        /// table. Callers that look up a name or icon for each entry get the fallbacks for any
        /// member missing there.
        /// </summary>
        public static readonly IReadOnlyList<SensorCategory> AllCategories = Enum.GetValues<SensorCategory>();

        /// <summary>
        /// Each category maps to a display name and an icon identifier. GetCategoryName and
        /// GetCategoryIcon read this table and fall back to the enum member name and "bi-cpu" for a
        /// category without a row. A new category member with no row here still renders, just with
        /// those defaults.
        /// </summary>
        private static readonly Dictionary<SensorCategory, (string Name, string Icon)> _categories = new()
        {
            [SensorCategory.IntrusionDetection] = ("Intrusion Detection", "bi-shield-exclamation"),
            [SensorCategory.Perimeter] = ("Perimeter Security", "bi-border-outer"),
            [SensorCategory.VideoOptical] = ("Video / Optical", "bi-camera-video"),
            [SensorCategory.Acoustic] = ("Acoustic / Audio", "bi-mic"),
            [SensorCategory.RfWireless] = ("RF / Wireless", "bi-wifi"),
            [SensorCategory.LifeSafety] = ("Life Safety", "bi-fire"),
            [SensorCategory.Environmental] = ("Environmental", "bi-thermometer-half"),
            [SensorCategory.Structural] = ("Structural / Infra.", "bi-building-gear"),
            [SensorCategory.ChemicalHazard] = ("Chemical / Hazard", "bi-exclamation-diamond"),
            [SensorCategory.AssetEquipment] = ("Asset / Equipment", "bi-box-seam"),
            [SensorCategory.AccessControl] = ("Access Control", "bi-door-open"),
            [SensorCategory.Mobile] = ("Mobile / Pulse", "bi-phone"),
            [SensorCategory.Control] = ("Control / Outputs", "bi-toggle-on"),
        };

        /// <summary>
        /// Each type maps to its display name and its category, and the category column, not the
        /// section heading above an entry, is what counts. Humidity sits under the Intrusion
        /// Detection heading but is Environmental. WaterLeak and Flood sit under Life Safety but
        /// are Environmental. LiveCamera sits under Mobile but is VideoOptical, which makes
        /// IsVisual true for it. Changing an entry's category changes several results together:
        /// IsBinary's fallback, CountsAsAlarm, SupportsLimits, the event-code fallback and
        /// GetTypesInCategory.
        /// </summary>
        private static readonly Dictionary<SensorType, (string Name, SensorCategory Category)> _types = new()
        {
            // -- Intrusion Detection ------------------------------------------
            [SensorType.Motion] = ("Motion Sensor (Legacy)", SensorCategory.IntrusionDetection),
            [SensorType.Humidity] = ("Humidity", SensorCategory.Environmental),
            [SensorType.Camera] = ("Camera (Legacy)", SensorCategory.VideoOptical),
            [SensorType.Temperature] = ("Temperature", SensorCategory.Environmental),
            [SensorType.Door] = ("Door (Legacy)", SensorCategory.IntrusionDetection),
            [SensorType.AirQuality] = ("Air Quality (VOC)", SensorCategory.Environmental),
            [SensorType.PirMotion] = ("Passive Infrared (PIR) Motion", SensorCategory.IntrusionDetection),
            [SensorType.DualTechMotion] = ("Dual-Tech Motion (PIR + Microwave)", SensorCategory.IntrusionDetection),
            [SensorType.MicrowaveMotion] = ("Microwave Motion", SensorCategory.IntrusionDetection),
            [SensorType.UltrasonicMotion] = ("Ultrasonic Motion", SensorCategory.IntrusionDetection),
            [SensorType.PhotoelectricBeam] = ("Photoelectric Infrared Beam", SensorCategory.IntrusionDetection),
            [SensorType.LaserBeam] = ("Laser Beam Detector", SensorCategory.IntrusionDetection),
            [SensorType.GlassBreak] = ("Glass Break Acoustic", SensorCategory.IntrusionDetection),
            [SensorType.ShockVibration] = ("Shock / Vibration", SensorCategory.IntrusionDetection),
            [SensorType.DoorContact] = ("Door Magnetic Contact", SensorCategory.IntrusionDetection),
            [SensorType.WindowContact] = ("Window Magnetic Contact", SensorCategory.IntrusionDetection),
            [SensorType.DoorTilt] = ("Door Tilt", SensorCategory.IntrusionDetection),
            [SensorType.PressureMat] = ("Pressure Mat", SensorCategory.IntrusionDetection),
            [SensorType.CapacitanceProximity] = ("Capacitance Proximity", SensorCategory.IntrusionDetection),
            [SensorType.FenceVibration] = ("Fence Vibration", SensorCategory.IntrusionDetection),
            [SensorType.FiberOpticFence] = ("Fiber-Optic Fence Intrusion", SensorCategory.IntrusionDetection),

            // -- Perimeter Security -------------------------------------------
            [SensorType.OutdoorPir] = ("Outdoor PIR Motion", SensorCategory.Perimeter),
            [SensorType.OutdoorDualTech] = ("Outdoor Dual-Tech Motion", SensorCategory.Perimeter),
            [SensorType.RadarMotion] = ("Radar Motion Detection", SensorCategory.Perimeter),
            [SensorType.ThermalIntrusion] = ("Thermal Intrusion Detection", SensorCategory.Perimeter),
            [SensorType.LidarIntrusion] = ("LiDAR Intrusion Detection", SensorCategory.Perimeter),
            [SensorType.SeismicGround] = ("Seismic Ground Intrusion", SensorCategory.Perimeter),
            [SensorType.BuriedCable] = ("Buried Cable Perimeter", SensorCategory.Perimeter),
            [SensorType.MicrowaveBarrier] = ("Microwave Barrier", SensorCategory.Perimeter),
            [SensorType.ActiveIrBarrier] = ("Active Infrared Barrier", SensorCategory.Perimeter),
            [SensorType.VehicleLoop] = ("Vehicle Magnetic Loop", SensorCategory.Perimeter),

            // -- Video / Optical ----------------------------------------------
            [SensorType.VideoMotion] = ("Video Motion Detection", SensorCategory.VideoOptical),
            [SensorType.LineCrossing] = ("Line-Crossing Analytics", SensorCategory.VideoOptical),
            [SensorType.IntrusionZoneVideo] = ("Intrusion Zone Analytics", SensorCategory.VideoOptical),
            [SensorType.ObjectLeftBehind] = ("Object Left-Behind Detection", SensorCategory.VideoOptical),
            [SensorType.ObjectRemoval] = ("Object Removal Detection", SensorCategory.VideoOptical),
            [SensorType.FacialRecognition] = ("Facial Recognition", SensorCategory.VideoOptical),
            [SensorType.LicensePlate] = ("License Plate Recognition", SensorCategory.VideoOptical),
            [SensorType.CameraDefocus] = ("Camera Defocus Detection", SensorCategory.VideoOptical),
            [SensorType.CameraTamper] = ("Camera Tamper Detection", SensorCategory.VideoOptical),
            [SensorType.ThermalAnomalyCamera] = ("Thermal Anomaly Camera", SensorCategory.VideoOptical),
            [SensorType.CrowdDensity] = ("Crowd Density Monitoring", SensorCategory.VideoOptical),

            // -- Acoustic / Audio ---------------------------------------------
            [SensorType.GunShot] = ("Gunshot Detection", SensorCategory.Acoustic),
            [SensorType.AggressionAudio] = ("Aggression Detection Audio", SensorCategory.Acoustic),
            [SensorType.ExplosionAcoustic] = ("Explosion Acoustic", SensorCategory.Acoustic),
            [SensorType.GlassVibration] = ("Glass Vibration Detection", SensorCategory.Acoustic),
            [SensorType.VehicleCrash] = ("Vehicle Crash Detection", SensorCategory.Acoustic),
            [SensorType.MachinerySound] = ("Machinery Abnormal Sound", SensorCategory.Acoustic),
            [SensorType.DroneAcoustic] = ("Drone Acoustic Detection", SensorCategory.Acoustic),

            // -- RF / Wireless ------------------------------------------------
            [SensorType.RfJammer] = ("RF Jammer Detection", SensorCategory.RfWireless),
            [SensorType.UnauthorizedWireless] = ("Unauthorized Wireless Device", SensorCategory.RfWireless),
            [SensorType.BluetoothBeacon] = ("Bluetooth Beacon Proximity", SensorCategory.RfWireless),
            [SensorType.UwbAssetTracking] = ("Ultra-Wideband Asset Tracking", SensorCategory.RfWireless),
            [SensorType.RfidGate] = ("RFID Gate Detection", SensorCategory.RfWireless),
            [SensorType.CellularSignal] = ("Cellular Signal Monitoring", SensorCategory.RfWireless),

            // -- Life Safety --------------------------------------------------
            [SensorType.PhotoelectricSmoke] = ("Photoelectric Smoke", SensorCategory.LifeSafety),
            [SensorType.IonizationSmoke] = ("Ionization Smoke", SensorCategory.LifeSafety),
            [SensorType.FixedTempHeat] = ("Fixed Temperature Heat", SensorCategory.LifeSafety),
            [SensorType.RateOfRiseHeat] = ("Rate-of-Rise Heat", SensorCategory.LifeSafety),
            [SensorType.CarbonMonoxide] = ("Carbon Monoxide", SensorCategory.LifeSafety),
            [SensorType.CarbonDioxide] = ("Carbon Dioxide", SensorCategory.LifeSafety),
            [SensorType.MethaneGas] = ("Methane / Natural Gas", SensorCategory.LifeSafety),
            [SensorType.PropaneGas] = ("Propane / LPG Gas", SensorCategory.LifeSafety),
            [SensorType.HydrogenGas] = ("Hydrogen Gas", SensorCategory.LifeSafety),
            [SensorType.FlameUv] = ("Flame Detector (UV)", SensorCategory.LifeSafety),
            [SensorType.FlameIr] = ("Flame Detector (IR)", SensorCategory.LifeSafety),
            [SensorType.WaterLeak] = ("Water Leak Detector", SensorCategory.Environmental),
            [SensorType.Flood] = ("Flood Sensor", SensorCategory.Environmental),

            // -- Environmental ------------------------------------------------
            [SensorType.ParticulateMatter] = ("Particulate Matter (PM2.5/PM10)", SensorCategory.Environmental),
            [SensorType.AirPressure] = ("Air Pressure", SensorCategory.Environmental),
            [SensorType.Airflow] = ("Airflow", SensorCategory.Environmental),
            [SensorType.RefrigerantLeak] = ("Refrigerant Gas Leak", SensorCategory.Environmental),
            [SensorType.FreezerTemperature] = ("Freezer Temperature", SensorCategory.Environmental),
            [SensorType.ServerRoomHumidity] = ("Server Room Humidity", SensorCategory.Environmental),

            // -- Structural / Infrastructure ----------------------------------
            [SensorType.StrainGauge] = ("Structural Strain Gauge", SensorCategory.Structural),
            [SensorType.BuildingVibration] = ("Building Vibration", SensorCategory.Structural),
            [SensorType.FoundationMovement] = ("Foundation Movement", SensorCategory.Structural),
            [SensorType.CrackMonitoring] = ("Crack Monitoring", SensorCategory.Structural),
            [SensorType.ElevatorDoor] = ("Elevator Door Obstruction", SensorCategory.Structural),
            [SensorType.EscalatorSafety] = ("Escalator Safety", SensorCategory.Structural),
            [SensorType.PowerFailure] = ("Power Failure", SensorCategory.Structural),
            [SensorType.UpsBattery] = ("UPS Battery Health", SensorCategory.Structural),
            [SensorType.GeneratorStatus] = ("Generator Status", SensorCategory.Structural),

            // -- Chemical / Hazard --------------------------------------------
            [SensorType.Radiation] = ("Radiation Detection", SensorCategory.ChemicalHazard),
            [SensorType.IndustrialChemical] = ("Industrial Chemical Gas", SensorCategory.ChemicalHazard),
            [SensorType.OxygenDeficiency] = ("Oxygen Deficiency", SensorCategory.ChemicalHazard),
            [SensorType.AmmoniaGas] = ("Ammonia Gas", SensorCategory.ChemicalHazard),
            [SensorType.HydrogenSulfide] = ("Hydrogen Sulfide", SensorCategory.ChemicalHazard),
            [SensorType.DustConcentration] = ("Dust Concentration", SensorCategory.ChemicalHazard),

            // -- Asset / Equipment --------------------------------------------
            [SensorType.ServerRackDoor] = ("Server Rack Door", SensorCategory.AssetEquipment),
            [SensorType.EquipmentTilt] = ("Equipment Tilt", SensorCategory.AssetEquipment),
            [SensorType.AssetRemoval] = ("Asset Removal", SensorCategory.AssetEquipment),
            [SensorType.SafeDoor] = ("Safe Door", SensorCategory.AssetEquipment),
            [SensorType.CabinetOpen] = ("Cabinet Open", SensorCategory.AssetEquipment),
            [SensorType.WeaponLocker] = ("Weapon Locker", SensorCategory.AssetEquipment),
            [SensorType.AtmVibration] = ("ATM Vibration", SensorCategory.AssetEquipment),
            [SensorType.CashDrawer] = ("Cash Drawer", SensorCategory.AssetEquipment),

            // -- Access Control -----------------------------------------------
            [SensorType.DoorPosition] = ("Door Position", SensorCategory.AccessControl),
            [SensorType.DoorForcedOpen] = ("Door Forced-Open", SensorCategory.AccessControl),
            [SensorType.DoorHeldOpen] = ("Door Held-Open", SensorCategory.AccessControl),
            [SensorType.RequestToExit] = ("Request-to-Exit Motion", SensorCategory.AccessControl),
            [SensorType.VehicleGate] = ("Vehicle Gate Position", SensorCategory.AccessControl),
            [SensorType.ParkingOccupancy] = ("Parking Occupancy", SensorCategory.AccessControl),

            // -- Mobile / Pulse Tracker ---------------------------------------
            [SensorType.PulseTracker] = ("Pulse Tracker", SensorCategory.Mobile),
            [SensorType.LiveCamera] = ("Live Camera", SensorCategory.VideoOptical),

            // -- Control / Outputs --------------------------------------------
            [SensorType.Switch] = ("Switch / Relay", SensorCategory.Control),
            [SensorType.MomentaryRelay] = ("Door Strike / Momentary", SensorCategory.Control),
            [SensorType.Dimmer] = ("Dimmer", SensorCategory.Control),
            [SensorType.Light] = ("Light (colour)", SensorCategory.Control),
            [SensorType.Lock] = ("Door Lock", SensorCategory.Control),
            [SensorType.Cover] = ("Blind / Shutter", SensorCategory.Control),
            [SensorType.GarageDoor] = ("Garage Door / Gate", SensorCategory.Control),
            [SensorType.Valve] = ("Shut-off Valve", SensorCategory.Control),
            [SensorType.Thermostat] = ("Thermostat", SensorCategory.Control),
            [SensorType.Fan] = ("Fan / Ventilation", SensorCategory.Control),
            [SensorType.Siren] = ("Siren / Strobe", SensorCategory.Control),
            [SensorType.NumberOutput] = ("Number Output", SensorCategory.Control),
            [SensorType.SelectOutput] = ("Select Output", SensorCategory.Control),
            [SensorType.SceneButton] = ("Button / Remote", SensorCategory.Control),

            // -- Standalone non-security --------------------------------------
            [SensorType.PanicButton] = ("Panic Button", SensorCategory.IntrusionDetection),
            [SensorType.Illuminance] = ("Illuminance", SensorCategory.Environmental),
            [SensorType.PowerMeter] = ("Power Meter", SensorCategory.AssetEquipment),
        };

        /// <summary>
        /// A type with no row shows its enum member name. A value cast from a number that names no
        /// member has no member name, so ToString yields the number itself, for example "9999".
        /// </summary>
        public static string GetName(SensorType type) =>
            _types.TryGetValue(type, out var i) ? i.Name : type.ToString();

        /// <summary>
        /// Types missing from the table are treated as Environmental, and that default flows on.
        /// IsBinary's fallback then returns true, CountsAsAlarm returns true, and
        /// GetValidEventCodes falls back to the Environmental codes such as "SensorReading" and
        /// "WaterLeak".
        /// </summary>
        public static SensorCategory GetCategory(SensorType type) =>
            _types.TryGetValue(type, out var i) ? i.Category : SensorCategory.Environmental;

        /// <summary>
        /// Enum.IsDefined rejects numbers cast to SensorType that name no member, so
        /// (SensorType)9999 gives false before the exclusion list is checked. The type table is not
        /// consulted, so a defined member without a row there is still provisionable unless it is
        /// one of the six listed types.
        /// </summary>
        public static bool IsProvisionable(SensorType type) =>
            Enum.IsDefined(type) &&
            type is not (SensorType.Motion or SensorType.Humidity or SensorType.Camera
                      or SensorType.Temperature or SensorType.Door
                      or SensorType.PulseTracker); // legacy types and the pulse tracker are not provisionable

        // Sensor types whose reading is a visual image rather than a scalar value.
        public static bool IsVisual(SensorType type) =>
            GetCategory(type) == SensorCategory.VideoOptical;

        /// <summary>
        /// The "bi-cpu" fallback is reached only by a category with no row in the category table,
        /// including a value cast from a number outside the enum.
        /// </summary>
        public static string GetCategoryIcon(SensorCategory cat) =>
            _categories.TryGetValue(cat, out var i) ? i.Icon : "bi-cpu";

        /// <summary>
        /// The type's category is resolved first. An unmapped type therefore gets the Environmental
        /// icon rather than "bi-cpu", because GetCategory never returns an unmapped category for
        /// it.
        /// </summary>
        public static string GetCategoryIcon(SensorType type) =>
            GetCategoryIcon(GetCategory(type));

        /// <summary>
        /// A category absent from the table shows its enum member name, or its number when the
        /// value names no member.
        /// </summary>
        public static string GetCategoryName(SensorCategory cat) =>
            _categories.TryGetValue(cat, out var i) ? i.Name : cat.ToString();

        /// <summary>
        /// Only the type table is scanned, so types absent from it never appear. Entries whose
        /// numeric value is below PirMotion's are dropped whatever their category. The result is
        /// ordered by numeric value, not by position in the table. The query is lazy: nothing runs
        /// until the caller iterates, and each enumeration rescans the table.
        /// </summary>
        public static IEnumerable<SensorType> GetTypesInCategory(SensorCategory cat) =>
            _types.Where(kv => kv.Value.Category == cat && (int)kv.Key >= (int)SensorType.PirMotion)
                  .Select(kv => kv.Key)
                  .OrderBy(t => (int)t);

        // Binary detectors outside the Control category count as alarms.
        public static bool CountsAsAlarm(SensorType type) =>
            IsBinary(type) && GetCategory(type) != SensorCategory.Control;

        /// <summary>
        /// With limits enabled, a limited concentration type stops counting as an alarm because it
        /// is measuring instead. Trace for CarbonMonoxide: IsBinary falls to its LifeSafety
        /// category and gives true, so the one-argument overload is true. With hasLimits true,
        /// IsMeasuring finds it in the concentration set and returns true, so the result is false.
        /// With hasLimits false, IsMeasuring is false and the result is true. For a non-binary type
        /// the first test already fails, so hasLimits makes no difference.
        /// </summary>
        public static bool CountsAsAlarm(SensorType type, bool hasLimits) =>
            CountsAsAlarm(type) && !IsMeasuring(type, hasLimits);

        // Whether a sensor type can have alarm / "return to normal" limits: the
        // limited concentration types, plus non-binary analog types other than
        // controls, the pulse tracker and the live camera.
        public static bool SupportsLimits(SensorType type)
        {
            // Concentration types are checked first because IsBinary reports them as binary
            // detectors, for example CarbonMonoxide through its LifeSafety category and Radiation
            // through ChemicalHazard. The test below would reject them.
            if (LimitedConcentrations.Contains(type)) return true;
            // Every other type qualifies when it is not binary and not an output. Temperature
            // passes as a non-binary Environmental type. Dimmer is non-binary but Control, so it
            // fails. PulseTracker and LiveCamera are non-binary yet excluded by name. Categories
            // that IsBinary's fallback treats as non-binary, such as VideoOptical, pass here, so
            // VideoMotion supports limits.
            return !IsBinary(type)
                && GetCategory(type) != SensorCategory.Control
                && type is not (SensorType.PulseTracker or SensorType.LiveCamera);
        }

        // Whether the sensor is operating as a *measuring* type (reported as its
        // concentration, with the alarm threshold and revert limits available).
        // Non-binary sensors always measure; limited concentration types measure
        // when their limits are enabled.
        public static bool IsMeasuring(SensorType type, bool hasLimits)
            => !IsBinary(type) || (hasLimits && LimitedConcentrations.Contains(type));

        // Binary detectors report 0/1 - motion, access and most life-safety
        // detectors. Analog sensors report a numeric value rather than a binary
        // alarm state.
        public static bool IsBinary(SensorType type) => type switch
        {
            SensorType.Motion => true,      // legacy MotionSensor
            SensorType.Door => true,        // legacy DoorSensor
            SensorType.Humidity => false,
            SensorType.Temperature => false,
            SensorType.AirQuality => false,
            SensorType.ParticulateMatter => false,
            SensorType.AirPressure => false,
            SensorType.Airflow => false,
            SensorType.FreezerTemperature => false,
            SensorType.ServerRoomHumidity => false,
            SensorType.StrainGauge => false,
            SensorType.BuildingVibration => false,
            SensorType.FoundationMovement => false,
            SensorType.CrackMonitoring => false,
            SensorType.UpsBattery => false,
            SensorType.PulseTracker => false,
            SensorType.LiveCamera => false,

            // Controllable outputs: on-off binary, never an alarm.
            SensorType.Switch or SensorType.MomentaryRelay or SensorType.Lock
                or SensorType.GarageDoor or SensorType.Valve or SensorType.Siren => true,
            SensorType.PowerFailure or SensorType.GeneratorStatus => true,
            SensorType.Illuminance => false,
            SensorType.PowerMeter => false,

            // Everything else is binary when its category is a detector category.
            _ => GetCategory(type) switch
            {
                SensorCategory.IntrusionDetection or SensorCategory.Perimeter
                    or SensorCategory.Acoustic or SensorCategory.RfWireless
                    or SensorCategory.LifeSafety or SensorCategory.Environmental
                    or SensorCategory.ChemicalHazard or SensorCategory.AssetEquipment
                    or SensorCategory.AccessControl => true,
                _ => false,
            },
        };

        // Default measurement unit for a sensor type.
        public static string GetDefaultUnit(SensorType type) => type switch
        {
            SensorType.Temperature or SensorType.FreezerTemperature => "°C",
            SensorType.Humidity or SensorType.ServerRoomHumidity
                or SensorType.UpsBattery => "%",
            SensorType.AirQuality => "AQI",
            SensorType.CarbonMonoxide or SensorType.CarbonDioxide => "ppm",
            SensorType.ParticulateMatter or SensorType.DustConcentration => "µg/m³",
            SensorType.AirPressure => "hPa",
            SensorType.Airflow => "m/s",
            SensorType.Radiation => "µSv/h",
            SensorType.PulseTracker => "",
            SensorType.LiveCamera => "",
            SensorType.Dimmer or SensorType.Light or SensorType.Cover => "%",
            SensorType.Thermostat => "°C",
            SensorType.Illuminance => "lx",
            SensorType.PowerMeter => "W",
            _ => "",
        };

        /// <summary>
        /// Returns the list of event type codes this sensor's type is permitted
        /// to report in incoming events. Types without a dedicated entry fall
        /// back to the codes of their category.
        /// </summary>
        public static IReadOnlyList<string> GetValidEventCodes(SensorType type) => type switch
        {
            // -- Intrusion Detection ------------------------------------------
            SensorType.Door => new[] { "DoorForcedOpen", "DoorHeldOpen", "ValidAccess", "AccessDenied", "BurglaryAlarm", "TamperAlarm" },
            SensorType.Motion => new[] { "MotionDetected", "BurglaryAlarm", "TamperAlarm" },
            SensorType.Camera => new[] { "MotionDetected", "CameraOnline", "CameraTamper", "ObjectDetected", "ObjectCleared" },

            // -- Environmental ------------------------------------------------
            SensorType.Temperature or SensorType.FreezerTemperature => new[] { "SensorReading", "HighTemp", "LowTemp", "ThresholdExceeded" },
            SensorType.Humidity or SensorType.ServerRoomHumidity => new[] { "SensorReading", "ThresholdExceeded" },
            SensorType.AirQuality or SensorType.ParticulateMatter
                or SensorType.AirPressure or SensorType.Airflow => new[] { "SensorReading", "ThresholdExceeded" },

            // -- Life Safety
            SensorType.CarbonMonoxide => new[] { "CODetected", "GasDetected", "SensorReading", "ThresholdExceeded" },
            SensorType.CarbonDioxide => new[] { "GasDetected", "SensorReading", "ThresholdExceeded" },
            SensorType.PhotoelectricSmoke or SensorType.IonizationSmoke => new[] { "SmokeDetected", "FireAlarm", "FireVerified", "SprinklerActivated" },
            SensorType.FixedTempHeat or SensorType.RateOfRiseHeat => new[] { "HeatDetected", "FireAlarm", "FireVerified" },
            SensorType.FlameUv or SensorType.FlameIr => new[] { "FlameDetected", "FireAlarm", "FireVerified" },
            SensorType.MethaneGas or SensorType.PropaneGas or SensorType.HydrogenGas or SensorType.RefrigerantLeak
                => new[] { "GasDetected", "SensorReading", "ThresholdExceeded" },

            // -- Environmental / Flood ----------------------------------------
            SensorType.WaterLeak => new[] { "WaterLeak", "FloodDetected" },
            SensorType.Flood => new[] { "FloodDetected", "WaterLeak", "WaterFlow" },

            // -- Power / Supply -----------------------------------------------
            SensorType.PowerFailure => new[] { "MainsFailure", "MainsRestored" },
            SensorType.GeneratorStatus => new[] { "MainsFailure", "MainsRestored" },
            SensorType.UpsBattery => new[] { "SensorReading", "LowBattery", "BatteryRestored", "MainsFailure" },

            // -- Structural ---------------------------------------------------
            SensorType.StrainGauge or SensorType.FoundationMovement or SensorType.CrackMonitoring
                => new[] { "SensorReading", "ThresholdExceeded" },
            SensorType.BuildingVibration => new[] { "VibrationDetected", "SensorReading", "ThresholdExceeded" },
            SensorType.ElevatorDoor or SensorType.EscalatorSafety => new[] { "TamperAlarm", "SensorReading" },

            // -- Mobile -------------------------------------------------------
            SensorType.PulseTracker => new[] { "PersonMovement", "PersonKeepalive", "ManDown", "FallDetected", "DuressAlarm", "AudiblePanic" },
            SensorType.SceneButton => new[] { "ButtonPressed", "LowBattery" },
            SensorType.PanicButton => new[] { "AudiblePanic", "SilentPanic", "DuressAlarm", "MedicalAlarm", "TamperAlarm", "LowBattery" },

            // -- standalone non-security sensors --------------
            SensorType.Illuminance => new[] { "SensorReading", "ThresholdExceeded" },
            SensorType.PowerMeter => new[] { "SensorReading", "ThresholdExceeded", "MainsFailure", "MainsRestored" },
            SensorType.LiveCamera => new[] { "CameraOnline", "CameraTamper", "ObjectDetected", "ObjectCleared" },

            // -- Concentration gas / analog types -----------
            SensorType.Radiation or SensorType.IndustrialChemical or SensorType.OxygenDeficiency
                or SensorType.AmmoniaGas or SensorType.HydrogenSulfide or SensorType.DustConcentration
                => new[] { "GasDetected", "SensorReading", "ThresholdExceeded" },

            // -- All other sensor types: use category-level reasonable codes -
            _ => GetValidEventCodesByCategory(GetCategory(type)),
        };

        /// <summary>
        /// Returns the valid event codes for a given sensor category. These are used as
        /// a fallback for sensor types that don't have a dedicated entry. Unknown
        /// categories accept all well-known event types.
        /// </summary>
        private static IReadOnlyList<string> GetValidEventCodesByCategory(SensorCategory cat) => cat switch
        {
            // -- Security Detectors: broadly applicable alarms except fire ----
            SensorCategory.IntrusionDetection => new[] { "BurglaryAlarm", "TamperAlarm", "MotionDetected", "VibrationDetected", "GlassBreak", "InfraredTrip", "FenceDisturbance", "BurglaryVerified" },
            SensorCategory.Perimeter => new[] { "BurglaryAlarm", "TamperAlarm", "FenceDisturbance", "MotionDetected", "InfraredTrip" },
            SensorCategory.VideoOptical => new[] { "MotionDetected", "LineCross", "ObjectLeft", "ObjectRemoved", "CameraOnline", "CameraTamper", "ObjectDetected", "ObjectCleared" },
            SensorCategory.Acoustic => new[] { "BurglaryAlarm", "TamperAlarm", "GlassBreak", "VibrationDetected" },
            SensorCategory.RfWireless => new[] { "BurglaryAlarm", "TamperAlarm", "CommFailure", "CommRestored" },

            // -- Life Safety --------------------------------------------------
            SensorCategory.LifeSafety => new[] { "FireAlarm", "SmokeDetected", "HeatDetected", "FlameDetected", "GasDetected", "CODetected", "FireVerified", "SprinklerActivated", "MedicalAlarm" },

            // -- Environmental - readings, flood, general ---------------------
            SensorCategory.Environmental => new[] { "SensorReading", "ThresholdExceeded", "FloodDetected", "WaterLeak" },

            // -- Structural / Infrastructure -----------------
            SensorCategory.Structural => new[] { "SensorReading", "ThresholdExceeded", "TamperAlarm", "VibrationDetected", "MainsFailure", "MainsRestored" },

            // -- Chemical / Hazard types --------------------------------------
            SensorCategory.ChemicalHazard => new[] { "GasDetected", "SensorReading", "ThresholdExceeded" },

            // -- Asset / Equipment types --------------------------------------
            SensorCategory.AssetEquipment => new[] { "TamperAlarm", "VibrationDetected", "BurglaryAlarm" },

            // -- Access Control types -----------------------------------------
            SensorCategory.AccessControl => new[] { "ValidAccess", "AccessDenied", "DoorForcedOpen", "DoorHeldOpen", "RequestToExit", "TamperAlarm" },

            // -- Mobile / Pulse Tracker ---------------------------------------
            SensorCategory.Mobile => new[] { "PersonMovement", "PersonKeepalive", "ManDown", "FallDetected", "DuressAlarm", "SilentPanic", "AudiblePanic" },

            // -- Control / Outputs --------------------------------------------
            SensorCategory.Control => new[] { "OutputChanged", "CommandFailed", "TamperAlarm", "LowBattery" },

            _ => WellKnown.EventTypes.All,
        };

        /// <summary>
        /// Validates whether a given event code string is valid for this sensor type.
        /// </summary>
        public static bool IsValidEventCode(SensorType type, string eventCode)
        {
            // Types with their own case take precedence over the category fallback. CarbonMonoxide
            // gets its own four codes rather than the nine LifeSafety codes, while DoorContact has
            // no case and gets the eight IntrusionDetection codes. Each call builds a new array,
            // except when the category matches none of the category cases, in which case the
            // shared WellKnown.EventTypes.All is returned.
            var codes = GetValidEventCodes(type);
            // Matching is ordinal and ignores case, so "smokedetected" is accepted for
            // PhotoelectricSmoke. Nothing is trimmed, so " SmokeDetected" with a leading space is
            // rejected. Against the literal lists above, a null code matches no entry and yields
            // false.
            return codes.Contains(eventCode, StringComparer.OrdinalIgnoreCase);
        }

        // Whether a sensor reading means the sensor is in an "active" state. For
        // types that count as alarms the reading IS the state (1 = active).
        // null when there's no reading yet or the type doesn't count as an alarm.
        public static bool? IsActive(SensorType type, double? value, bool hasLimits = false)
        {
            // A missing reading gives null before the type is even considered, so callers can tell
            // "no data" apart from "inactive".
            if (value is not double v) return null;       // no reading yet
            // Only an exact 1.0 is active for alarm types; 0, 0.5 and 2 all give false. Types that
            // do not count as alarms give null even with a reading. Temperature at 21.5 is
            // non-binary, so the result is null. CarbonMonoxide with hasLimits true is measuring,
            // so a reading of 35 also gives null. With hasLimits false, a CarbonMonoxide reading
            // of 1 gives true.
            return CountsAsAlarm(type, hasLimits) ? v == 1.0 : null;
        }

        // Formats a sensor reading as the operator expects. Binary types map 1/0 to
        // their problem state rather than a bare number: 1 = alert, 0 = normal.
        // Door contact sensor uses "Open/Closed" as the alert state; other binary types
        // use "Triggered" for alert and "Clear" for normal.
        public static string FormatValue(SensorType type, double? value, string unit, bool measuring = false)
        {
            // The steps run in a fixed order, and the first that applies returns. The order is
            // output states, the panic button, binary labels, pulse tracker codes, then the plain
            // number with its unit. A null result from OutputCatalog.FormatState falls through to
            // the later steps. Binary outputs such as Switch or Lock reach the generic binary
            // labels only when FormatState returns null for them.
            if (value is null) return "—";

            // Output types format their own states - a GarageDoor's 1 is 'Open', not 'Alert'.
            if (OutputCatalog.FormatState(type, value.Value) is { } out_state) return out_state;

            // PanicButton is an IntrusionDetection type and so binary. Checking it here, ahead of
            // the binary step, gives "Pressed" instead of the generic "Triggered". Any value other
            // than 1 reads "Clear", and the measuring flag has no effect on it.
            if (type == SensorType.PanicButton)
                return value == 1 ? "Pressed" : "Clear";

            // When the caller passes measuring true, as IsMeasuring gives for CarbonMonoxide with
            // limits, a binary type skips these labels and is printed as a number. A reading of 35
            // with unit "ppm" then shows "35ppm" rather than "Clear". Within the labels, only an
            // exact 1 is the alert state, and every other number, 0.5 or 2 included, gets the
            // normal label.
            if (IsBinary(type) && !measuring)
                return type switch
                {
                    SensorType.Door or SensorType.DoorContact or SensorType.WindowContact or SensorType.DoorTilt
                        or SensorType.ElevatorDoor or SensorType.GeneratorStatus or SensorType.ServerRackDoor
                        or SensorType.SafeDoor or SensorType.CabinetOpen or SensorType.WeaponLocker or SensorType.CashDrawer
                        or SensorType.DoorPosition or SensorType.DoorForcedOpen or SensorType.DoorHeldOpen
                        or SensorType.VehicleGate
                            => value == 1 ? "Open" : "Closed",
                    SensorType.WaterLeak or SensorType.Flood or SensorType.RefrigerantLeak
                            => value == 1 ? "Leak Detected" : "Clear",
                    SensorType.PowerFailure  // 1 = mains failed
                            => value == 1 ? "Failed" : "Normal",
                    SensorType.EscalatorSafety or SensorType.ParkingOccupancy  // 1 = occupied
                            => value == 1 ? "Occupied" : "Clear",
                    _ => value == 1 ? "Triggered" : "Clear",
                };

            // PulseTracker is non-binary, so it passes the binary step and arrives here. The cast
            // truncates toward zero. 1.7 becomes 1 and reads "Panic Alarm", and -0.5 becomes 0 and
            // reads "Movement". 3 falls to the default and prints the reading's own string, "3".
            if (type == SensorType.PulseTracker)
                return (int)value.Value switch { 0 => "Movement", 1 => "Panic Alarm", 2 => "Keepalive", _ => value.ToString()! };

            // The caller's unit is appended directly, with no space and no rounding, so 21.5 with
            // "°C" gives "21.5°C" and an empty unit leaves just the number. Interpolation formats
            // the double with the current culture, so the decimal separator follows that culture.
            // GetDefaultUnit yields "" for many types, PulseTracker and LiveCamera among them.
            return $"{value}{unit}";
        }

        // Concentration / analog sensors that are BINARY
        // detectors but nevertheless report a measurement - an alarm threshold plus a
        // "return to normal" limit. Unlike true binary detectors (motion, etc.) these
        // can also be run as a plain detector with no limits set.
        private static readonly HashSet<SensorType> LimitedConcentrations =
        [
            SensorType.CarbonMonoxide, SensorType.CarbonDioxide,
            SensorType.MethaneGas, SensorType.PropaneGas, SensorType.HydrogenGas,
            SensorType.Radiation, SensorType.AmmoniaGas, SensorType.HydrogenSulfide,
            SensorType.OxygenDeficiency, SensorType.IndustrialChemical,
            SensorType.DustConcentration,
        ];
    }
}
