namespace Cyrerix.Services.Outbox;

/// <summary>A mail awaiting delivery (in addition to its Outbox row).</summary>
public sealed record OutboundMail(List<string> To, string Subject, string Html);
