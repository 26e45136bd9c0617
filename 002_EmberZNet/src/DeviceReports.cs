namespace EmberZNet;

/// <summary>
/// Decodes inbound ZCL application messages into discrete reports: read-attribute
/// responses, attribute reports, and cluster-specific commands (On/Off, Scenes,
/// Level Control, Color Control, IAS Zone status changes).
///
/// A single inbound ZCL message can carry several records (a reporting-interval
/// report can span multiple attributes), so this yields zero or more reports.
/// </summary>
internal static class DeviceReports
{
    public static IEnumerable<DeviceReportEventArgs> Decode(
        ulong eui64, IncomingMessageEventArgs e, DateTimeOffset now)
    {
        // Profile 0 is ZDO traffic, which carries no ZCL frame to decode.
        if (e.ProfileId == 0)
            yield break;

        // Null means the frame could not be parsed, and the message yields nothing.
        var zcl = ZclFrame.Parse(e.Payload);
        if (zcl is null)
            yield break;

        // 0x01 = Read Attributes Response, 0x0A = Report Attributes.
        if (zcl.FrameType == ZclFrameType.ProfileWide
            && (zcl.Command == 0x01
                || zcl.Command == 0x0A))
        {
            // The two response shapes differ on the wire: read responses carry a status per
            // record, reports do not.
            var records = zcl.Command == 0x0A
                ? ZclParser.ParseAttributeReport(zcl.Payload)
                : ZclParser.ParseReadAttributeResponse(zcl.Payload);
            foreach (var r in records)
            {
                // Failed reads and values that did not decode are skipped so that one bad record
                // does not hide the others.
                if (r.Status != (byte)ZclStatus.Success || r.Value is null)
                    continue;
                yield return Make(DeviceReportKind.Attribute,
                    r.AttributeId, r.DataType, r.Value,
                    ZclParser.FormatValue(e.ClusterId, r.AttributeId, r.DataType, r.Value));
            }
            // A profile-wide frame never falls through to the cluster-specific handling below.
            yield break;
        }

        if (zcl.FrameType != ZclFrameType.ClusterSpecific)
            yield break;

        // IAS Zone Status Change Notification (cmd 0x00). Payload: 2-byte status
        // bitmap LE, 1-byte extended status, 1-byte zone id, then optional 16-bit delay.
        if (e.ClusterId == 0x0500 && zcl.Command == 0x00
            && zcl.Payload.Length >= 2)
        {
            // Only the two status bytes are needed; the extended status, zone ID and delay are
            // ignored, so a 2-byte payload is enough.
            ushort zoneStatus = (ushort)(zcl.Payload[0] | (zcl.Payload[1] << 8));
            // Published as though it were attribute 0x0002 with data type 0x19, the same shape as
            // a read of the zone status attribute.
            yield return Make(DeviceReportKind.ZoneStatusChange,
                0x0002, 0x19, zoneStatus,
                ZclParser.FormatZoneStatusFlags(zoneStatus));
            yield break;
        }

        // Server-to-client commands on clusters that produce client state.
        if (!zcl.Direction && (e.ClusterId == 0x0005
            || e.ClusterId == 0x0006
            || e.ClusterId == 0x0008
            || e.ClusterId == 0x0300))
        {
            // On/Off commands 0, 1 and 2 get readable names; anything else shows its hex command
            // ID.
            string formatted = e.ClusterId == 0x0006
                ? zcl.Command switch { 0 => "OFF", 1 => "ON", 2 => "TOGGLE", _ => $"cmd=0x{zcl.Command:X2}" }
                : $"{ZclParser.ClusterName(e.ClusterId)} cmd=0x{zcl.Command:X2}";
            yield return Make(DeviceReportKind.Command,
                0, 0, null, formatted,
                commandId: zcl.Command, payload: zcl.Payload);
        }

        // Shared builder that fills in the sender, endpoint, cluster, LQI and time fields common
        // to every report.
        DeviceReportEventArgs Make(
            DeviceReportKind kind, ushort attrId, byte dataType, object raw, string formatted,
            byte commandId = 0, byte[] payload = null)
            => new()
            {
                Eui64 = eui64,
                NodeId = e.Sender,
                Endpoint = e.SourceEndpoint,
                ClusterId = e.ClusterId,
                Kind = kind,
                AttributeId = attrId,
                DataType = dataType,
                Raw = raw,
                Formatted = formatted,
                CommandId = commandId,
                Payload = payload ?? Array.Empty<byte>(),
                Lqi = e.Lqi,
                ReceivedAt = now,
            };
    }
}
