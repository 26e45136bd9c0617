using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// Functional category — describes what the device does.
/// A device may produce events from multiple categories.
/// </summary>
public enum SensorCategory
{
    /// <summary>
    /// Declaration order fixes the underlying values, so new members go at the end when values are
    /// stored as numbers.
    /// </summary>
    IntrusionDetection,
    Perimeter,
    VideoOptical,
    Acoustic,
    RfWireless,
    LifeSafety,
    Environmental,
    Structural,
    ChemicalHazard,
    AssetEquipment,
    AccessControl,
    Mobile,
    Control,
}

/// <summary>
/// Identifies the specific physical capability of a sensor device.
/// </summary>
public enum SensorType
{
    // MotionSensor
    Motion,
    Humidity,
    // CameraInput
    Camera,
    // SensorInput
    Temperature,
    Door,

    /// <summary>Air quality sensor — CO2, CO, PM2.5, O3, TVOC, NO2, SO2, Formaldehyde.</summary>
    AirQuality,

    // Intrusion detection
    PirMotion,
    DualTechMotion,
    MicrowaveMotion,
    UltrasonicMotion,
    PhotoelectricBeam,
    LaserBeam,
    GlassBreak,
    ShockVibration,
    DoorContact,
    WindowContact,
    DoorTilt,
    PressureMat,
    CapacitanceProximity,

    // Perimeter
    FenceVibration,
    FiberOpticFence,
    OutdoorPir,
    OutdoorDualTech,
    RadarMotion,
    ThermalIntrusion,
    LidarIntrusion,
    SeismicGround,
    BuriedCable,
    MicrowaveBarrier,
    ActiveIrBarrier,
    VehicleLoop,

    // Video / optical
    VideoMotion,
    LineCrossing,
    IntrusionZoneVideo,
    ObjectLeftBehind,
    ObjectRemoval,
    FacialRecognition,
    LicensePlate,
    CameraDefocus,
    CameraTamper,
    ThermalAnomalyCamera,
    CrowdDensity,

    // Acoustic / audio
    GunShot,
    AggressionAudio,
    ExplosionAcoustic,
    GlassVibration,
    VehicleCrash,
    MachinerySound,
    DroneAcoustic,

    // RF / wireless tags
    RfJammer,
    UnauthorizedWireless,
    BluetoothBeacon,
    UwbAssetTracking,
    RfidGate,
    CellularSignal,

    // Life safety
    PhotoelectricSmoke,
    IonizationSmoke,
    FixedTempHeat,
    RateOfRiseHeat,
    CarbonMonoxide,
    CarbonDioxide,
    MethaneGas,
    PropaneGas,
    HydrogenGas,
    FlameUv,
    FlameIr,

    // Environmental
    WaterLeak,
    Flood,
    ParticulateMatter,
    AirPressure,
    Airflow,
    RefrigerantLeak,
    FreezerTemperature,
    ServerRoomHumidity,

    // Structural monitoring
    StrainGauge,
    BuildingVibration,
    FoundationMovement,
    CrackMonitoring,
    ElevatorDoor,
    EscalatorSafety,
    PowerFailure,
    UpsBattery,
    GeneratorStatus,

    // Industrial hazard
    Radiation,
    IndustrialChemical,
    OxygenDeficiency,
    AmmoniaGas,
    HydrogenSulfide,
    DustConcentration,

    // Asset / equipment
    ServerRackDoor,
    EquipmentTilt,
    AssetRemoval,
    SafeDoor,
    CabinetOpen,
    WeaponLocker,

    // Financial / branch
    AtmVibration,
    CashDrawer,

    // Access / door control
    DoorPosition,
    DoorForcedOpen,
    DoorHeldOpen,
    RequestToExit,

    // Vehicle / parking
    VehicleGate,
    ParkingOccupancy,

    // Mobile
    PulseTracker,
    LiveCamera,

    // Control surfaces / switches
    Switch,
    MomentaryRelay,
    Dimmer,
    Light,
    Lock,
    Cover,
    GarageDoor,
    Valve,
    Thermostat,
    Fan,
    Siren,
    NumberOutput,
    SelectOutput,
    SceneButton,
    PanicButton,

    // Context / measurement sensors
    Illuminance,
    PowerMeter,

    // Not catalogued: Unknown stands for "no sensor" (a context without one)
    Unknown,
    WeatherPublic,
    Rain,
    TamperSensor,
    AlarmSensor,
}

public enum SensorStatus { Online, Offline, Warning, Unknown }

/// <summary>
/// Mirrors WellKnown.Domains in the same order and with the same names, so string and enum forms
/// convert by name.
/// </summary>
public enum EventDomain
{
    Intrusion,
    Fire,
    Medical,
    Panic,
    AccessControl,
    Environmental,
    System,
    Automation,
    Video,
    OpenClose,
    Person,
    Unknown
}

/// <summary>
/// Critical has value 0 and Info 4, the reverse of IncidentSeverity. A lower number here means more
/// severe, so the two enums must not be compared or cast by ordinal.
/// </summary>
public enum EventSeverity
{
    Critical,
    High,
    Medium,
    Low,
    Info
}

/// <summary>
/// OpenClose is both a nature here and a domain in EventDomain, and the two are separate values.
/// </summary>
public enum EventNature
{
    Alarm,
    Restore,
    Trouble,
    Bypass,
    Test,
    Status,
    Command,
    OpenClose,
}

public enum DetectionGroup
{
    People,
    Vehicles,
    Animals,
}
