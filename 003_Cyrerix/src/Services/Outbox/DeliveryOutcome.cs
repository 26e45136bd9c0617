using System.Net.Http;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// The outcome of one delivery attempt: a transport failure or an HTTP
/// 5xx/429 gets another try, an explicit rejection by the receiver does not.
/// </summary>
public readonly record struct DeliveryOutcome(DeliveryResult Result, string? Error = null)
{
    /// <summary>Delivered.</summary>
    public static DeliveryOutcome Sent => new(DeliveryResult.Sent);

    /// <summary>Try again later - a transport failure or HTTP 5xx/429.</summary>
    public static DeliveryOutcome Retry(string error) => new(DeliveryResult.Retry, error);

    /// <summary>Give up - the receiver rejected it, a retry would not help.</summary>
    public static DeliveryOutcome Failed(string error) => new(DeliveryResult.Failed, error);
}
