using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Account;

/// <summary>
/// Redirects from the statically rendered account pages. During static rendering NavigateTo throws
/// a NavigationException, which the framework turns into a redirect, so a call never returns.
/// </summary>
internal sealed class IdentityRedirectManager(NavigationManager navigationManager)
{
    [DoesNotReturn]
    public void RedirectTo(string? uri)
    {
        uri ??= "";

        // An absolute address is made base-relative (ToBaseRelativePath throws for one outside the
        // app), so a ReturnUrl cannot send the user to another site.
        if (!Uri.IsWellFormedUriString(uri, UriKind.Relative))
        {
            uri = navigationManager.ToBaseRelativePath(uri);
        }

        navigationManager.NavigateTo(uri);
        throw new InvalidOperationException($"{nameof(IdentityRedirectManager)} can only be used during static rendering.");
    }

    [DoesNotReturn]
    public void RedirectTo(string uri, Dictionary<string, object?> queryParameters)
    {
        var uriWithoutQuery = navigationManager.ToAbsoluteUri(uri).GetLeftPart(UriPartial.Path);
        var newUri = navigationManager.GetUriWithQueryParameters(uriWithoutQuery, queryParameters);
        RedirectTo(newUri);
    }
}
