using System.Net;
using System.Net.Sockets;

namespace Cyrerix.Edge;

/// <summary>
/// Hostname policy for the edge's HTTP relay: which hosts this edge agrees to
/// call, and what a "local network" address is — loopback, link-local,
/// multicast, reserved, and the address space the cloud metadata services
/// live in, for IPv4 and IPv6, including those addresses written inside an
/// IPv6 address (IPv4-mapped, IPv4-compatible, NAT64, 6to4, Teredo).
///
/// A hostname allowed at configuration time can resolve to loopback or to
/// the metadata service at request time, so names are resolved and their
/// addresses judged on every check. Addresses smuggled inside an IPv6
/// address are unwrapped, which an IPv4-only blocklist does not see.
/// </summary>
public sealed class EdgeHttpPolicy
{
    /// <param name="allowedHosts">
    /// The hosts relayed requests may be sent to. When any are given, every
    /// other host is refused before its address is even looked at.
    /// </param>
    public EdgeHttpPolicy(IEnumerable<string> allowedHosts)
        : this(allowedHosts, allowLoopback: false, resolve: null)
    {
    }

    /// <param name="resolve">Tests resolve names differently; production uses the OS resolver.</param>
    internal EdgeHttpPolicy(
        IEnumerable<string> allowedHosts,
        bool allowLoopback,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve)
    {
        // Empty, whitespace and bracket-only entries normalise to an empty string and are dropped,
        // so a list of only blanks leaves the set empty and any host the address policy accepts is
        // allowed.
        _allowedHosts = (allowedHosts ?? [])
            .Select(Normalise)
            .Where(h => h.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        _allowLoopback = allowLoopback;
        // The default resolver is the OS one, so a resolution failure surfaces as a
        // SocketException, which CheckAsync turns into a refusal.
        _resolve = resolve ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));
    }

    private readonly HashSet<string> _allowedHosts;
    private readonly bool _allowLoopback;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;

    public IReadOnlyCollection<string> AllowedHosts => _allowedHosts;

    /// <summary>
    /// Check a URL before any socket is opened towards it.
    /// <para>
    /// A literal address is judged as written; a name has to resolve, and
    /// every address it resolves to must pass, because a name with both a
    /// harmless and a blocked address is a name that can surprise. So a name
    /// qualifies when every address it resolves to does, and not otherwise.
    /// </para>
    /// </summary>
    public async Task<UrlCheck> CheckAsync(string url, CancellationToken ct = default)
    {
        // A null URL becomes null after the trim and fails TryCreate, so null and relative input
        // are refused alike.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
        {
            return Refuse("not an absolute URL");
        }

        // Every scheme but HTTP and HTTPS is refused before the local network
        // is ever involved.
        if (uri.Scheme is not ("http" or "https"))
        {
            return Refuse($"scheme {uri.Scheme} is not allowed");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return Refuse("credentials in the URL are not allowed");
        }

        // DnsSafeHost drops the IPv6 brackets, so a literal such as [::1] reaches
        // IPAddress.TryParse below as ::1.
        var host = uri.DnsSafeHost;
        if (host.Length == 0)
        {
            return Refuse("the URL has no host");
        }

        // Decided before the name is spent on a lookup: when hosts are
        // configured, a relay reaches those and nothing else.
        if (_allowedHosts.Count > 0 && !_allowedHosts.Contains(Normalise(host)))
        {
            return Refuse($"{host} is not one of this edge's AllowedHosts");
        }

        IPAddress[] addresses;

        // A literal address skips DNS and is judged exactly as written, which is why the
        // embedded-IPv4 checks in IsBlocked are needed for IPv6 literals too.
        if (IPAddress.TryParse(host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            try
            {
                // Cancellation from ct is not caught here, so it propagates to the caller instead
                // of becoming a refusal.
                addresses = await _resolve(host, ct);
            }
            catch (SocketException ex)
            {
                return Refuse($"{host} does not resolve ({ex.SocketErrorCode})");
            }

            // A resolver that returns no addresses is refused: with nothing to judge there is
            // nothing that could be dialled.
            if (addresses.Length == 0)
            {
                return Refuse($"{host} does not resolve");
            }
        }

        // One blocked address refuses the whole name, so a name that resolves to both a public and
        // a loopback address never passes.
        foreach (var address in addresses)
        {
            if (IsBlocked(address, out var why))
            {
                // Loopback passes only when the policy was built to allow it.
                if (_allowLoopback && IsLoopback(address))
                {
                    continue;
                }

                return Refuse($"{address} is {why}");
            }
        }

        // The addresses returned are the ones judged here, and they are what the caller dials, so
        // a second lookup cannot swap them.
        return new UrlCheck(uri, addresses, null);
    }

    /// <summary>The outcome of a check: the URL and the addresses it may be dialled at, or why it was refused.</summary>
    public sealed record UrlCheck(Uri? Uri, IPAddress[]? Addresses, string? Error);

    private static UrlCheck Refuse(string error) => new(null, null, error);

    private static bool IsLoopback(IPAddress ip) =>
        IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);

    /// <summary>One comparison form per host: case and the IPv6 brackets an authority carries do not decide what a host is.</summary>
    internal static string Normalise(string host)
    {
        // An address is reparsed and written out again so that spellings like ::0001 and ::1
        // compare equal; names are lowercased because DNS names are case-insensitive.
        var trimmed = host.Trim().Trim('[', ']');
        return IPAddress.TryParse(trimmed, out var ip) ? ip.ToString() : trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Whether an address is one this service must never be pointed at, with
    /// the reason for the log. IPv4-mapped addresses are judged as the IPv4
    /// address they carry, and so are the IPv6 addresses that wrap one.
    /// </summary>
    public static bool IsBlocked(IPAddress ip, out string reason)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        var v4 = ip.GetAddressBytes();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // The first byte decides the range: 0.x.x.x is refused here, 127.x.x.x below, and 224
            // to 239 is multicast.
            if (v4[0] == 0)
            {
                reason = "unspecified (0.0.0.0/8)";
                return true;
            }

            if (v4[0] == 127)
            {
                reason = "loopback (127.0.0.0/8)";
                return true;
            }

            if (v4[0] == 169 && v4[1] == 254)
            {
                reason = "link-local / cloud metadata (169.254.0.0/16)";
                return true;
            }

            if (v4[0] == 100 && v4[1] == 100 && v4[2] == 100 && v4[3] == 200)
            {
                reason = "cloud metadata (100.100.100.200)";
                return true;
            }

            // 224 to 239 is multicast; from 240 up to 255, including the broadcast address, is
            // reserved.
            if (v4[0] is >= 224 and < 240)
            {
                reason = "multicast (224.0.0.0/4)";
                return true;
            }

            if (v4[0] >= 240)
            {
                reason = "reserved (240.0.0.0/4)";
                return true;
            }

            // Private ranges such as 10/8 and 192.168/16 are not refused: reaching local devices
            // is what the relay exists for.
            reason = "";
            return false;
        }

        // Anything that is neither IPv4 nor IPv6 is refused rather than let through unjudged.
        if (ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            reason = "not an IP address";
            return true;
        }

        if (ip.Equals(IPAddress.IPv6Any))
        {
            reason = "unspecified (::)";
            return true;
        }

        // ::1; the IPv4-mapped loopback was unwrapped above and is refused
        // as the IPv4 address it carries.
        if (IPAddress.IsLoopback(ip))
        {
            reason = "loopback (::1)";
            return true;
        }

        if (ip.IsIPv6LinkLocal)
        {
            reason = "link-local (fe80::/10)";
            return true;
        }

        if (ip.IsIPv6Multicast)
        {
            reason = "multicast (ff00::/8)";
            return true;
        }

        // The IPv6 address of the cloud metadata service.
        byte[] bytes = ip.GetAddressBytes();
        // The check matches fd00:ec2::254 byte for byte: fd 00 0e c2, then ten zero bytes, then 02
        // 54.
        if (bytes[0] == 0xFD && bytes[1] == 0x00 && bytes[2] == 0x0E && bytes[3] == 0xC2)
        {
            if (bytes[4..14].All(b => b == 0) && bytes[14] == 0x02 && bytes[15] == 0x54)
            {
                reason = "cloud metadata (fd00:ec2::254)";
                return true;
            }
        }

        // Addresses IPv6 writes around an IPv4 one: an attacker gets a name
        // that resolves to one of these to reach the v4 address underneath
        // while per-family blocklists stay quiet.
        byte[]? embedded = null;
        // embedded and how are set together, so either both are null or neither is.
        string? how = null;

        // 64:ff9b::/96, the NAT64 well-known prefix. The v4 address's own
        // policy gets the last word — a public v4 behind the prefix is not a
        // blocked address.
        if (bytes[0..4].SequenceEqual(new byte[] { 0x00, 0x64, 0xff, 0x9b })
            && bytes[4..12].All(b => b == 0))
        {
            embedded = bytes[12..16];
            how = "NAT64";
        }
        else if (bytes[0..12].All(b => b == 0)) // ::/96 — deprecated, judged like any embedded v4
        {
            // :: and ::1 are handled above, so the only addresses that land here are ones with a
            // nonzero tail.
            embedded = bytes[12..16];
            how = "IPv4-compatible";
        }
        else if (bytes[0] == 0x20 && bytes[1] == 0x02) // 2002::/16, the v4 in bytes 2-5
        {
            embedded = bytes[2..6];
            how = "6to4";
        }
        else if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x00 && bytes[3] == 0x00) // Teredo
        {
            // The client's v4 is stored with every bit inverted.
            embedded = [(byte)~bytes[12], (byte)~bytes[13], (byte)~bytes[14], (byte)~bytes[15]];
            // Teredo bytes 12 to 15 hold the inverted client address, so ~0x80 gives 0x7f, the
            // first byte of 127.0.0.1.
            how = "Teredo";
        }

        // The recursion is one level deep: the embedded value is always four bytes and so IPv4,
        // which never reaches this branch again.
        if (embedded is not null && how is not null
            && IsBlocked(new IPAddress(embedded), out var cause))
        {
            reason = $"{how} → {cause}";
            return true;
        }

        reason = "";
        return false;
    }
}
