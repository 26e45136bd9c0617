/*
 * Builds the application sidebar by hand through a RenderTreeBuilder: a backdrop, a header, a
 * scrolling area with fixed top links and collapsible module groups, and a footer with secondary
 * links, a documentation link, a sign-out form and the version text. The link tables are static
 * arrays, so the menu has the same shape on every render. BuildRenderTree calls RenderModules and
 * then RenderFooter. Both emit their links through ItemLink or LinkBody and ask Current which link
 * gets aria-current. The component subscribes to LocationChanged when it initialises and
 * re-renders on each navigation so that marker follows the URL.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Services;

namespace Cyrerix.Components.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>A single sidebar link.</summary>
    private sealed record Item(
        string Href,
        string Label,
        string Icon,
        bool Exact = false);

    /// <summary>A labelled group of sidebar links (a module).</summary>
    private sealed record Group(
        string Key,
        string Label,
        Item[] Items);

    // Top-level links -- the application entry pages.
    private static readonly Item[] Top =
    [
        new("", "Dashboard", "bi-speedometer2", Exact: true),
        new("places", "Places", "bi-building"),
        new("people", "People", "bi-person-badge"),
    ];

    // Collapsible module groups, rendered in order below Dashboard.
    private static readonly Group[] Groups =
    [
        new("connect", "Connect",
        [
            new("sensors", "Sensors", "bi-cpu"),
            new("alarm-panels", "Alarm Panels", "bi-broadcast-pin"),
            new("devices", "Devices", "bi-router"),
        ]),
        new("observe", "Observe",
        [
            new("events", "All Events", "bi-list-ul"),
            new("incidents", "All Incidents", "bi-shield-exclamation"),
        ]),
        new("automate", "Automate",
        [
            new("rules", "Rules", "bi-funnel"),
            new("schedules", "Schedules", "bi-calendar2-week"),
        ]),
    ];

    // Pinned at the bottom of the scroll area (secondary utilities).
    private static readonly Item[] Secondary =
    [
        new("system/updates", "Updates", "bi-arrow-repeat"),
    ];

    /// <summary>
    /// Raw HTML inserted as one markup frame. Its onclick is a plain DOM attribute that calls a
    /// page script function; it is not a Blazor event handler and never reaches this component.
    /// </summary>
    private const string BackdropMarkup =
        "<div class=\"sidebar-backdrop\" onclick=\"toggleSidebar()\" aria-hidden=\"true\"></div>\r\n\r\n";

    /// <summary>
    /// The brand header is one static markup frame, so the renderer treats it as opaque text and
    /// does not diff it piece by piece. The embedded line breaks and indentation are part of the
    /// output.
    /// </summary>
    private const string HeaderMarkup =
        "<div class=\"sidebar-header\"><a href class=\"d-flex align-items-center gap-2\" style=\"text-decoration:none;\" aria-label=\"Cyrerix dashboard\">"
        + "<div class=\"sidebar-icon-box\" aria-hidden=\"true\"><svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 32 32\" fill=\"none\" width=\"17\" height=\"17\">"
        + "<circle cx=\"16\" cy=\"16\" r=\"13\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n"
        + "                    <line x1=\"10\" y1=\"7\" x2=\"10\" y2=\"25\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\"></line>\r\n"
        + "                    <line x1=\"22\" y1=\"7\" x2=\"22\" y2=\"25\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\"></line>\r\n"
        + "                    <line x1=\"3\" y1=\"16\" x2=\"29\" y2=\"16\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></line>\r\n"
        + "                    <circle cx=\"16\" cy=\"16\" r=\"2\" fill=\"currentColor\"></circle></svg></div>\r\n"
        + "            <span class=\"sidebar-brand-text\">Cyrerix</span></a></div>\r\n\r\n    ";

    /// <summary>
    /// Rendered inside the logout form. Being type submit, clicking it posts that form instead of
    /// raising a component event.
    /// </summary>
    private const string SignOutButtonMarkup =
        "<button type=\"submit\" class=\"sidebar-link\" title=\"Sign out\" style=\"background:none; border:0; width:100%; text-align:left;\">"
        + "<i class=\"bi bi-box-arrow-left sidebar-icon\" aria-hidden=\"true\"></i>\r\n"
        + "                <span class=\"sidebar-label\">Sign out</span></button>";

    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals per call site, not counters, so the diff can match
    /// frames between renders. In this fragment RenderModules uses 8 to 31, this method 32, and
    /// RenderFooter 33 to 71, which keeps them unique and ascending in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, BackdropMarkup);
        builder.OpenElement(1, "nav");
        builder.AddAttribute(2, "id", "app-sidebar");
        builder.AddAttribute(3, "class", "sidebar d-flex flex-column");
        builder.AddAttribute(4, "aria-label", "Main navigation");
        builder.AddMarkupContent(5, HeaderMarkup);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sidebar-scroll");
        RenderModules(builder);
        builder.AddMarkupContent(32, "\r\n\r\n    ");
        RenderFooter(builder);
        // Closes sidebar-scroll and then nav, so the footer is rendered inside the scroll area,
        // below the modules.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderModules(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex-grow-1");

        builder.OpenElement(10, "ul");
        builder.AddAttribute(11, "class", "nav flex-column gap-1");
        // Every top link reuses sequence 12. Sibling frames with the same number are matched by
        // position, and that position never shifts because the array is static.
        foreach (var top in Top)
            builder.AddContent(12, ItemLink(top));
        // The separator is the last li of the top list, after Dashboard, Places and People, and
        // before the first group.
        builder.AddMarkupContent(13, "<li role=\"separator\" class=\"nav-sep-top\" style=\"margin: 0.35rem 0; border-top: 1px solid var(--nav-divider);\"></li>");
        builder.CloseElement();

        foreach (var group in Groups)
        {
            // For key connect this gives nav-group-connect. It is used both as the list id and as
            // the toggle's aria-controls, so the two must come from the same string.
            var listId = "nav-group-" + group.Key;

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "nav-group");
            builder.AddAttribute(16, "data-nav-group", group.Key);

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "nav-group-toggle");
            // Always written as true, so the rendered markup never marks a group as collapsed.
            builder.AddAttribute(20, "aria-expanded", "true");
            builder.AddAttribute(21, "aria-controls", listId);
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "sidebar-label");
            builder.AddContent(24, group.Label);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n                    <i class=\"bi bi-chevron-down nav-group-chevron\" aria-hidden=\"true\"></i>");
            builder.CloseElement();

            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "ul");
            builder.AddAttribute(28, "id", listId);
            builder.AddAttribute(29, "class", "nav flex-column gap-1 nav-group-items");
            builder.AddAttribute(30, "aria-label", group.Label);
            // Group items go through the same ItemLink fragment as the top links, so they share
            // its matching mode and aria-current logic.
            foreach (var entry in group.Items)
                builder.AddContent(31, ItemLink(entry));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "mt-auto pt-3");
        builder.AddAttribute(35, "style", "border-top:1px solid var(--nav-divider);");

        foreach (var extra in Secondary)
        {
            // Secondary links are built inline instead of through ItemLink. They get no li wrapper
            // and no Match parameter, so NavLink keeps its default prefix matching.
            builder.OpenComponent<NavLink>(36);
            builder.AddComponentParameter(37, "class", "nav-link sidebar-link");
            builder.AddComponentParameter(38, "href", extra.Href);
            builder.AddComponentParameter(39, "title", extra.Label);
            builder.AddComponentParameter(40, "aria-current", Current(extra));
            // LinkBody starts at 42 and uses 42 to 48, which is why the next frame here is 49.
            builder.AddAttribute(41, "ChildContent", LinkBody(extra, 42));
            builder.CloseComponent();
        }

        // A plain anchor, not a NavLink, because it leaves the app in a new tab. rel noopener
        // keeps window.opener from the opened page.
        builder.OpenElement(49, "a");
        builder.AddAttribute(50, "class", "nav-link sidebar-link");
        builder.AddAttribute(51, "href", "https://product.example/docs");
        builder.AddAttribute(52, "target", "_blank");
        builder.AddAttribute(53, "rel", "noopener");
        builder.AddAttribute(54, "title", "Documentation (opens product.example)");
        builder.AddMarkupContent(55, "<i class=\"bi bi-book sidebar-icon\" aria-hidden=\"true\"></i>\r\n            ");
        builder.AddMarkupContent(56, "<span class=\"sidebar-label\">Documentation</span>");
        builder.CloseElement();

        builder.AddMarkupContent(57, "\r\n        ");
        // display:contents gives the form no box of its own, so the button lays out like the
        // sibling links. The AntiforgeryToken component adds the antiforgery hidden field to the
        // post.
        builder.OpenElement(58, "form");
        builder.AddAttribute(59, "method", "post");
        builder.AddAttribute(60, "action", "Account/Logout");
        builder.AddAttribute(61, "style", "display:contents;");
        builder.OpenComponent<AntiforgeryToken>(62);
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\r\n            ");
        builder.AddMarkupContent(64, SignOutButtonMarkup);
        builder.CloseElement();

        builder.AddMarkupContent(65, "\r\n        ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "sidebar-label text-muted px-3 pt-2");
        builder.AddAttribute(68, "style", "font-size:var(--fs-xs);");
        builder.AddAttribute(69, "title", "Cyrerix version");
        builder.AddMarkupContent(70, "\r\n            Cyrerix ");
        // Added as text content, so the version value is encoded and not parsed as markup.
        builder.AddContent(71, AppInfo.Version);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A property, so each access builds a new fragment delegate that takes an Item and renders its
    /// li. Exact items use NavLinkMatch.All, which lets Dashboard (empty href) be active only at
    /// the root; all others use prefix matching. LinkBody starts at 81, after the 72 to 80 used
    /// here.
    /// </summary>
    private RenderFragment<Item> ItemLink => item => builder =>
    {
        builder.OpenElement(72, "li");
        builder.AddAttribute(73, "class", "nav-item");
        builder.OpenComponent<NavLink>(74);
        builder.AddComponentParameter(75, "class", "nav-link sidebar-link");
        builder.AddComponentParameter(76, "href", item.Href);
        builder.AddComponentParameter(77, "Match", item.Exact ? NavLinkMatch.All : NavLinkMatch.Prefix);
        builder.AddComponentParameter(78, "title", item.Label);
        builder.AddComponentParameter(79, "aria-current", Current(item));
        builder.AddAttribute(80, "ChildContent", LinkBody(item, 81));
        builder.CloseComponent();
        builder.CloseElement();
    };

    // Icon plus label shown inside a sidebar link.
    private static RenderFragment LinkBody(Item item, int sequence) => builder =>
    {
        // Uses seven consecutive numbers, sequence to sequence + 6, so the caller must leave that
        // range free. The icon class is composed per item, for example "bi bi-cpu sidebar-icon"
        // for Sensors.
        builder.OpenElement(sequence, "i");
        builder.AddAttribute(sequence + 1, "class", "bi " + item.Icon + " sidebar-icon");
        builder.AddAttribute(sequence + 2, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 3, "\r\n            ");
        builder.OpenElement(sequence + 4, "span");
        builder.AddAttribute(sequence + 5, "class", "sidebar-label");
        builder.AddContent(sequence + 6, item.Label);
        builder.CloseElement();
    };

    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // LocationChanged can fire outside the renderer's synchronization context, so the
        // re-render is marshalled through InvokeAsync. Re-rendering calls Current again for every
        // link.
        InvokeAsync(StateHasChanged);
    }

    private string? Current(Item item)
    {
        // Works on the base-relative path with trailing slashes trimmed and the query cut off, and
        // compares ignoring case. Trimming runs before the query is removed, so "places/?x=1" ends
        // as "places/", which still matches places through the slash-prefix test.
        var path = Nav.ToBaseRelativePath(Nav.Uri).TrimEnd('/');
        var queryStart = path.IndexOf('?');
        if (queryStart >= 0)
            path = path.Substring(0, queryStart);

        // Path "" activates only the Exact item, Dashboard. "people/7" matches people through the
        // prefix "people/". "peoplex" matches nothing because the prefix includes the slash. A
        // non-exact item with an empty href is never active.
        var active = item.Exact
            ? path.Length == 0
            : item.Href.Length > 0
              && (path.Equals(item.Href, StringComparison.OrdinalIgnoreCase)
                  || path.StartsWith(item.Href + "/", StringComparison.OrdinalIgnoreCase));

        // "page" marks the current link for assistive technology, and null leaves the attribute
        // off.
        return active ? "page" : null;
    }

    public void Dispose()
    {
        // Unsubscribing stops the navigation manager from holding and re-rendering this component
        // after it leaves the page.
        Nav.LocationChanged -= OnLocationChanged;
    }
}
