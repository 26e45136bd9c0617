namespace Cyrerix.Services.Outbox;

/// <summary>One webhook awaiting delivery (in addition to its Outbox row).</summary>
public sealed record OutboundWebhook(
    string Url,
    string Method,
    Dictionary<string, string> Headers,
    string Body);
