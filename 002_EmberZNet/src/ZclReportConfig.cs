/*
 * Carries one attribute's reporting settings, with intervals defaulting to 1 and 0xFFFF and no
 * reportable change.
 */
namespace EmberZNet;

/// <summary>Attribute reporting configuration.</summary>
public class ZclReportConfig
{
    public ushort AttrId { get; init; }
    public byte DataType { get; init; }
    public byte[]? ReportableChange { get; init; }
    public ushort MinInterval { get; init; } = 1;
    public ushort MaxInterval { get; init; } = 0xFFFF;
}
