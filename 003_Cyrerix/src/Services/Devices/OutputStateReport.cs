using System.Text.Json.Nodes;

namespace Cyrerix.Services.Devices;

/// <summary>What one look at a device tells Cyrerix (ADR-0400). The number is for a sensor; the
/// attributes reach the entity — a climate's target temperature, a select's option.</summary>
public sealed record OutputStateReport(double? Value, JsonObject Attributes, string? EventCode = null)
{
    /// <summary>Whether the look told nothing: no number and no attributes.</summary>
    public bool IsEmpty => Value is null && Attributes.Count == 0;
}
