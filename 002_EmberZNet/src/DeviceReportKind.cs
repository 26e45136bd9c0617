namespace EmberZNet;

/// <summary>Where an incoming device data point came from.</summary>
public enum DeviceReportKind
{
    Attribute, // Report Attributes (0x0A)
    ZoneStatusChange, // IAS Zone Status Change Notification (0x00)
    Command, // arbitrary ZCL/ZDO frame that isn't an attribute report
}
