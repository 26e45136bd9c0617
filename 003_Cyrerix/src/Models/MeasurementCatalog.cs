/*
 * Holds a fixed, in-memory list of measurement definitions and three lookups over it. Get returns
 * a single entry by key, while ForSensorType and ForDomain filter the same list and build a new
 * list on every call. Each lookup scans All from the start, with no index or cache, so results
 * always come back in declaration order. Key and domain matching both use ordinal,
 * case-insensitive comparison, so "CO2_PPM" and "co2_ppm" find the same entry.
 */
namespace Cyrerix.Models;

/// <summary>
/// The named measurements a rule condition can reference as a metric key. An entry with an empty
/// <see cref="MeasurementEntry.CompatibleTypes"/> list is cross-cutting (not tied to a sensor type); any other entry
/// lists the sensor types that report it. Every entry names its domain bucket and default unit.
/// </summary>
public static class MeasurementCatalog
{
    /// <summary>
    /// Entry order matters: Get takes the first match, so a repeated key would hide any later entry
    /// with that key. Entries with an empty CompatibleTypes array never appear in ForSensorType
    /// results. Some sensor types appear in several entries: ForSensorType(Rain) returns
    /// rainfall_mm and then water_level_mm, and ParticulateMatter yields pm25_ugm3 and pm10_ugm3.
    /// ForDomain("power") returns four entries: voltage_v, current_a, power_w and battery_pct.
    /// TypicalRange is free text such as "0 to 11+", may be null, and nothing here parses it.
    /// </summary>
    public static readonly IReadOnlyList<MeasurementEntry> All =
    [
        // Security ----------------------------------------------------
        new("motion", "Motion", "Security", "boolean", null,
            [SensorType.Motion, SensorType.MicrowaveMotion, SensorType.UltrasonicMotion, SensorType.RadarMotion, SensorType.PirMotion]),
        new("door_state", "Door State", "Security", "boolean", null,
            [SensorType.DoorContact, SensorType.Door, SensorType.WindowContact, SensorType.GarageDoor, SensorType.Lock,
             SensorType.VehicleGate, SensorType.Cover, SensorType.DoorPosition, SensorType.CabinetOpen]),
        new("vibration", "Vibration", "Security", "g", "0 to 16", [SensorType.ShockVibration, SensorType.BuildingVibration, SensorType.EquipmentTilt]),
        new("glass_break", "Glass Break", "Security", "dB", "60 to 120", [SensorType.GlassBreak, SensorType.GlassVibration]),

        // HVAC / environment ------------------------------------------
        new("temperature_celsius", "Temperature", "HVAC", "°C", "-40 to 85", [SensorType.Temperature, SensorType.FreezerTemperature]),
        new("humidity_rh", "Humidity", "HVAC", "%RH", "0 to 100", [SensorType.Humidity, SensorType.ServerRoomHumidity]),
        new("co2_ppm", "CO₂", "HVAC", "ppm", "400 to 5000", [SensorType.CarbonDioxide]),
        new("voc_aqi", "VOC / AQI", "HVAC", "AQI", "0 to 500", [SensorType.AirQuality]),
        new("pressure_hpa", "Air Pressure", "HVAC", "hPa", "870 to 1084", [SensorType.AirPressure]),
        new("airflow_ms", "Air Flow", "HVAC", "m/s", "0 to 20", [SensorType.Airflow]),

        // Air quality -------------------------------------------------
        new("pm25_ugm3", "PM2.5", "AirQuality", "µg/m³", "0 to 500", [SensorType.ParticulateMatter]),
        new("pm10_ugm3", "PM10", "AirQuality", "µg/m³", "0 to 600", [SensorType.ParticulateMatter]),
        new("co_ppm", "CO", "AirQuality", "ppm", "0 to 1000", [SensorType.CarbonMonoxide]),

        // Weather -----------------------------------------------------
        new("rainfall_mm", "Rainfall", "Weather", "mm", "0 to 500", [SensorType.Rain]),
        new("wind_speed_ms", "Wind Speed", "Weather", "m/s", "0 to 75", []),
        new("uv_index", "UV Index", "Weather", "UVI", "0 to 11+", []),

        // Water / utilities -------------------------------------------
        new("water_level_mm", "Water Level", "Water", "mm", "0 to 10000", [SensorType.Rain, SensorType.Flood]),
        new("flow_rate_lpm", "Flow Rate", "Water", "L/min", "0 to 500", []),
        new("water_ph", "pH", "Water", "pH", "0 to 14", []),

        // Industrial / gas --------------------------------------------
        new("methane_ppm", "Methane (CH₄)", "Industrial", "ppm", "0 to 10000", [SensorType.MethaneGas]),
        new("lpg_ppm", "LPG", "Industrial", "ppm", "0 to 10000", [SensorType.PropaneGas]),
        new("ammonia_ppm", "Ammonia (NH₃)", "Industrial", "ppm", "0 to 500", [SensorType.AmmoniaGas]),
        new("h2s_ppm", "Hydrogen Sulfide", "Industrial", "ppm", "0 to 100", [SensorType.HydrogenSulfide]),
        new("radiation_usvh", "Radiation", "Industrial", "µSv/h", null, [SensorType.Radiation]),

        // Structural --------------------------------------------------
        new("strain_microstrain", "Strain", "Structural", "µε", null, [SensorType.StrainGauge]),
        new("crack_mm", "Crack Width", "Structural", "mm", "0 to 50", [SensorType.CrackMonitoring]),
        new("displacement_mm", "Displacement", "Structural", "mm", null, [SensorType.FoundationMovement]),

        // Power / electrical ------------------------------------------
        new("voltage_v", "Voltage", "Power", "V", "0 to 480", []),
        new("current_a", "Current", "Power", "A", "0 to 1000", []),
        new("power_w", "Power", "Power", "W", "0 to 100000", []),

        // Device battery (every device) -------------------------------
        new("battery_pct", "Battery Level", "Power", "%", "0 to 100", [SensorType.UpsBattery]),

        // IT / system -------------------------------------------------
        new("cpu_pct", "CPU Usage", "IT", "%", "0 to 100", []),
        new("ram_pct", "RAM Usage", "IT", "%", "0 to 100", []),
        new("disk_pct", "Disk Usage", "IT", "%", "0 to 100", []),
        new("network_mbps", "Network Throughput", "IT", "Mbps", "0 to 100000", []),
        new("ping_ms", "Latency", "IT", "ms", "0 to 5000",
            []),
    ];

    /// <summary>
    /// Returns null when no key matches, so callers must handle an unknown metric key. A null
    /// argument also yields null, because the instance Equals returns false for a null value.
    /// </summary>
    public static MeasurementEntry? Get(string key) =>
        All.FirstOrDefault(m => m.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Measurements whose SensorType list contains the given type.</summary>
    public static IReadOnlyList<MeasurementEntry> ForSensorType(SensorType type) =>
        All.Where(m => m.CompatibleTypes.Contains(type)).ToList();

    /// <summary>Measurements in a given domain bucket.</summary>
    public static IReadOnlyList<MeasurementEntry> ForDomain(string domain) =>
        All.Where(m => m.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)).ToList();
}
