namespace Cyrerix.Services.Devices;

/// <summary>
/// A device command as it travels over the relay: the gateway has no route to a
/// customer-LAN device, so it ships the request to the relay, which performs it locally.
/// </summary>
public sealed record OutputHttpRequest(
    string Method,
    string Url,
    string? Body,
    string? ContentType,
    IReadOnlyDictionary<string, string> Headers,
    int TimeoutSeconds);

/// <summary>The device's answer, carried back across the relay link.</summary>
public sealed record OutputHttpResponse(int? Status, string? Body, string? Error) {
    /// <summary>
    /// Ok needs both no transport error and a 2xx status; a null status, as produced by Failed, is
    /// never Ok.
    /// </summary>
    public bool Ok => Error is null && Status is >= 200 and < 300;

    /// <summary>
    /// Failed leaves the status and body null so callers can tell a relay or transport failure from
    /// a device's non-2xx reply.
    /// </summary>
    public static OutputHttpResponse Failed(string error) => new(null, null, error);
}
