using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services;

/// <summary>
/// Builds absolute links to the app for emailed content. Links taken from the
/// request could carry a forged Host/X-Forwarded-Host header, so a configured
/// origin is preferred.
///
/// Resolution order:
///  1. <c>AppBaseUrl</c> — a fixed, validated, configured public origin.
///  2. Otherwise, <b>development only</b>: the <see cref="NavigationManager"/> fallback,
///     so local runs work with no config at all.
///  3. Otherwise return <c>null</c>; the caller must then decline to send an email
///     that needs a link.
/// </summary>
public static class PublicUrl
{
    /// <summary>The configured public origin (validated http/https absolute URI, no
    /// trailing slash). Null when unset or invalid.</summary>
    public static string? Base(IConfiguration config)
    {
        var configured = config["AppBaseUrl"];
        if (string.IsNullOrWhiteSpace(configured)) return null;

        // Only absolute http or https URIs are accepted; relative values or other schemes count as
        // unset rather than failing startup.
        if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        // Scheme + authority + any configured path prefix, with no trailing slash so the
        // caller can append "/some/route" cleanly. Query/fragment are never meaningful here.
        return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/');
    }

    public static string? Build(IConfiguration config, IHostEnvironment env,
        NavigationManager nav, string relativePath)
    {
        // Leading slashes are stripped so "/reset" and "reset" both produce exactly one separator
        // after the base.
        var rel = relativePath.TrimStart('/');

        var configured = Base(config);
        if (configured is not null)
        {
            return configured + "/" + rel;
        }

        // No configured origin: only acceptable for local development, where the
        // request-derived URL is the listener itself.
        if (env.IsDevelopment())
        {
            // The relative path resolves against the NavigationManager base URI, so any app path
            // base is kept.
            return nav.ToAbsoluteUri(rel).ToString();
        }

        // Release with no AppBaseUrl — refuse rather than trust the request.
        return null;
    }
}
