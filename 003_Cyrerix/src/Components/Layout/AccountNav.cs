/*
 * Renders the account sidebar as raw markup constants plus one NavLink per entry in Items. The
 * logout form posts with an antiforgery token. Current compares the present URL with each entry's
 * Href on every render to set aria-current. The render tree nests nav, then a scroll div, then a
 * flex-grow list area and a footer. The closing calls must stay in step with those openings.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Cyrerix.Components.Layout;

public class AccountNav : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Href values are relative and have no leading slash. This lets them compare directly with the
    /// output of ToBaseRelativePath in Current and resolve against the document base. Order here is
    /// the order shown in the sidebar.
    /// </summary>
    private static readonly Item[] Items =
    [
        new("account",               "My Account",      "bi-person-circle"),
        new("account/members",       "Members",         "bi-people"),
        new("account/usage",         "Usage",           "bi-bar-chart"),
        new("account/api-keys",      "API keys",        "bi-key"),
        new("account/provisioning-api", "Provisioning API", "bi-code-slash"),
    ];

    /// <summary>
    /// Returns "page" only on an exact, case-insensitive path match, otherwise null. A null
    /// attribute value makes Blazor leave aria-current off the link entirely.
    /// </summary>
    private string? Current(Item item)
    {
        // Example: URL …/Account/Usage/?tab=2 gives base-relative "Account/Usage/?tab=2". The
        // split keeps "Account/Usage/" and the trim gives "Account/Usage", which matches
        // "account/usage". Everything after the first '?' or '#' is dropped, so query and fragment
        // never affect the match.
        var path = Nav.ToBaseRelativePath(Nav.Uri)
            .Split('?', '#')[0].TrimEnd('/');
        // Equality is used, not a prefix test. So "account" is current only on the account root,
        // not on "account/members".
        return path.Equals(item.Href, StringComparison.OrdinalIgnoreCase) ? "page" : null;
    }

    private sealed record Item(string Href, string Label, string Icon);

    /// <summary>
    /// Sequence numbers are fixed per source position. Frames emitted inside the loop reuse 15–30
    /// for every item, which Blazor's diff accepts for repeated sibling content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AddMarkupContent inserts the constant as raw HTML without encoding. This is only done
        // with the fixed strings declared below.
        builder.AddMarkupContent(0, BackdropMarkup);

        builder.OpenElement(1, "nav");
        builder.AddAttribute(2, "id", "app-sidebar");
        builder.AddAttribute(3, "class", "sidebar d-flex flex-column");
        builder.AddAttribute(4, "aria-label", "Account navigation");
        builder.AddMarkupContent(5, HeaderMarkup);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sidebar-scroll");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex-grow-1");
        builder.AddMarkupContent(10, BackLinkMarkup);
        builder.AddMarkupContent(11, HeadingMarkup);

        builder.OpenElement(12, "ul");
        builder.AddAttribute(13, "class", "nav flex-column gap-1");
        builder.AddAttribute(14, "aria-label", "Account");
        // Each iteration gets its own item variable, so the ChildContent lambda for each link
        // captures that item's icon and label.
        foreach (var item in Items)
        {
            builder.OpenElement(15, "li");
            builder.AddAttribute(16, "class", "nav-item");
            builder.OpenComponent<NavLink>(17);
            builder.AddComponentParameter(18, "class", "nav-link sidebar-link");
            builder.AddComponentParameter(19, "href", item.Href);
            // All makes NavLink apply its active class only when the whole URL matches. With the
            // default prefix matching, the "account" link would also be active on every account
            // sub-page.
            builder.AddComponentParameter(20, nameof(NavLink.Match), NavLinkMatch.All);
            builder.AddComponentParameter(21, "title", item.Label);
            // Passed as an extra attribute that NavLink forwards to its anchor. The value is
            // computed by Current at render time.
            builder.AddComponentParameter(22, "aria-current", Current(item));
            builder.AddComponentParameter(23, nameof(NavLink.ChildContent), (RenderFragment)(link =>
            {
                link.OpenElement(24, "i");
                // Item.Icon is combined with the "bi" base class. For example, "bi-key" renders
                // class "bi bi-key sidebar-icon".
                link.AddAttribute(25, "class", $"bi {item.Icon} sidebar-icon");
                link.AddAttribute(26, "aria-hidden", "true");
                link.CloseElement();
                link.AddMarkupContent(27, "\n                        ");
                link.OpenElement(28, "span");
                link.AddAttribute(29, "class", "sidebar-label");
                // AddContent HTML-encodes the label text, unlike the markup constants.
                link.AddContent(30, item.Label);
                link.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Closes the ul, then the flex-grow-1 div, so the footer below sits after the list area
        // inside sidebar-scroll.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(31, "\n\n    ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "mt-auto pt-3");
        // The "mt-auto" class on this footer div pushes it to the bottom of the flex column.
        builder.AddAttribute(34, "style", "border-top:1px solid var(--nav-divider);");

        // display:contents keeps the form from creating its own box. The submit button then lays
        // out as a direct child of the footer div.
        builder.OpenElement(35, "form");
        builder.AddAttribute(36, "method", "post");
        builder.AddAttribute(37, "action", "Account/Logout");
        builder.AddAttribute(38, "style", "display:contents;");
        // Emits the hidden antiforgery field that the POST to Account/Logout carries. Without it,
        // antiforgery validation on that endpoint would reject the request.
        builder.OpenComponent<AntiforgeryToken>(39);
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n            ");
        builder.AddMarkupContent(41, SignOutMarkup);
        builder.CloseElement();

        builder.AddMarkupContent(42, "\n        ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "sidebar-label text-muted px-3 pt-2");
        builder.AddAttribute(45, "style", "font-size:var(--fs-xs);");
        builder.AddAttribute(46, "title", "Cyrerix version");
        builder.AddMarkupContent(47, "\n            Cyrerix ");
        // The version value is added as encoded text after the literal "Cyrerix " prefix.
        builder.AddContent(48, Cyrerix.Services.AppInfo.Version);
        builder.CloseElement();

        // Closes the footer div, then sidebar-scroll, then the nav, matching the opening order in
        // reverse.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The toggleSidebar() handler is a page script function that Blazor does not manage.
    /// </summary>
    private const string BackdropMarkup =
        """
        <div class="sidebar-backdrop" onclick="toggleSidebar()" aria-hidden="true"></div>


        """;

    private const string HeaderMarkup =
        """
        <div class="sidebar-header"><a href="" class="d-flex align-items-center gap-2" style="text-decoration:none;" aria-label="Cyrerix dashboard"><div class="sidebar-icon-box" aria-hidden="true"><svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 32 32" fill="none" width="17" height="17"><circle cx="16" cy="16" r="13" stroke="currentColor" stroke-width="2"></circle>
            <line x1="10" y1="7" x2="10" y2="25" stroke="currentColor" stroke-width="3" stroke-linecap="round"></line>
            <line x1="22" y1="7" x2="22" y2="25" stroke="currentColor" stroke-width="3" stroke-linecap="round"></line>
            <line x1="3" y1="16" x2="29" y2="16" stroke="currentColor" stroke-width="2" stroke-linecap="round"></line>
            <circle cx="16" cy="16" r="2" fill="currentColor"></circle></svg></div>
            <span class="sidebar-brand-text">Cyrerix</span></a></div>


        """;

    private const string BackLinkMarkup =
        """
        <ul class="nav flex-column gap-1"><li class="nav-item"><a class="nav-link sidebar-link sidebar-back" href="" data-account-back title="Back to Cyrerix"><i class="bi bi-reply sidebar-icon" aria-hidden="true"></i>
            <span class="sidebar-label">Back to Cyrerix</span></a></li></ul>


        """;

    private const string HeadingMarkup =
        """
        <div class="nav-heading"><span class="sidebar-label">Account</span></div>

        """;

    /// <summary>
    /// The button is type submit inside the logout form, so clicking it performs the POST itself
    /// without any C# handler.
    /// </summary>
    private const string SignOutMarkup =
        """
        <button type="submit" class="sidebar-link" title="Sign out" style="background:none; border:0; width:100%; text-align:left;"><i class="bi bi-box-arrow-left sidebar-icon" aria-hidden="true"></i>
            <span class="sidebar-label">Sign out</span></button>
        """;
}
