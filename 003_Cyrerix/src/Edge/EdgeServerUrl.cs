/*
 * Validates the configured server URL for edge mode and derives WebSocket and HTTP endpoints from
 * it. Check returns a Verdict holding either an error or a warning. Require turns an error into an
 * exception and hands a warning to an optional callback. Build reuses the configured host and
 * port, and picks the secure or plain scheme by whether the base URL is https.
 */
using System.Globalization;
using System.Net;

namespace Cyrerix.Edge;

public static class EdgeServerUrl
{
    public const string AllowInsecureKey = "CyrerixEdge:AllowInsecure";

    public static Verdict Check(string cyrerixUrl, bool allowInsecure)
    {
        if (string.IsNullOrWhiteSpace(cyrerixUrl))
            return new Verdict("CyrerixEdge:CyrerixUrl is required in edge mode.", null);
        // The URL is trimmed before parsing, and absolute URIs with an empty host are rejected
        // too.
        if (!Uri.TryCreate(cyrerixUrl.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return new Verdict("CyrerixEdge:CyrerixUrl is not an absolute URL (expected https://your-server).", null);
        if (uri.Scheme == Uri.UriSchemeHttps) return new Verdict(null, null);
        if (uri.Scheme != Uri.UriSchemeHttp)
            return new Verdict($"CyrerixEdge:CyrerixUrl must be an https:// address (it uses {uri.Scheme}://).", null);
        // Plain http to a loopback host passes without a warning, since the traffic stays on this
        // machine.
        if (IsLoopbackHost(uri)) return new Verdict(null, null);
        if (allowInsecure)
            return new Verdict(null, $"CyrerixEdge:CyrerixUrl is http://{uri.Host} and {AllowInsecureKey} is true: the edge secret and the " +
                                     "camera addresses with their passwords travel unencrypted. Use https:// outside a closed network.");
        return new Verdict($"CyrerixEdge:CyrerixUrl is http://{uri.Host}: over plain http the edge secret and the camera addresses with " +
                           $"their passwords would travel unencrypted. Use an https:// address, or set {AllowInsecureKey}=true to accept that " +
                           "on a closed network.", null);
    }

    public static string Require(string cyrerixUrl, bool allowInsecure, Action<string>? warn = null)
    {
        var verdict = Check(cyrerixUrl, allowInsecure);
        if (!verdict.Ok) throw new InvalidOperationException(verdict.Error);
        if (verdict.Warning is not null) warn?.Invoke(verdict.Warning);
        // Returns the trimmed URL; any warning is dropped when no callback is given.
        return cyrerixUrl.Trim();
    }

    /// <summary>
    /// Also parses DnsSafeHost as an IP address, so any loopback IP counts, not only what
    /// Uri.IsLoopback reports.
    /// </summary>
    public static bool IsLoopbackHost(Uri uri) =>
        uri.IsLoopback || (IPAddress.TryParse(uri.DnsSafeHost, out var ip) && IPAddress.IsLoopback(ip));

    public static Uri WebSocket(string cyrerixUrl, string path, bool keepBasePath = false) =>
        Build(cyrerixUrl, path, keepBasePath, "wss", "ws");

    public static Uri Http(string cyrerixUrl, string path, bool keepBasePath = false) =>
        Build(cyrerixUrl, path, keepBasePath, "https", "http");

    private static Uri Build(string cyrerixUrl, string path, bool keepBasePath, string secure, string plain)
    {
        var uri = new Uri(cyrerixUrl.Trim().TrimEnd('/'));
        // Any scheme other than https maps to the plain variant, so http yields ws or http.
        var prefix = uri.Scheme == Uri.UriSchemeHttps ? secure : plain;
        var basePath = keepBasePath ? uri.AbsolutePath.TrimEnd('/') : "";
        return new Uri($"{prefix}://{uri.Host}:{uri.Port.ToString(CultureInfo.InvariantCulture)}{basePath}/{path.TrimStart('/')}");
    }

    public sealed record Verdict(string? Error, string? Warning)
    {
        public bool Ok => Error is null;
    }
}
