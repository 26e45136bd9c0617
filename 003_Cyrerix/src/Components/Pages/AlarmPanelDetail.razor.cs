/*
 * Renders the detail page for one alarm panel: a header, any active alarms, a panel info table,
 * the zone list and recent state history. The render tree is built by hand, and three load flags
 * decide between skeletons and real content. Loading begins after the first render. That step
 * reads the tenant claim and the edit permission, subscribes to sensor updates and reconnects, and
 * starts a 30-second timer. LoadAll then fetches the panel first and, only if it exists, fetches
 * the active states and history in parallel. Sensor events and timer ticks go to a LiveRefresh
 * object, which runs RefreshLive to re-fetch all three sections. Dispose unsubscribes everything
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using static Cyrerix.Services.SensorDataService;

namespace Cyrerix.Components.Pages;

/// <summary>
/// Requires an authenticated user, and the int constraint means a non-numeric id never matches this
/// route. The render mode comes from the nested attribute at the bottom of the class.
/// </summary>
[Authorize]
[Route("/alarm-panels/{Id:int}")]
[AlarmPanelDetail.InteractiveServerMode]
public class AlarmPanelDetail : ComponentBase, IDisposable
{
    [Inject] private ILogger<AlarmPanelDetail> Log { get; set; } = default!;
    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// SensorUpdated is subscribed in OnAfterRenderAsync and removed in Dispose. Every handler call
    /// is filtered by tenant and panel in OnUpdate.
    /// </summary>
    [Inject] private SensorUpdateService UpdateService { get; set; } = default!;
    [Inject] private TenantAccess Access { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private SensorDataService DataService { get; set; } = default!;
    /// <summary>
    /// Bound from the route. Each Load method copies it into a local before starting its fetch.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Null before the panel section finishes and also after a load that returned nothing;
    /// panelLoaded tells the two cases apart.
    /// </summary>
    private AlarmPanelDetailModel? panel;
    /// <summary>
    /// Each flag is set by the completion action of its section in LoadPanel, LoadStates or
    /// LoadHistory. The render code shows skeletons while a flag is false.
    /// </summary>
    private bool panelLoaded; private bool statesLoaded; private bool historyLoaded;

    /// <summary>
    /// Stays 0 until the first render reads the tenant_id claim, and stays 0 if the claim is
    /// missing or not numeric. OnAfterRenderAsync also uses a non-zero value to skip its setup a
    /// second time.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// Both lists are replaced whole by the load results rather than mutated. They start empty, so
    /// render code can enumerate them before any load completes.
    /// </summary>
    private List<SensorState> activeStates = new();
    private List<SensorState> stateHistory = new();

    /// <summary>
    /// Assigned in OnInitialized, which runs before any render or load touches it, hence the
    /// default! initialiser.
    /// </summary>
    private SectionLoader sections = default!;
    private LiveRefresh? _live;                // re-fetches the panel, its active alarms and the history on a change for this panel
    /// <summary>
    /// Fires on a thread-pool thread. Its only action is to ask _live for a refresh.
    /// </summary>
    private Timer? _tick;
    /// <summary>
    /// False until Access.CanEditAsync answers after the first render. Until then the settings
    /// button, the Edit link and the "Add zones" link stay hidden.
    /// </summary>
    private bool canEdit;

    /// <summary>
    /// Shared by every value cell in the panel info table so the rows line up with their header
    /// cells.
    /// </summary>
    private const string InfoCellStyle = "border:0; padding:0.25rem 0;";

    /// <summary>
    /// Static skeleton shown until the panel section completes; states and history are not rendered
    /// at all in that phase.
    /// </summary>
    private const string LoadingMarkup =
        "<div role=\"status\" aria-busy=\"true\"><span class=\"visually-hidden\">Loading…</span>\r\n" +
        "        <div class=\"d-flex align-items-center gap-3 mb-4\" aria-hidden=\"true\"><span class=\"skeleton\" style=\"width:42px; height:42px; border-radius:50%;\"></span>\r\n" +
        "            <div class=\"flex-grow-1\"><span class=\"skeleton\" style=\"width:30%; height:1.5rem; margin-bottom:0.5rem;\"></span>\r\n" +
        "                <span class=\"skeleton skeleton-text\" style=\"width:45%;\"></span></div></div>\r\n" +
        "        <div class=\"row g-3 mb-4\" aria-hidden=\"true\"><div class=\"col-12 col-lg-5\"><span class=\"skeleton\" style=\"width:100%; height:10rem;\"></span></div>\r\n" +
        "            <div class=\"col-12 col-lg-7\"><span class=\"skeleton\" style=\"width:100%; height:10rem;\"></span></div></div></div>";

    /// <summary>
    /// Shown once the panel section has finished but left panel null.
    /// </summary>
    private const string NotFoundMarkup =
        "<div class=\"panel text-center py-5\"><i class=\"bi bi-shield-lock\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\" aria-hidden=\"true\"></i>\r\n" +
        "        <h4 class=\"panel-title mb-1\">Alarm panel not found</h4>\r\n" +
        "        <p class=\"text-muted small mb-3\">It may have been deleted, or it belongs to another organisation.</p>\r\n" +
        "        <a href=\"/alarm-panels\" class=\"btn-accent\" style=\"text-decoration:none;\">Back to Alarm Panels</a></div>";

    /// <summary>
    /// Dot separator placed between the header's site link, account code and last-seen text.
    /// </summary>
    private const string SeparatorMarkup = "<span aria-hidden=\"true\">&nbsp;·&nbsp;</span>";

    /// <summary>
    /// Rebuilt on every read. The last crumb is the panel name once loaded, "Alarm Panel" while
    /// loading, and "Not Found" when loading finished with no panel.
    /// </summary>
    private List<BreadcrumbItem> Crumbs => panel is not null
        ? new() { new("Dashboard", "/"), new("Alarm Panels", "/alarm-panels"), new(panel.Name, null) }
        : new() { new("Dashboard", "/"), new("Alarm Panels", "/alarm-panels"), new(panelLoaded ? "Not Found" : "Alarm Panel", null) };

    /// <summary>
    /// Each helper uses its own block of sequence numbers (100s header, 200s alarms, 300s info,
    /// 400s zones, 500s history). This keeps sequence numbers unique and fixed per call site, which
    /// Blazor's diffing depends on. Before panelLoaded the output is only the title, breadcrumb and
    /// loading skeleton.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Alarm Panel — Cyrerix")));
        builder.CloseComponent();

        builder.OpenComponent<Breadcrumb>(3);
        builder.AddComponentParameter(4, "Items", Crumbs);
        builder.CloseComponent();

        // Returns early, so no section that depends on the panel is rendered while it loads.
        if (!panelLoaded)
        {
            builder.AddMarkupContent(5, "\r\n    ");
            builder.AddMarkupContent(6, LoadingMarkup);
            return;
        }

        // Loaded but absent: the not-found block replaces the whole page body.
        if (panel is null)
        {
            builder.AddMarkupContent(7, "\r\n    ");
            builder.AddMarkupContent(8, NotFoundMarkup);
            return;
        }

        RenderHeader(builder, panel);

        // The Active Alarms block is left out when the list is empty. That also covers the time
        // before states load, because the list starts empty.
        if (activeStates.Any())
            RenderActiveAlarms(builder);

        // Bootstrap row holding panel info (col-lg-5) and zones (col-lg-7) side by side on large
        // screens.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "row g-3 mb-4");
        RenderPanelInfo(builder, panel);
        builder.AddMarkupContent(11, "\r\n\r\n        ");
        RenderZones(builder, panel);
        builder.CloseElement();

        // History is always rendered for a found panel. RenderHistory itself chooses between
        // skeleton, empty message and table.
        RenderHistory(builder);
    }

    /// <summary>
    /// Builds the top bar: back button, icon, name with status badge, an optional site link, the
    /// account code and the last-seen time, plus a settings button for editors.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, AlarmPanelDetailModel p)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "d-flex align-items-center gap-3 mb-4");

        builder.OpenComponent<IconButton>(102);
        builder.AddComponentParameter(103, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(104, "Label", "Back");
        // Wires the button to GoBack, which steps back in browser history instead of going to a
        // fixed URL.
        builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.CloseComponent();
        builder.AddMarkupContent(106, "\r\n        ");
        builder.AddMarkupContent(107,
            "<div style=\"width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border);\r\n" +
            "                    display:flex; align-items:center; justify-content:center; flex-shrink:0;\" aria-hidden=\"true\"><i class=\"bi bi-shield-lock\" style=\"font-size:1.3rem; color:var(--text-muted);\"></i></div>\r\n        ");

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "flex-grow-1");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(112, "h4");
        builder.AddAttribute(113, "class", "page-title mb-0");
        builder.AddContent(114, p.Name);
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n                ");
        builder.OpenComponent<StatusBadge>(116);
        // Cast to the nullable enum because that is the parameter type StatusBadge takes.
        builder.AddComponentParameter(117, "Sensor", (SensorStatus?)p.Status);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n            ");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "text-muted small mt-1");
        // The separator is emitted inside this branch, so it appears only when there is a site
        // link to separate from the account code.
        if (p.SiteId.HasValue)
        {
            builder.OpenElement(121, "a");
            builder.AddAttribute(122, "href", "/places/" + p.SiteId);
            builder.AddAttribute(123, "style", "color:var(--text-muted); text-decoration:none;");
            builder.AddMarkupContent(124, "<i class=\"bi bi-building me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(125, p.SiteName);
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n                    ");
            builder.AddMarkupContent(127, SeparatorMarkup);
        }
        builder.AddMarkupContent(128, "<i class=\"bi bi-upc me-1\" aria-hidden=\"true\"></i>");
        builder.AddMarkupContent(129, "<span class=\"visually-hidden\">Account code </span>");
        builder.OpenElement(130, "code");
        builder.AddAttribute(131, "style", "font-size:var(--fs-xs);");
        builder.AddContent(132, p.AccountCode);
        builder.CloseElement();
        builder.AddMarkupContent(133, "\r\n                ");
        builder.AddMarkupContent(134, SeparatorMarkup + "\r\n                <i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>Last seen ");
        // Last-seen text is formatted against the tenant clock, so it follows the tenant's time
        // settings rather than the server's.
        builder.AddContent(135, DisplayHelpers.FormatLastSeen(p.LastSeen, Clock));
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(136, "\r\n        ");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "d-flex gap-2");
        // The wrapping div is always emitted and is simply empty for users without edit rights,
        // which keeps the flex layout the same.
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(139);
            builder.AddComponentParameter(140, "Href", $"/alarm-panels/{Id}/settings");
            builder.AddComponentParameter(141, "Icon", "bi-gear");
            builder.AddComponentParameter(142, "Label", "Settings for " + p.Name);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Called only when activeStates is non-empty and writes one table row per active state. The
    /// table is marked responsive and each cell carries a data-label.
    /// </summary>
    private void RenderActiveAlarms(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(200, "<h5 class=\"section-title\">Active Alarms</h5>\r\n        ");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "panel p-0 overflow-hidden mb-4");
        builder.AddAttribute(203, "style", "border-left:3px solid var(--danger);");
        builder.OpenElement(204, "table");
        builder.AddAttribute(205, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(206,
            "<thead><tr><th>Zone</th>\r\n                        <th>Type</th>\r\n                        <th>Severity</th>\r\n" +
            "                        <th>Protocol</th>\r\n                        <th>Since</th></tr></thead>\r\n                ");
        builder.OpenElement(207, "tbody");
        foreach (var state in activeStates)
        {
            builder.OpenElement(208, "tr");

            builder.OpenElement(209, "td");
            builder.AddAttribute(210, "data-label", "Zone");
            // A null ZoneNumber marks a panel-level event shown as "Panel"; ZoneNumber 3 gives
            // "Zone 3".
            builder.AddContent(211, state.ZoneNumber.HasValue ? $"Zone {state.ZoneNumber}" : "Panel");
            builder.CloseElement();
            builder.AddMarkupContent(212, "\r\n                            ");

            builder.OpenElement(213, "td");
            builder.AddAttribute(214, "data-label", "Type");
            // Underscores become spaces for display, so "LOW_BATTERY" shows as "LOW BATTERY".
            builder.AddContent(215, state.EventType.Replace("_", " "));
            builder.CloseElement();
            builder.AddMarkupContent(216, "\r\n                            ");

            builder.OpenElement(217, "td");
            builder.AddAttribute(218, "data-label", "Severity");
            builder.OpenComponent<SeverityBadge>(219);
            builder.AddComponentParameter(220, "Event", (EventSeverity?)state.Severity);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(221, "\r\n                            ");

            builder.OpenElement(222, "td");
            builder.AddAttribute(223, "data-label", "Protocol");
            builder.AddAttribute(224, "class", "text-muted small");
            builder.AddContent(225, state.Protocol);
            // A space plus a non-breaking space separate the protocol text from the alarm code.
            builder.AddContent(226, " \u00A0");
            builder.OpenElement(227, "code");
            builder.AddAttribute(228, "style", "font-size:var(--fs-xs);");
            builder.AddContent(229, state.AlarmCode);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(230, "\r\n                            ");

            builder.OpenElement(231, "td");
            builder.AddAttribute(232, "data-label", "Since");
            builder.AddAttribute(233, "class", "text-muted small");
            builder.OpenElement(234, "time");
            // The datetime attribute uses the round-trip "o" format for machine readers, while the
            // visible text is converted through the tenant clock.
            builder.AddAttribute(235, "datetime", state.ActiveSince.ToString("o"));
            builder.AddContent(236, DisplayHelpers.Timestamp(state.ActiveSince, Clock));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the key/value table for the panel. Every row except Description is always present.
    /// </summary>
    private void RenderPanelInfo(RenderTreeBuilder builder, AlarmPanelDetailModel p)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "col-12 col-lg-5 d-flex flex-column");
        builder.AddMarkupContent(302, "<div class=\"section-head\"><h5 class=\"section-title\">Panel Info</h5></div>\r\n            ");
        builder.OpenElement(303, "div");
        builder.AddAttribute(304, "class", "panel flex-grow-1");
        builder.OpenElement(305, "table");
        builder.AddAttribute(306, "class", "mb-0");
        builder.AddAttribute(307, "style", "width:100%; font-size:var(--fs-base);");
        builder.OpenElement(308, "tbody");

        builder.OpenElement(309, "tr");
        builder.AddMarkupContent(310, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"width:130px; border:0; padding:0.25rem 0;\">Account Code</th>\r\n                            ");
        builder.OpenElement(311, "td");
        builder.AddAttribute(312, "style", InfoCellStyle);
        builder.OpenElement(313, "code");
        builder.AddContent(314, p.AccountCode);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(315, "\r\n                        ");

        builder.OpenElement(316, "tr");
        builder.AddMarkupContent(317, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0;\">Encryption</th>\r\n                            ");
        builder.OpenElement(318, "td");
        builder.AddAttribute(319, "style", InfoCellStyle);
        // Shows a fixed label from the boolean flag only; no key details are rendered.
        builder.AddContent(320, p.EncryptionEnabled ? "AES (SIA DC-09)" : "Off");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(321, "\r\n                        ");

        builder.OpenElement(322, "tr");
        builder.AddMarkupContent(323, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0;\">Site</th>\r\n                            ");
        builder.OpenElement(324, "td");
        builder.AddAttribute(325, "style", InfoCellStyle);
        // Links to the site page when a site is assigned, otherwise shows an em dash.
        if (p.SiteId.HasValue)
        {
            builder.OpenElement(326, "a");
            builder.AddAttribute(327, "href", "/places/" + p.SiteId);
            builder.AddAttribute(328, "style", "color:var(--accent-text);");
            builder.AddContent(329, p.SiteName);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(330, "<span class=\"text-muted\">—</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(331, "\r\n                        ");

        builder.OpenElement(332, "tr");
        builder.AddMarkupContent(333, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0;\">Status</th>\r\n                            ");
        builder.OpenElement(334, "td");
        builder.AddAttribute(335, "style", InfoCellStyle);
        builder.OpenComponent<StatusBadge>(336);
        builder.AddComponentParameter(337, "Sensor", (SensorStatus?)p.Status);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(338, "\r\n                        ");

        builder.OpenElement(339, "tr");
        builder.AddMarkupContent(340, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0;\">Last Seen</th>\r\n                            ");
        builder.OpenElement(341, "td");
        builder.AddAttribute(342, "style", InfoCellStyle);
        builder.AddAttribute(343, "class", "text-muted small");
        builder.OpenElement(344, "time");
        builder.AddAttribute(345, "datetime", p.LastSeen.ToString("o"));
        builder.AddContent(346, DisplayHelpers.Timestamp(p.LastSeen, Clock));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(347, "\r\n                        ");

        builder.OpenElement(348, "tr");
        builder.AddMarkupContent(349, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0;\">Added</th>\r\n                            ");
        builder.OpenElement(350, "td");
        builder.AddAttribute(351, "style", InfoCellStyle);
        builder.AddAttribute(352, "class", "text-muted small");
        // CreatedAt is converted to tenant time before formatting, so the date shown is the
        // tenant's calendar day. For example, a late-evening UTC time can fall on the next day.
        builder.AddContent(353, p.CreatedAt.ToTenantTime(Clock).ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.CloseElement();

        // The Description row is left out for both null and empty strings.
        if (!string.IsNullOrEmpty(p.Description))
        {
            builder.OpenElement(354, "tr");
            builder.AddMarkupContent(355, "<th scope=\"row\" class=\"text-muted fw-normal\" style=\"border:0; padding:0.25rem 0; vertical-align:top;\">Description</th>\r\n                                ");
            builder.OpenElement(356, "td");
            builder.AddAttribute(357, "style", InfoCellStyle);
            builder.AddContent(358, p.Description);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes the zones column: a header with an optional Edit link, then either an empty-state
    /// message or a table with one row per zone.
    /// </summary>
    private void RenderZones(RenderTreeBuilder builder, AlarmPanelDetailModel p)
    {
        var hasZones = p.Zones.Any();

        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "col-12 col-lg-7 d-flex flex-column");

        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "section-head");
        builder.AddMarkupContent(404, "<h5 class=\"section-title\">Zones</h5>");
        if (canEdit)
        {
            builder.OpenElement(405, "a");
            builder.AddAttribute(406, "href", "/alarm-panels/" + Id + "/settings");
            builder.AddAttribute(407, "class", "btn-ghost");
            builder.AddAttribute(408, "style", "font-size:var(--fs-sm); padding:0.2rem 0.6rem;");
            builder.AddMarkupContent(409, "<i class=\"bi bi-pencil me-1\" aria-hidden=\"true\"></i>Edit\r\n                    ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(410, "\r\n            ");

        builder.OpenElement(411, "div");
        // Padding is removed only when a table fills the panel; the empty-state message keeps the
        // default padding.
        builder.AddAttribute(412, "class", "panel flex-grow-1 " + (hasZones ? "p-0 overflow-hidden" : ""));
        if (!hasZones)
        {
            builder.OpenElement(413, "div");
            builder.AddAttribute(414, "class", "text-center py-3");
            builder.AddMarkupContent(415, "<i class=\"bi bi-grid\" aria-hidden=\"true\" style=\"font-size:1.8rem; color:var(--text-muted); display:block; margin-bottom:0.5rem;\"></i>");
            // Editors get a link to the settings page for adding zones; other users only see the
            // plain message.
            if (canEdit)
            {
                builder.OpenElement(416, "p");
                builder.AddAttribute(417, "class", "text-muted small mb-0");
                builder.AddContent(418, "No zones configured. ");
                builder.OpenElement(419, "a");
                builder.AddAttribute(420, "href", "/alarm-panels/" + Id + "/settings");
                builder.AddAttribute(421, "style", "color:var(--accent-text);");
                builder.AddContent(422, "Add zones");
                builder.CloseElement();
                builder.AddContent(423, " to map panel points to Cyrerix sensors.");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(424, "<p class=\"text-muted small mb-0\">No zones configured.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(425, "table");
            builder.AddAttribute(426, "class", "data-table responsive mb-0");
            builder.AddAttribute(427, "style", "font-size:var(--fs-sm);");
            builder.AddMarkupContent(428,
                "<thead><tr><th style=\"width:72px;\">Zone #</th>\r\n                                <th>Name</th>\r\n" +
                "                                <th>Sensor</th>\r\n                                <th>Status</th></tr></thead>\r\n                        ");
            builder.OpenElement(429, "tbody");
            foreach (var zone in p.Zones)
            {
                // A zone counts as in alarm when any active state has the same ZoneNumber, and
                // only after states have loaded. For example, active states in zones 2 and 5 mark
                // rows 2 and 5 as Alarm. This is a linear scan of activeStates per zone.
                var inAlarm = statesLoaded && activeStates.Any(s => s.ZoneNumber == zone.ZoneNumber);

                builder.OpenElement(430, "tr");

                builder.OpenElement(431, "td");
                builder.AddAttribute(432, "data-label", "Zone #");
                builder.AddContent(433, zone.ZoneNumber);
                builder.CloseElement();
                builder.AddMarkupContent(434, "\r\n                                    ");

                builder.OpenElement(435, "td");
                builder.AddAttribute(436, "data-label", "Name");
                builder.AddContent(437, zone.ZoneName);
                builder.CloseElement();
                builder.AddMarkupContent(438, "\r\n                                    ");

                builder.OpenElement(439, "td");
                builder.AddAttribute(440, "data-label", "Sensor");
                // Linked sensor name when the zone is mapped to a sensor, em dash otherwise.
                if (zone.SensorId.HasValue)
                {
                    builder.OpenElement(441, "a");
                    builder.AddAttribute(442, "href", "/sensors/" + zone.SensorId);
                    builder.AddAttribute(443, "style", "color:var(--accent-text); font-size:var(--fs-sm);");
                    builder.AddContent(444, zone.SensorName);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(445, "<span class=\"text-muted\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(446, "\r\n                                    ");

                builder.OpenElement(447, "td");
                builder.AddAttribute(448, "data-label", "Status");
                // Three outcomes for the status cell: a skeleton until states load, then Alarm or
                // Normal from inAlarm.
                if (!statesLoaded)
                {
                    builder.OpenComponent<SkeletonBlock>(449);
                    builder.AddComponentParameter(450, "Width", "4.5rem");
                    builder.AddComponentParameter(451, "Height", "1.4rem");
                    builder.AddComponentParameter(452, "Label", "Loading status…");
                    builder.AddComponentParameter(453, "Announce", false);
                    builder.CloseComponent();
                }
                else if (inAlarm)
                {
                    builder.AddMarkupContent(454, "<span class=\"status-badge badge-red\"><i class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></i>Alarm</span>");
                }
                else
                {
                    builder.AddMarkupContent(455, "<span class=\"status-badge badge-green\"><i class=\"bi bi-check-circle-fill\" aria-hidden=\"true\"></i>Normal</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Has three display states. Before history loads it shows the table header over skeleton rows;
    /// once loaded and empty it shows a message; otherwise it shows one row per entry.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        var hasHistory = stateHistory.Any();

        builder.AddMarkupContent(500, "<h5 class=\"section-title\">Recent State History</h5>\r\n    ");
        builder.OpenElement(501, "div");
        // Padding is dropped for both the skeleton and the filled table, and kept only for the
        // text-only empty message.
        builder.AddAttribute(502, "class", "panel mb-4 " + (!historyLoaded || hasHistory ? "p-0 overflow-hidden" : ""));
        if (historyLoaded && !hasHistory)
        {
            builder.AddMarkupContent(503, "<p class=\"text-muted small mb-0\">No alarm history yet.</p>");
        }
        else
        {
            builder.OpenElement(504, "table");
            builder.AddAttribute(505, "class", "data-table responsive mb-0");
            builder.AddAttribute(506, "style", "font-size:var(--fs-sm);");
            builder.AddMarkupContent(507,
                "<thead><tr><th>Zone</th>\r\n                        <th>Type</th>\r\n                        <th>Severity</th>\r\n" +
                "                        <th>Protocol</th>\r\n                        <th>Code</th>\r\n                        <th>State</th>\r\n" +
                "                        <th>Since</th>\r\n                        <th>Restored</th></tr></thead>\r\n                ");
            builder.OpenElement(508, "tbody");
            // Eight skeleton columns match the eight header cells. The foreach below still runs,
            // but before the first load the list is empty, so only skeleton rows appear.
            if (!historyLoaded)
            {
                builder.OpenComponent<SkeletonRows>(509);
                builder.AddComponentParameter(510, "Columns", 8);
                builder.AddComponentParameter(511, "Rows", 5);
                builder.CloseComponent();
            }
            foreach (var entry in stateHistory)
            {
                builder.OpenElement(512, "tr");

                builder.OpenElement(513, "td");
                builder.AddAttribute(514, "data-label", "Zone");
                builder.AddContent(515, entry.ZoneNumber.HasValue ? $"Zone {entry.ZoneNumber}" : "Panel");
                builder.CloseElement();
                builder.AddMarkupContent(516, "\r\n                            ");

                builder.OpenElement(517, "td");
                builder.AddAttribute(518, "data-label", "Type");
                builder.AddContent(519, entry.EventType.Replace("_", " "));
                builder.CloseElement();
                builder.AddMarkupContent(520, "\r\n                            ");

                builder.OpenElement(521, "td");
                builder.AddAttribute(522, "data-label", "Severity");
                builder.OpenComponent<SeverityBadge>(523);
                builder.AddComponentParameter(524, "Event", (EventSeverity?)entry.Severity);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(525, "\r\n                            ");

                builder.OpenElement(526, "td");
                builder.AddAttribute(527, "data-label", "Protocol");
                builder.AddAttribute(528, "class", "text-muted small");
                builder.AddContent(529, entry.Protocol);
                builder.CloseElement();
                builder.AddMarkupContent(530, "\r\n                            ");

                builder.OpenElement(531, "td");
                builder.AddAttribute(532, "data-label", "Code");
                builder.OpenElement(533, "code");
                builder.AddAttribute(534, "style", "font-size:var(--fs-xs);");
                builder.AddContent(535, entry.AlarmCode);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(536, "\r\n                            ");

                builder.OpenElement(537, "td");
                builder.AddAttribute(538, "data-label", "State");
                // IsActive picks the red Active badge or the grey Restored badge.
                if (entry.IsActive)
                    builder.AddMarkupContent(539, "<span class=\"status-badge badge-red\"><i class=\"bi bi-circle-fill\" aria-hidden=\"true\"></i>Active</span>");
                else
                    builder.AddMarkupContent(540, "<span class=\"status-badge badge-gray\"><i class=\"bi bi-check-circle\" aria-hidden=\"true\"></i>Restored</span>");
                builder.CloseElement();
                builder.AddMarkupContent(541, "\r\n                            ");

                builder.OpenElement(542, "td");
                builder.AddAttribute(543, "data-label", "Since");
                builder.AddAttribute(544, "class", "text-muted small");
                builder.OpenElement(545, "time");
                builder.AddAttribute(546, "datetime", entry.ActiveSince.ToString("o"));
                builder.AddContent(547, DisplayHelpers.Timestamp(entry.ActiveSince, Clock));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(548, "\r\n                            ");

                builder.OpenElement(549, "td");
                builder.AddAttribute(550, "data-label", "Restored");
                builder.AddAttribute(551, "class", "text-muted small");
                // An entry not yet restored has no RestoredAt and shows a dash.
                if (entry.RestoredAt.HasValue)
                {
                    builder.OpenElement(552, "time");
                    builder.AddAttribute(553, "datetime", entry.RestoredAt.Value.ToString("o"));
                    builder.AddContent(554, DisplayHelpers.Timestamp(entry.RestoredAt.Value, Clock));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(555, "<span>—</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The callback given to SectionLoader runs each action through InvokeAsync and then calls
    /// StateHasChanged. Load results arriving on other threads are thus applied on the component's
    /// dispatcher and trigger a re-render.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader("AlarmPanelDetail", Log, a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);

    /// <summary>
    /// Data work starts only after the first render, so the first output is always the loading
    /// skeleton. The tenantId check stops the setup, subscriptions and timer from being created
    /// twice.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || tenantId != 0) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var tenantIdStr = authState.User.FindFirst("tenant_id")?.Value;
        // A missing or non-numeric claim leaves tenantId at 0, and that 0 is what the data calls
        // receive.
        tenantId = int.TryParse(tenantIdStr, out var tid) ? tid : 0;
        canEdit = await Access.CanEditAsync();
        // LiveRefresh is given RefreshLive as its work and reports failures through UiErrors under
        // "Live refresh".
        _live = new LiveRefresh(RefreshLive, ex => UiErrors.Report(ex, "Live refresh"));

        // Subscribing after tenantId is set means OnUpdate compares incoming tenant ids against
        // the real value. Both handlers are removed in Dispose.
        UpdateService.SensorUpdated += OnUpdate;
        ReconnectNotifier.OnReconnected += Reload;
        // The first tick comes 30 seconds after setup and then every 30 seconds, so data refreshes
        // even with no sensor events.
        _tick = new Timer(_ => _live?.Request(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        // Awaited last, after all subscriptions exist, so no update arriving during the initial
        // load is lost.
        await LoadAll();
    }

    /// <summary>
    /// Copies Id and tenantId into locals so the fetch uses the values at call time, not whatever
    /// the fields hold when the lambda runs.
    /// </summary>
    private Task LoadPanel()
    {
        var id = Id; var tid = tenantId;
        // Gives SectionLoader the fetch, the assignment of the result and the action that flips
        // panelLoaded.
        return sections.Section("panel",
            () => DataService.GetAlarmPanelDetailAsync(id, tid),
            p => panel = p,
            () => panelLoaded = true);
    }

    private Task LoadStates()
    {
        var id = Id; var tid = tenantId;
        // Only currently active states, which feed both the Active Alarms table and each zone's
        // Alarm/Normal status.
        return sections.Section("states",
            () => DataService.GetActivePanelStatesAsync(id, tid),
            s => activeStates = s,
            () => statesLoaded = true);
    }

    private Task LoadHistory()
    {
        var id = Id; var tid = tenantId;
        // Asks for the 50 most recent history entries for this panel and tenant.
        return sections.Section("history",
            () => DataService.GetPanelStateHistoryAsync(id, tid, 50),
            h => stateHistory = h,
            () => historyLoaded = true);
    }

    /// <summary>
    /// Begins a load round, loads the panel alone, and stops if it is null. Then it loads states
    /// and history concurrently and logs a summary with the panel id.
    /// </summary>
    private async Task LoadAll()
    {
        sections.Begin();
        await LoadPanel();
        // When this returns early the not-found markup is rendered, so the states and history
        // flags staying false is never shown.
        if (panel is null) return;   // nothing else loads if the panel isn't visible
        await sections.WhenAll(LoadStates(), LoadHistory());
        sections.LogSummary("loaded", Id);
    }

    /// <summary>
    /// Ignores events for other tenants and events whose sensor the panel does not report as
    /// affecting it. Before the panel loads, or when it was not found, every event is dropped.
    /// Matching events only request a refresh, and the method returns a completed task at once.
    /// </summary>
    private Task OnUpdate(int tid, int sensorId)
    {
        if (tid != tenantId) return Task.CompletedTask;
        if (panel is null || !panel.IsAffectedBy(sensorId)) return Task.CompletedTask;
        _live?.Request();
        return Task.CompletedTask;
    }

    // Coalesced live events re-fetch the panel, its active states and the history together.
    private async Task RefreshLive()
    {
        sections.Begin();
        // Unlike LoadAll, this fetches all three sections concurrently without waiting for the
        // panel first, and logs no summary.
        await sections.WhenAll(LoadPanel(), LoadStates(), LoadHistory());
    }

    /// <summary>
    /// async void to match the reconnect event handler. A caller cannot await it, so every
    /// exception is caught here and reported rather than left to escape.
    /// </summary>
    private async void Reload()
    {
        try { await LoadAll(); }
        catch (Exception ex) { UiErrors.Report(ex, "Refresh after reconnect"); }
    }

    private async Task GoBack()
    {
        // Calls the browser's history.back through JS interop, returning to wherever the user came
        // from.
        await JS.InvokeVoidAsync("history.back");
    }

    /// <summary>
    /// Unsubscribing stops the services from calling into a component that is gone. Disposing the
    /// timer ends further refresh requests. Removing a handler that was never added and the
    /// null-conditional calls make this work even if disposal happens before first-render setup.
    /// </summary>
    public void Dispose()
    {
        UpdateService.SensorUpdated -= OnUpdate;
        ReconnectNotifier.OnReconnected -= Reload;
        _tick?.Dispose();
        _live?.Dispose();
        sections.Dispose();
    }

    /// <summary>
    /// Nested attribute that gives this page the interactive server render mode, applied through
    /// the class-level attribute.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
