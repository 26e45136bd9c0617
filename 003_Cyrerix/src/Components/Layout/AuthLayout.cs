/*
 * Lays out sign-in and sign-up pages as two panes. The form pane holds the brand link and Body;
 * the aside holds decorative rings, one call-to-action link and promotional copy. That link is
 * picked from two computed flags: SignedIn from the cascaded HttpContext user, and OnSignIn from
 * the current base-relative path.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// When no HttpContext is cascaded, the property stays null, SignedIn evaluates to false, and
    /// the layout shows one of the signed-out links.
    /// </summary>
    [CascadingParameter]
    private Microsoft.AspNetCore.Http.HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Comparing with true treats a missing context, user or identity as not signed in.
    /// </summary>
    private bool SignedIn => HttpContext?.User.Identity?.IsAuthenticated == true;

    private bool OnSignIn
    {
        get
        {
            // Example: "Account/Login/?ReturnUrl=%2F" splits to "Account/Login/" and trims to
            // "Account/Login". That matches regardless of case, so the login page offers sign-up
            // instead of sign-in.
            var here = Navigation.ToBaseRelativePath(Navigation.Uri)
                .Split('?', '#')[0].TrimEnd('/');
            return here.Equals("Account/Login", StringComparison.OrdinalIgnoreCase);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "id", "main-content");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "class", "auth-split");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auth-split-form");
        builder.AddMarkupContent(6, BrandMarkup);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "auth-split-body");
        builder.AddContent(9, Body);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n\n    ");
        builder.OpenElement(11, "aside");
        builder.AddAttribute(12, "class", "auth-hero");
        builder.AddAttribute(13, "aria-labelledby", "auth-hero-title");
        builder.AddMarkupContent(14, RingsMarkup);

        // SignedIn is tested first. An authenticated user on the login path still gets "My
        // account", not "Sign up".
        if (SignedIn)
        {
            // Each branch uses its own sequence number, so switching branches replaces the frame
            // rather than patching one link into another.
            builder.AddMarkupContent(15, """<a href="/account" class="auth-hero-btn auth-hero-signup">My account</a>""");
        }
        else if (OnSignIn)
        {
            builder.AddMarkupContent(16, """<a href="/Account/Register" class="auth-hero-btn auth-hero-signup">Sign up</a>""");
        }
        else
        {
            builder.AddMarkupContent(17, """<a href="/Account/Login" class="auth-hero-btn auth-hero-signup">Sign in</a>""");
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "auth-hero-copy");
        // These literals are inserted as raw markup, so any edited text must stay valid, escaped
        // HTML.
        builder.AddMarkupContent(20, "<p class=\"auth-hero-eyebrow\">Self-hosted security command</p>\n            ");
        builder.AddMarkupContent(21, "<h2 id=\"auth-hero-title\" class=\"auth-hero-title\">An unsafe world needs security you control.</h2>\n            ");
        builder.AddMarkupContent(22, "<p class=\"auth-hero-sub\">\n                Your sensors, alarm panels, cameras and people in one live picture, on hardware you own.\n            </p>\n            ");
        builder.OpenElement(23, "a");
        builder.AddAttribute(24, "href", "https://product.example");
        builder.AddAttribute(25, "class", "auth-hero-btn");
        // The link opens in a new tab. rel noopener stops the opened page from reaching this
        // window through window.opener.
        builder.AddAttribute(26, "target", "_blank");
        builder.AddAttribute(27, "rel", "noopener");
        builder.AddMarkupContent(28, "See how it works <i class=\"bi bi-arrow-right\" aria-hidden=\"true\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the copy wrapper's parent aside, then the main element opened at the top.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// href "./" resolves against the document base, not the current page path.
    /// </summary>
    private const string BrandMarkup =
        """
        <a href="./" class="auth-split-brand" aria-label="Cyrerix, home"><span class="auth-logo" aria-hidden="true"><svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 32 32" fill="none" width="20" height="20"><circle cx="16" cy="16" r="13" stroke="currentColor" stroke-width="2"></circle>
            <line x1="10" y1="7" x2="10" y2="25" stroke="currentColor" stroke-width="3" stroke-linecap="round"></line>
            <line x1="22" y1="7" x2="22" y2="25" stroke="currentColor" stroke-width="3" stroke-linecap="round"></line>
            <line x1="3" y1="16" x2="29" y2="16" stroke="currentColor" stroke-width="2" stroke-linecap="round"></line>
            <circle cx="16" cy="16" r="2" fill="currentColor"></circle></svg></span>
            <span class="auth-split-brand-name">Cyrerix</span></a>

        """;

    /// <summary>
    /// aria-hidden and focusable="false" keep this purely decorative SVG out of screen readers and
    /// keyboard focus.
    /// </summary>
    private const string RingsMarkup =
        """
        <svg class="auth-hero-rings" xmlns="http://www.w3.org/2000/svg" viewBox="0 0 400 400" fill="none" aria-hidden="true" focusable="false"><circle cx="200" cy="200" r="190" stroke="currentColor" stroke-width="1.5"></circle>
            <circle cx="200" cy="200" r="140" stroke="currentColor" stroke-width="1.5"></circle>
            <circle cx="200" cy="200" r="90" stroke="currentColor" stroke-width="1.5"></circle>
            <circle cx="200" cy="200" r="40" stroke="currentColor" stroke-width="1.5"></circle>
            <line x1="200" y1="0" x2="200" y2="400" stroke="currentColor" stroke-width="1.5"></line>
            <line x1="0" y1="200" x2="400" y2="200" stroke="currentColor" stroke-width="1.5"></line>
            <circle cx="200" cy="200" r="5" fill="currentColor"></circle></svg>
        """;
}
