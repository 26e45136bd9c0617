using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services;

public static class ProxyConfiguration
{
    public static void Configure(ForwardedHeadersOptions options, IConfiguration config)
    {
        // Forwarded headers are only honoured when the immediate peer is a configured
        // trusted proxy. KnownProxies/KnownNetworks are that trust boundary; they are
        // validated strictly at startup so a typo fails the boot loudly instead of
        // silently trusting nothing. With no entries configured, nothing is trusted
        // and the real socket peer is used.
        options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
        // One hop by default: only the nearest X-Forwarded-For entry is applied, matching a single
        // reverse proxy in front of the app.
        options.ForwardLimit = config.GetValue("ForwardedHeaders:ForwardLimit", 1);

        // A missing section yields an empty list, so nothing is added and no forwarded header is
        // trusted.
        var knownProxies = config.GetSection("ForwardedHeaders:KnownProxies").Get<string[]>() ?? [];
        foreach (var entry in knownProxies)
        {
            // A null or blank entry fails to parse and stops startup, the same as a malformed
            // address.
            if (!IPAddress.TryParse(entry?.Trim(), out var ip))
            {
                throw new InvalidOperationException(
                    $"ForwardedHeaders:KnownProxies contains an invalid IP address: '{entry}'.");
            }
            options.KnownProxies.Add(ip);
        }

        var knownNetworks = config.GetSection("ForwardedHeaders:KnownNetworks").Get<string[]>() ?? [];
        foreach (var entry in knownNetworks)
        {
            if (!System.Net.IPNetwork.TryParse(entry?.Trim(), out var network))
            {
                throw new InvalidOperationException(
                    $"ForwardedHeaders:KnownNetworks contains an invalid CIDR range: '{entry}'.");
            }
            options.KnownIPNetworks.Add(network);
        }
    }

    // Per-client partition key for rate limiting. IPv6 clients usually hold a whole
    // /64 prefix, so a rotating address would otherwise get a fresh allowance each
    // time. IPv6 is masked to its /64 so the entire prefix shares one budget; IPv4 is
    // left untouched (one host per address). Null → "unknown".
    public static string ClientPartitionKey(IPAddress? address)
    {
        if (address is null) return "unknown";

        // Collapse mapped forms first so the same client keys identically
        // whether it arrived as IPv4 or as ::ffff:v4-mapped-v6.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return address.ToString();                  // IPv4: per-host
        }

        // Example: 2001:db8:1:2:a:b:c:d keeps its first eight bytes and becomes the key
        // "2001:db8:1:2::/64".
        var bytes = address.GetAddressBytes();          // 16 bytes
        Array.Clear(bytes, 8, 8);                       // zero host bits → keep /64
        return new IPAddress(bytes).ToString() + "/64";
    }
}
