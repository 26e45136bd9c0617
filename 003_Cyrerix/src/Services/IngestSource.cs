using System.Net;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Where an ingested message came from, as the protocol log records it: the protocol (or HTTP
/// method), the remote IP, the endpoint (path, topic, recipient or port), the captured headers,
/// the body as received, and the client the message carried, if any.
/// </summary>
public sealed record IngestSource(
    string Protocol,
    string RemoteIp,
    string Endpoint,
    string Headers,
    string? Body,
    string? Client = null)
{
    /// <summary>The address as text, an IPv4-mapped IPv6 address in its IPv4 form; "" for none.</summary>
    public static string IpOf(IPAddress? address)
        => address is null ? "" : (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();

    /// <summary>The IP of an IP endpoint, without the port; "" for any other endpoint or none.</summary>
    public static string IpOf(EndPoint? endPoint)
        => endPoint is IPEndPoint ip ? IpOf(ip.Address) : "";

    /// <summary>A detection raised by a detector: the payload is the body, where it ran the client.</summary>
    public static IngestSource ForDetection(DetectionEventPayload payload, string remoteIp)
        => new("Detection", remoteIp ?? "", $"detection/{payload.Kind}", "", payload.ToJson(), payload.RanOn);
}
