namespace EmberZNet;

/// <summary>
/// A binding membership: the device's IEEE address + the endpoint on that
/// device that holds the binding for this group.
/// </summary>
public record GroupMember(string Eui64, byte Endpoint);

/// <summary>
/// Live summary of a Zigbee multicast group. <see cref="Members"/> carries
/// every (Eui64, Endpoint) that holds a binding to <see cref="Id"/>; the same
/// device may appear multiple times if bound on multiple endpoints.
/// </summary>
public class GroupInfo
{
    /// <summary>16-bit Zigbee multicast group ID (e.g. 0x5EAD).</summary>
    public ushort Id { get; set; }

    /// <summary>Human-readable label.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// IEEE addresses + source endpoints of every member.
    /// </summary>
    public List<GroupMember> Members { get; set; } = [];
}
