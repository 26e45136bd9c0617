using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Cyrerix.Edge;
using Cyrerix.Edge.Camera;

namespace Cyrerix.Services;

/// <summary>
/// What the device stream endpoints admit as a camera address when this server itself opens the stream.
///
/// <para>
/// A connection that carries an edge secret is captured by an Edge, so this check does not apply there;
/// an Edge on a private network is the supported way to reach a private camera.
/// </para>
///
/// <para>
/// Otherwise addresses this server must never reach are refused, and private ones too unless
/// configuration allows them. The result lands in <c>status.detail</c>, where a client reads it verbatim.
/// </para>
/// </summary>
public sealed class CameraAddressPolicy
{
    public const string AllowPrivateKey = "LocalEdge:AllowPrivateAddresses";

    private readonly bool _localCapture;
    private readonly bool _allowPrivate;
    private readonly bool _development;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;

    public CameraAddressPolicy(IConfiguration config, IHostEnvironment environment)
        : this(
            config.GetValue("LocalEdge:Enabled", true),
            config.GetValue(AllowPrivateKey, true),
            environment.IsDevelopment(),
            null)
    {
    }

    internal CameraAddressPolicy(
        bool localCapture,
        bool allowPrivate,
        bool development,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve)
    {
        _localCapture = localCapture;
        _allowPrivate = allowPrivate;
        _development = development;
        _resolve = resolve ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));
    }

    /// <summary>
    /// Outcome of an address check: the refusal message, and whether it came from a host that did not resolve.
    /// </summary>
    public sealed record Verdict(string? Error, bool Unresolved)
    {
        public static readonly Verdict Allowed = new(null, false);

        /// <summary>
        /// An unresolved host carries an error but is not counted as Refused, so EnsureAllowedAsync
        /// lets it through. StartGuardAsync still reports it, with the Unresolved flag set.
        /// </summary>
        public bool Refused => Error is not null && !Unresolved;
    }

    /// <summary>True when the connection runs this server's own capture — the case these addresses threaten, and where a refusal has an endpoint to hand back.</summary>
    public bool AppliesTo(bool hasEdgeSecret) => _localCapture && !hasEdgeSecret;

    /// <summary>
    /// Checks every address the connection will reach, including what the host name resolves to.
    /// </summary>
    public async Task<Verdict> CheckAsync(string? rtspUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rtspUrl) || !Uri.TryCreate(rtspUrl.Trim(), UriKind.Absolute, out var uri))
            return Verdict.Allowed; // absent or malformed is the caller's early return or validation error, not this guard's business

        var host = uri.DnsSafeHost;
        if (host.Length is 0)
            return Verdict.Allowed; // an opaque scheme (file:) has no host at all; no stream connection opens there

        IPAddress[] resolved;
        // A literal address is checked as written, without a DNS lookup.
        if (IPAddress.TryParse(host, out var literal)) resolved = [literal];
        else
        {
            // Only SocketException is turned into a verdict; any other failure from the resolver,
            // including cancellation, propagates to the caller.
            try { resolved = await _resolve(host, ct); }
            catch (SocketException e) { return new Verdict($"The camera host {host} does not resolve ({e.SocketErrorCode}).", true); }
            if (resolved.Length is 0) return new Verdict($"The camera host {host} does not resolve.", true);
        }

        // Every resolved address must pass, so a name that maps to one public and one private
        // address is refused.
        foreach (var ip in resolved)
        {
            // In development this hard block is skipped entirely. The private-address check below
            // still applies unless it is allowed by configuration.
            if (!_development && EdgeHttpPolicy.IsBlocked(ip, out var why))
                return new Verdict(Message(host, ip, why!, "This server never opens a camera stream there."), false);

            // This check runs only when private addresses are disallowed; the configured default
            // allows them.
            if (!_allowPrivate && OutboundUrlPolicy.IsBlocked(ip, out var why1))
                return new Verdict(Message(host, ip, why1!,
                    $"This server opens camera streams at public addresses only ({AllowPrivateKey}=false)."), false);
        }

        return Verdict.Allowed;
    }

    /// <summary>Throws on a refused address when this server would be the one using it.</summary>
    public async Task EnsureAllowedAsync(string? rtspUrl, bool hasEdgeSecret, CancellationToken ct = default)
    {
        if (!AppliesTo(hasEdgeSecret))
            return;

        var verdict = await CheckAsync(rtspUrl, ct);
        if (verdict.Refused)
            throw new ArgumentException(verdict.Error, nameof(rtspUrl));
    }

    /// <summary>
    /// The start guard the stream endpoints pass to <see cref="ICameraHub.StartAsync"/>: the refusal,
    /// together with the distinction its Detail carries.
    /// </summary>
    public async Task<CameraStartRefusal?> StartGuardAsync(string rtspUrl, CancellationToken ct)
    {
        // Depends only on local capture, with no edge-secret check, unlike AppliesTo.
        if (!_localCapture)
            return null; // shared hub: this server's policy says nothing about an Edge's own camera registry

        var (error, unresolved) = await CheckAsync(rtspUrl, ct);
        return error is null ? null : new CameraStartRefusal(error, unresolved);
    }

    private static string Message(string host, IPAddress ip, string why, string rule)
    {
        // An address literal already IS the resolution; saying so twice just makes the sentence longer.
        var target = string.Equals(host, ip.ToString(), StringComparison.OrdinalIgnoreCase) ? host : $"{host} ({ip})";

        return $"The camera address {target} is {why}. {rule} "
            + "For a camera on a private network, let a Cyrerix Edge on that network capture it: generate an edge secret for the camera first.";
    }
}
