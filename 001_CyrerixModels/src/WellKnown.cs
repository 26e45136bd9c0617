/*
 * Holds the fixed string names for event types, event categories and event domains, grouped into
 * three nested static classes so callers compare against shared constants rather than literals.
 * Every constant's value is spelled exactly like its field name, so nameof and the value agree.
 * EventTypes.All is built once, when EventTypes is first initialized, by reflecting over its own
 * fields. Adding a public const string there adds it to All with no other change, while
 * UnknownEvent is kept out by name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyrerix.Models;

public static class WellKnown
{
    /// <summary>
    /// The group comments below have no effect at runtime, since All reads fields regardless of
    /// position. Some groups recur, such as Environmental and Medical, with more names further
    /// down.
    /// </summary>
    public static class EventTypes
    {
        // Intrusion
        public const string BurglaryAlarm = "BurglaryAlarm";
        public const string GlassBreak = "GlassBreak";
        public const string FenceDisturbance = "FenceDisturbance";
        public const string TamperAlarm = "TamperAlarm";
        public const string MotionDetected = "MotionDetected";
        public const string VibrationDetected = "VibrationDetected";
        public const string InfraredTrip = "InfraredTrip";

        // Duress / Panic
        public const string DuressAlarm = "DuressAlarm";
        public const string SilentPanic = "SilentPanic";
        public const string AudiblePanic = "AudiblePanic";

        // Fire
        public const string FireAlarm = "FireAlarm";
        public const string SmokeDetected = "SmokeDetected";
        public const string HeatDetected = "HeatDetected";
        public const string FlameDetected = "FlameDetected";

        // Environmental
        public const string GasDetected = "GasDetected";
        public const string CODetected = "CODetected";

        // Medical
        public const string MedicalAlarm = "MedicalAlarm";

        // Access
        public const string ValidAccess = "ValidAccess";
        public const string AccessDenied = "AccessDenied";
        public const string DoorForcedOpen = "DoorForcedOpen";
        public const string DoorHeldOpen = "DoorHeldOpen";
        public const string RequestToExit = "RequestToExit";

        // Environmental
        public const string HighTemp = "HighTemp";
        public const string LowTemp = "LowTemp";
        public const string FloodDetected = "FloodDetected";
        public const string WaterLeak = "WaterLeak";

        // Supervision
        public const string MainsFailure = "MainsFailure";
        /// <summary>
        /// Mains is the only supervision fault whose restore name sits beside it. The restore names
        /// for LowBattery and CommFailure, BatteryRestored and CommRestored, are in the Restore
        /// group further down.
        /// </summary>
        public const string MainsRestored = "MainsRestored";
        public const string LowBattery = "LowBattery";
        public const string CommFailure = "CommFailure";

        // Video / Object
        public const string LineCross = "LineCross";
        public const string ObjectLeft = "ObjectLeft";
        public const string ObjectRemoved = "ObjectRemoved";

        // Camera
        public const string CameraOnline = "CameraOnline";
        public const string CameraTamper = "CameraTamper";
        public const string ObjectDetected = "ObjectDetected";
        public const string ObjectCleared = "ObjectCleared";

        // Sensor
        public const string SensorReading = "SensorReading";
        public const string ThresholdExceeded = "ThresholdExceeded";

        // Arm / Disarm
        public const string ArmedAway = "ArmedAway";
        public const string ArmedStay = "ArmedStay";
        public const string DisarmedByUser = "DisarmedByUser";
        public const string LateToArm = "LateToArm";
        public const string FailToClose = "FailToClose";

        // Medical
        public const string ManDown = "ManDown";
        public const string FallDetected = "FallDetected";

        // Automation / schedule
        public const string ScheduleChanged = "ScheduleChanged";

        // WaterFlow
        public const string WaterFlow = "WaterFlow";

        // Heat / Suppression
        public const string FireVerified = "FireVerified";
        public const string SprinklerActivated = "SprinklerActivated";

        // Additional Intrusion
        public const string BurglaryVerified = "BurglaryVerified";

        // Restore
        public const string BatteryRestored = "BatteryRestored";
        public const string CommRestored = "CommRestored";

        // Supervision / Diagnostic
        public const string PanelTamper = "PanelTamper";
        public const string ZoneTamper = "ZoneTamper";
        public const string ZoneFault = "ZoneFault";
        public const string SelfTestFail = "SelfTestFail";

        // Person
        public const string PersonMovement = "PersonMovement";
        public const string PersonKeepalive = "PersonKeepalive";

        // Device commands
        public const string OutputChanged = "OutputChanged";
        public const string CommandIssued = "CommandIssued";
        public const string CommandFailed = "CommandFailed";

        // Activation triggers
        public const string ButtonPressed = "ButtonPressed";
        public const string ProfileArmed = "ProfileArmed";
        public const string ProfileDisarmed = "ProfileDisarmed";
        public const string ArmRefused = "ArmRefused";

        // Fall-through
        public const string UnknownEvent = "UnknownEvent";

        /// <summary>
        /// Reflection gathers every public static field of EventTypes, and const fields count as
        /// static. The FieldType test drops All itself, since it is a list and not a string.
        /// GetValue(null) reads each constant without an instance, and the ! is sound because every
        /// constant is a non-null literal. GetFields does not promise declaration order, so nothing
        /// here fixes the order of the list.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            typeof(WellKnown.EventTypes).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(string) && f.Name != nameof(UnknownEvent))
                .Select(f => (string)f.GetValue(null)!)
                .ToList();
    }

    /// <summary>
    /// Category names have no reflection-built list like EventTypes.All, so a new category has to
    /// be referenced explicitly wherever a full set is needed. Each value equals its field name;
    /// for example, Categories.Holdup is "Holdup".
    /// </summary>
    public static class Categories
    {
        public const string Perimeter       = "Perimeter";
        public const string Interior        = "Interior";
        public const string DayNight        = "DayNight";
        public const string Holdup          = "Holdup";
        public const string Detection       = "Detection";
        public const string Suppression     = "Suppression";
        public const string Supervision     = "Supervision";
        public const string Emergency       = "Emergency";
        public const string Audible         = "Audible";
        public const string Silent          = "Silent";
        public const string Credential      = "Credential";
        public const string Door            = "Door";
        public const string Lockdown        = "Lockdown";
        public const string Temperature     = "Temperature";
        public const string Water           = "Water";
        public const string Air             = "Air";
        public const string Power           = "Power";
        public const string Battery         = "Battery";
        public const string Communication   = "Communication";
        public const string Tamper          = "Tamper";
        public const string Diagnostic      = "Diagnostic";
        public const string Analytics       = "Analytics";
        public const string Camera              = "Camera";
        public const string Sensor              = "Sensor";
        public const string General             = "General";
        public const string Location            = "Location";
        public const string Tracking            = "Tracking";
        public const string Output              = "Output";
        public const string Arming              = "Arming";
        public const string Unknown             = "Unknown";
    }

    /// <summary>
    /// Each of the twelve strings matches the name of an EventDomain enum member letter for letter.
    /// As a result, EventDomain.Fire.ToString() equals Domains.Fire, and
    /// Enum.Parse&lt;EventDomain&gt; accepts any of these values.
    /// </summary>
    public static class Domains
    {
        public const string Intrusion     = "Intrusion";
        public const string Fire          = "Fire";
        public const string Medical       = "Medical";
        public const string Panic         = "Panic";
        public const string AccessControl = "AccessControl";
        public const string Environmental = "Environmental";
        public const string System        = "System";
        public const string Automation    = "Automation";
        public const string Video         = "Video";
        public const string OpenClose     = "OpenClose";
        public const string Person        = "Person";
        public const string Unknown       = "Unknown";
    }
}
