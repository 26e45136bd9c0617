/*
 * Keeps a header bar in step with the signed-in user and the tenant's incidents. OnInitialized
 * builds the SectionLoader and the LiveRefresh and subscribes to the incident and reconnect
 * signals. The first interactive render then reads the user's claims, starts the first count
 * query, and reads the stored theme and the display name before re-rendering once. After that, a
 * signal for this tenant or a reconnect calls LiveRefresh.Request, which runs RefreshCount.
 * Dispose removes both subscriptions before releasing the helpers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Layout;

// The page status bar: who signed in, the day, the ongoing-incident count
// and the theme switch.
//
// The count is read through a SectionLoader, so the greeting and the day
// appear at once while the count fills in behind. It reacts to the
// IncidentUpdates signal, coalesced by LiveRefresh, and is re-read after a
// reconnect.
[TopBar.InteractiveServerRenderModeAttribute]
public class TopBar : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILogger<TopBar> Log { get; set; } = default!;
    // Failures of the count query and of the live refresh become reported
    // errors instead of crashing the circuit.
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    /// <summary>
    /// Its OnReconnected event requests a fresh count, since signals sent while the circuit was
    /// down were not received.
    /// </summary>
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = default!;
    /// <summary>
    /// Used only to look up the account's Name for the greeting and the menu.
    /// </summary>
    [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = default!;
    // The signed-in user, for the greeting and the account menu.
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private SensorDataService DataService { get; set; } = default!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = default!;
    // The day in the tenant's time zone rather than the server's.
    [Inject] private TenantClock Clock { get; set; } = default!;

    /// <summary>
    /// Stays 0 when the tenant_id claim is missing or not an integer; while it is 0 the count is
    /// never queried and both signals are ignored.
    /// </summary>
    private int _tenantId;
    // Null until the query returns, so the pill does not flash 0 first.
    private int? _incidentCount;

    // The theme the switch shows as selected. "system" follows the OS
    // colour scheme rather than overriding it.
    private string _theme = "system";

    // Null until the account is read: the greeting then has no name and the
    // menu shows the part of the sign-in name before the '@'.
    private string? _displayName;

    private LiveRefresh? _live;
    /// <summary>
    /// Assigned in OnInitialized, before any RefreshCount or Dispose can use it.
    /// </summary>
    private SectionLoader sections = null!;

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match frames between renders, including
    /// when the incident pill appears or disappears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "topbar");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-items-center justify-content-between gap-3");

        // Left: the menu toggle, the greeting and the date.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-3");
        builder.AddAttribute(6, "style", "min-width:0;");
        // The button calls a global toggleSidebar script directly in the browser, not a Blazor
        // event handler.
        builder.AddMarkupContent(7,
            "<button class=\"hamburger-btn\" onclick=\"toggleSidebar()\" aria-label=\"Toggle navigation menu\" title=\"Toggle navigation menu\" aria-controls=\"app-sidebar\" aria-expanded=\"false\">"
            + "<i class=\"bi bi-list\" aria-hidden=\"true\"></i>\n"
            + "<svg class=\"sidebar-toggle-icon\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 20 20\" fill=\"none\" width=\"20\" height=\"20\" aria-hidden=\"true\">"
            + "<rect x=\"1.75\" y=\"1.75\" width=\"16.5\" height=\"16.5\" rx=\"3.5\" stroke=\"currentColor\" stroke-width=\"1.5\"></rect>\n"
            + "<line x1=\"7.75\" y1=\"6\" x2=\"7.75\" y2=\"14\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></line></svg></button>\n");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "min-width:0;");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "topbar-greeting text-truncate");
        builder.OpenComponent<AuthorizeView>(12);
        // The fragment ignores its authentication state and reads _displayName on each render, so
        // the name appears once the lookup has finished and the bar re-renders.
        builder.AddAttribute(13, "Authorized", (RenderFragment<AuthenticationState>)(_ => greeting =>
            greeting.AddContent(0, _displayName == null ? "Welcome back" : "Welcome back, " + _displayName)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "topbar-date");
        // Read on every render, so the shown day changes only when the bar re-renders; day and
        // month names follow the current culture.
        builder.AddContent(16, Clock.Now.ToString("dddd, d MMMM yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Right: the connection indicator, the incident pill and the account menu.
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex align-items-center gap-2 gap-md-3 flex-shrink-0");
        // role=status with aria-live=polite makes screen readers announce changes to the label
        // text.
        builder.AddMarkupContent(19,
            "<div class=\"live-indicator\" role=\"status\" aria-live=\"polite\"><span class=\"live-dot\" aria-hidden=\"true\"></span>\n"
            + "<span class=\"visually-hidden\">Connection:</span>\n"
            + "<span class=\"live-label\"></span></div>");
        // Both null (not loaded yet) and 0 hide the pill.
        if (_incidentCount is int count && count > 0)
        {
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "href", "/incidents");
            builder.AddAttribute(22, "class", "incident-pill");
            // One incident gives "1 ongoing incident, open incidents"; three give "3 ongoing
            // incidents, open incidents".
            builder.AddAttribute(23, "aria-label", $"{count} ongoing incident{(count != 1 ? "s" : "")}, open incidents");
            builder.AddMarkupContent(24, "<i class=\"bi bi-shield-exclamation\" aria-hidden=\"true\"></i>\n");
            builder.OpenElement(25, "span");
            builder.AddContent(26, count);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenComponent<AuthorizeView>(27);
        builder.AddAttribute(28, "Authorized", (RenderFragment<AuthenticationState>)(context => menu => RenderUserMenu(menu, context)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUserMenu(RenderTreeBuilder builder, AuthenticationState context)
    {
        var signInName = context.User.Identity?.Name;
        // Falls back to the part of the sign-in name before the first '@', or the whole name when
        // it has none; stays null when there is no identity name.
        var shownName = _displayName ?? signInName?.Split('@')[0];

        // A details/summary pair opens and closes the menu in the browser without a server round
        // trip.
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "user-menu");
        builder.OpenElement(2, "summary");
        builder.AddAttribute(3, "aria-label", "Account menu");
        builder.AddMarkupContent(4, "<i class=\"bi bi-person-circle user-menu-icon\" aria-hidden=\"true\"></i>\n");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "topbar-username");
        builder.AddAttribute(7, "style", "font-size:var(--fs-sm); color:var(--text-primary);");
        builder.AddContent(8, shownName);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n<i class=\"bi bi-chevron-down user-menu-caret\" aria-hidden=\"true\"></i>");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "user-menu-panel");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "user-menu-name");
        builder.AddContent(14, shownName);
        builder.CloseElement();
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "user-menu-email");
        builder.AddContent(17, signInName);
        builder.CloseElement();
        // The id is what the theme group's aria-labelledby points to.
        builder.AddMarkupContent(18, "<div class=\"user-menu-section\" id=\"theme-label\">Theme</div>\n");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "theme-group");
        builder.AddAttribute(21, "role", "group");
        builder.AddAttribute(22, "aria-labelledby", "theme-label");
        // Each button gets its own outer sequence number, and RenderThemeButton opens a region so
        // its inner numbers can restart at 0.
        RenderThemeButton(builder, 23, "light", "bi-sun", "Light");
        RenderThemeButton(builder, 24, "dark", "bi-moon", "Dark");
        RenderThemeButton(builder, 25, "system", "bi-display", "System");
        builder.CloseElement();
        builder.AddMarkupContent(26, "<a href=\"/account\" class=\"user-menu-item\"><i class=\"bi bi-person-circle\" aria-hidden=\"true\"></i> My Account</a>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderThemeButton(RenderTreeBuilder builder, int sequence, string choice, string icon, string label)
    {
        // Only the button matching _theme is marked active and pressed.
        var selected = _theme == choice;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn-filter " + (selected ? "active" : ""));
        builder.AddAttribute(3, "aria-pressed", selected ? "true" : "false");
        // The lambda captures this button's choice, so each button sets its own theme.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme(choice)));
        builder.AddMarkupContent(5, $"<i class=\"bi {icon}\" aria-hidden=\"true\"></i> {label}");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The loader is created before LiveRefresh because the refresh work, RefreshCount, goes
    /// through the loader.
    /// </summary>
    protected override void OnInitialized()
    {
        // The callback runs each update on the component's dispatcher with InvokeAsync and then
        // re-renders, so a count that arrives off the render thread still shows.
        sections = new SectionLoader("TopBar", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

        // Coalesces bursts of incident-change signals into one trailing
        // re-read of the count.
        _live = new LiveRefresh(RefreshCount, ex => UiErrors.Report(ex, "Live refresh"));
        // Dispose removes these handlers again; without that, the services would keep calling a
        // discarded component.
        IncidentUpdates.IncidentsChanged += OnIncidentsChanged;
        ReconnectNotifier.OnReconnected += OnReconnected;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The account, the count and the stored theme are read once, after
        // the first interactive render, when JS interop is available.
        if (!firstRender)
        {
            return;
        }

        var identity = await AuthStateProvider.GetAuthenticationStateAsync();
        var userId = identity.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-integer claim leaves the tenant at 0.
        _tenantId = int.TryParse(identity.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;

        if (_tenantId != 0)
        {
            // Not awaited, so the theme and name reads continue while the count loads; the
            // loader's callback shows the result.
            RefreshCount();
        }
        try
        {
            // Either caught failure leaves _theme at "system".
            _theme = await JS.InvokeAsync<string>("getTheme");
        }
        catch (Microsoft.JSInterop.JSException) { }
        catch (InvalidOperationException) { }

        if (userId != null)
        {
            try
            {
                var user = await UserManager.FindByIdAsync(userId);
                // A blank or missing name becomes null, so the greeting drops the name and the
                // menu uses the sign-in name.
                _displayName = string.IsNullOrWhiteSpace(user?.Name) ? null : user.Name;
            }
            catch (Exception ex)
            {
                // Only logged, so the bar still renders with the fallback names.
                Log.LogWarning(ex, "Display name of user {UserId} could not be read", userId);
            }
        }
        // One re-render covers both the theme and the display name.
        StateHasChanged();
    }
    private async Task SetTheme(string choice)
    {
        _theme = choice;
        // StateHasChanged follows this await, so the pressed button moves once the browser call
        // has returned.
        await JS.InvokeVoidAsync("setTheme", choice);
        StateHasChanged();
    }
    private Task RefreshCount()
    {
        // Copied so the query uses the tenant known when the refresh was requested.
        var tid = _tenantId;
        return sections.Section("count",
            () => DataService.GetOngoingIncidentCountAsync(tid),
            n => _incidentCount = n);
    }

    private Task OnIncidentsChanged(int tid)
    {
        // Signals for other tenants are dropped, and so is every signal before the tenant is
        // known.
        if (tid == _tenantId && _tenantId != 0)
        {
            _live?.Request();
        }
        // Only a request is made here; LiveRefresh runs the re-read, so nothing is left to await.
        return Task.CompletedTask;
    }

    private void OnReconnected()
    {
        if (_tenantId != 0)
        {
            _live?.Request();
        }
    }

    public void Dispose()
    {
        // Unsubscribing comes first, so no new request can reach _live after it is disposed.
        IncidentUpdates.IncidentsChanged -= OnIncidentsChanged;
        ReconnectNotifier.OnReconnected -= OnReconnected;
        _live?.Dispose();
        sections.Dispose();
    }

    // Renders the component interactively on the server.
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Makes the server host the bar interactively over the circuit, which the event handlers
        /// and JS calls need.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
