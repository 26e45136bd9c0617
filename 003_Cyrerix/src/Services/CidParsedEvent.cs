namespace Cyrerix.Services;

/// <summary>
/// Parsed Contact ID event: account, three-digit event code, qualifier (1 new event, 3 restore,
/// 6 still present), two-digit partition and three-digit zone. Like SIA it carries no device
/// identity, only the account.
/// </summary>
public record CidParsedEvent(string AccountCode, int Code, int Qualifier, int Partition, int Zone, string RawMessage);
