using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Cyrerix.Services;

/// <summary>Gate for destinations Cyrerix calls during rule evaluation — webhooks
/// and Home Assistant. Unlike the edge proxy, whose targets are deliberately
/// local, a webhook URL arrives as a rule value and must be checked against an
/// SSRF table of private, loopback, link-local and metadata addresses.</summary>
public sealed class OutboundUrlPolicy
{
    public const string ConfigSection = "Webhooks";
    public const string OutputsSection = "Outputs";

    /// <summary>Request option carrying the addresses a check validated, so
    /// <see cref="PinnedConnectAsync"/> connects to exactly those.</summary>
    public static readonly HttpRequestOptionsKey<IPAddress[]> PinnedAddresses = new("cyrerix.pinned-addresses");

    /// <summary>Connects to the address(es) from the first check instead of
    /// resolving again. Validation and connection are otherwise separated by a
    /// lookup — DNS rebinding. Without pinned addresses on the request it
    /// connects to the request's host as usual.</summary>
    public static async ValueTask<Stream> PinnedConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        IPAddress[] pinned = null;
        // With no initial request or no option set, pinned stays null, which takes the ordinary
        // connect below.
        ctx.InitialRequestMessage?.Options.TryGetValue(PinnedAddresses, out pinned);
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Addresses are tried in the order the check returned them, and the first that accepts
            // is used.
            if (pinned is { Length: > 0 })
            {
                Exception last = null;
                // Only a SocketException moves on to the next address; cancellation or any other
                // error ends the attempt. The stream owns the socket, so disposing the stream
                // closes the connection.
                foreach (var addr in pinned)
                    try { await socket.ConnectAsync(new IPEndPoint(addr, ctx.DnsEndPoint.Port), ct); return new NetworkStream(socket, true); }
                    catch (SocketException ex) { last = ex; }
                // The last socket error is kept as the inner exception.
                throw new HttpRequestException($"Could not connect to any validated address of {ctx.DnsEndPoint.Host}", last);
            }
            await socket.ConnectAsync(ctx.DnsEndPoint, ct);
            return new NetworkStream(socket, true);
        }
        catch { socket.Dispose(); throw; }
    }

    static readonly HashSet<string> AllowedMethods = new(StringComparer.OrdinalIgnoreCase) { "GET", "POST", "PUT" };

    /// <summary>Resolves the verb a URL-shaped output asked for, falling back to
    /// POST. <c>null</c> means it named something else, which the caller reports
    /// rather than silently treating as POST.</summary>
    public static HttpMethod Method(string method)
    {
        // Null or blank means POST. The verb is trimmed and matched case-insensitively, so " put "
        // gives PUT and DELETE gives null.
        var m = string.IsNullOrWhiteSpace(method) ? "POST" : method.Trim();
        return AllowedMethods.Contains(m) ? new HttpMethod(m.ToUpperInvariant()) : null;
    }

    readonly HashSet<string> _allowedHosts;
    readonly bool _allowPrivate;
    readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;

    public OutboundUrlPolicy(IConfiguration config) : this(config, ConfigSection) { }
    public OutboundUrlPolicy(IConfiguration config, string section) : this(config, section, null) { }

    /// <param name="section">
    /// <c>Webhooks</c> for rule actions, <c>Outputs</c> for the panel's manual
    /// sends. Separate sections rather than one shared setting: what a rule may
    /// reach and what an operator may reach are different decisions.
    /// </param>
    internal OutboundUrlPolicy(
        IConfiguration config, string section,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve)
    {
        // The resolver can be injected so checks run without DNS. By default it is the system
        // resolver.
        _resolve = resolve ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));
        // With no AllowedHosts configured the set is empty, so every host goes through the address
        // table.
        _allowedHosts = new(config.GetSection($"{section}:AllowedHosts").Get<string[]>() ?? [],
            StringComparer.OrdinalIgnoreCase);
        // This is off unless set, in which case the full refusal table applies.
        _allowPrivate = config.GetValue($"{section}:AllowPrivateAddresses", false);
    }

    /// <summary>
    /// Validates the URL and everything it resolves to, and returns what it
    /// resolved to so the connection can be pinned.
    /// </summary>
    /// <remarks>
    /// The returned address set is the pin: <see cref="PinnedConnectAsync"/>
    /// connects to exactly these rather than resolving again. Validation and
    /// connection are otherwise separated by a lookup — DNS rebinding — and the
    /// sets should match when a host returns both a public and a private
    /// address.
    /// </remarks>
    public async Task<(Uri Uri, string Error)> CheckAsync(string url, CancellationToken ct = default)
    {
        var r = await CheckResolvedAsync(url, ct);
        return (r.Uri, r.Error);
    }

    /// <returns>
    /// The address set checked, so connecting can be pinned to it. A webhook
    /// that resolved here and again at send time opens a DNS-rebinding window:
    /// pass the first answer down and fall back to a fresh lookup only when
    /// there is no prior check.
    /// </returns>
    public async Task<UrlCheck> CheckResolvedAsync(string url, CancellationToken ct = default)
    {
        // A null URL also fails here, giving "not an absolute URL".
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
            return new(null, null, "not an absolute URL");
        if (uri.Scheme is not ("http" or "https"))
            return new(null, null, $"scheme {uri.Scheme} is not allowed");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return new(null, null, "credentials in the URL are not allowed");

        IPAddress[] addrs;
        // Uri.Host keeps the brackets of an IPv6 literal, and the literal would not parse with
        // them. A literal skips DNS and is pinned as given.
        if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal))
        {
            addrs = [literal];
        }
        else
        {
            // Only a SocketException becomes an error result; cancellation propagates to the
            // caller.
            try { addrs = await _resolve(uri.Host, ct); }
            catch (SocketException e) { return new(null, null, $"host does not resolve ({e.SocketErrorCode})"); }
            // An empty answer is treated the same as a failed lookup.
            if (addrs.Length == 0) return new(null, null, "host does not resolve");
        }

        // An allow-listed host skips the address table but still returns its addresses as the pin.
        // Both forms are tried, so an IPv6 literal may be listed with or without brackets.
        // Resolution runs first, so a listed host that does not resolve is still refused.
        if (_allowedHosts.Contains(uri.Host) || _allowedHosts.Contains(uri.Host.Trim('[', ']')))
            return new(uri, addrs, null);

        // One refused address refuses the whole URL. A host answering with both a public and a
        // private address is rejected rather than pinned to the public one.
        foreach (var a in addrs)
            if (IsRefused(a, out var why))
                return new(null, null, $"{a} is {why}");
        return new(uri, addrs, null);
    }
    /// <summary>The address judgement, through the hold this policy carries.</summary>
    /// <remarks>
    /// With the section's <c>AllowPrivateAddresses</c> set, the edge proxy's own
    /// table decides instead of the full refusal table below.
    /// </remarks>
    internal bool IsRefused(IPAddress ip, out string reason) =>
        _allowPrivate ? Cyrerix.Edge.EdgeHttpPolicy.IsBlocked(ip, out reason) : IsBlocked(ip, out reason);

    public static bool IsBlocked(IPAddress ip, out string reason)
    {
        // Dual-stack listeners present IPv4 peers as ::ffff:a.b.c.d, which the
        // IPv4 table below would never see — unmap before classifying.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        // The bytes are taken after unmapping, so a mapped IPv4 peer yields four bytes.
        var b = ip.GetAddressBytes();

        // IPv6 is checked against its bytes for the same reason as IPv4 below:
        // several properties include cloud metadata (169.254/16 is IsLinkLocal,
        // and IsIPv6SiteLocal covers the deprecated fec0::/10), and .NET's
        // answer has shifted between versions. One table, stated here.
        if (IPAddress.IsLoopback(ip)) { reason = "loopback"; return true; }
        if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) { reason = "unspecified"; return true; }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // One explicit table rather than framework properties that have
            // drifted between versions (0/8 and 169.254/16 both slipped
            // through when this relied on them).
            if (b[0] == 0)                               { reason = "this-network (0/8)"; return true; }
            if (b[0] == 10)                              { reason = "private (10/8)";     return true; }
            if (b[0] == 172 && b[1] is >= 16 and <= 31)  { reason = "private (172.16/12)"; return true; }
            if (b[0] == 192 && b[1] == 168)              { reason = "private (192.168/16)"; return true; }
            if (b[0] == 192 && b[1] == 0 && b[2] == 0)   { reason = "protocol assignments (192.0.0/24)"; return true; }
            if (b[0] == 169 && b[1] == 254)              { reason = "link-local / metadata (169.254/16)"; return true; }
            if (b[0] == 100 && b[1] is >= 64 and <= 127) { reason = "carrier-grade NAT (100.64/10)"; return true; }
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) { reason = "benchmarking (198.18/15)"; return true; }
            // A first octet of 224 and up covers multicast (224–239) and everything above it,
            // including 255.255.255.255.
            if (b[0] >= 224)                             { reason = "multicast / reserved"; return true; }
            // Every other IPv4 address passes with an empty reason, never a null one.
            reason = ""; return false;
        }

        // The unique-local range (fc00::/7) is tested on the first byte:
        // (b[0]&254)==252 covers both fc and fd in one test.
        if (ip.IsIPv6LinkLocal)   { reason = "link-local"; return true; }
        if (ip.IsIPv6SiteLocal)   { reason = "site-local"; return true; }
        if (ip.IsIPv6Multicast)   { reason = "multicast"; return true; }
        if ((b[0] & 254) == 252)  { reason = "unique-local (fc00::/7)"; return true; }
        // 2002::/16 is 6to4, whose next four bytes embed an IPv4 address. It is refused whatever
        // it embeds.
        if (ip.IsIPv6Teredo || (b[0] == 0x20 && b[1] == 0x02)) { reason = "tunnelled (6to4/Teredo)"; return true; }
        // NAT64 (RFC 6052) — the bytes carry an IPv4 address, so classify it as
        // one. Without this, 64:ff9b::c0a8:0101 slips through: nothing above
        // looks at its last four bytes.
        var nat64 = b[0] == 0 && b[1] == 100 && b[2] == 255 && b[3] == 155 && b[4..12].All(x => x == 0);
        // IPv4-compatible IPv6 (::x.y.z.w, deprecated but special-cased by some
        // stacks): ninety-six leading zero bits, so the last four bytes are the
        // IPv4 address. The same smuggle as NAT64 whichever embedding the
        // resolver does it with, so it is classified on its bytes too.
        var compat = b[..12].All(x => x == 0);
        if (nat64 || compat)
        {
            var v4 = new IPAddress(b[12..16]);
            // The recursion sees a four-byte address, so only the IPv4 table applies. An
            // IPv4-compatible address is refused even when the embedded address is public, while a
            // NAT64 address embedding a public one falls through and passes.
            if (IsBlocked(v4, out var inner)) { reason = (nat64 ? "NAT64" : "IPv4-compatible") + " → " + inner; return true; }
            // Deprecated, but a rule value can still be handed to a resolver that
            // special-cases it — so the mapping itself is what gets blocked.
            if (compat) { reason = "IPv4-compatible (deprecated)"; return true; }
        }
        // Anything not matched above passes with an empty reason.
        reason = ""; return false;
    }

    /// <summary>Outcome of a check: the URL and the addresses it resolved to, or
    /// the reason it was refused.</summary>
    public sealed record UrlCheck(Uri Uri, IPAddress[] Addresses, string Error);
}
