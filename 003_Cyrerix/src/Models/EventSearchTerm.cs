namespace Cyrerix.Models;

/// <summary>
/// One searchable string taken from an event's payload (its source name, its event type, or
/// another payload value).
/// </summary>
public class EventSearchTerm
{
    /// <summary>
    /// Stored in Kind. Payload values other than these two use other numbers not defined here.
    /// </summary>
    public const int SourceName = 0;
    public const int EventType = 1;

    public int TenantId { get; set; }

    /// <summary>What kind of payload value this string came from, such as <see cref="SourceName"/>
    /// or <see cref="EventType"/>.</summary>
    public int Kind { get; set; }

    public string Term { get; set; } = "";
}
