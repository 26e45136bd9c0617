namespace Cyrerix.Models;

/// <param name="CompatibleTypes">The <see cref="SensorType"/> values that report this measurement.
/// Cross-cutting measurements leave it empty.</param>
public record MeasurementEntry(
    string Key,
    string DisplayName,
    string Domain,
    string DefaultUnit,
    string? TypicalRange,
    SensorType[] CompatibleTypes)
{
    /// <summary>The domain bucket this measurement belongs to.</summary>
    public string Domain { get; init; } = Domain;

    /// <summary>The measurement's unit.</summary>
    public string DefaultUnit { get; init; } = DefaultUnit;
}
