/*
 * Builds the detail page for one place with a RenderTreeBuilder. It renders a title, a header and
 * a tab bar, then the body of the tab that activeTab names, then any open modal, confirm dialog or
 * camera playback overlay. The page state sits in component fields: site, activeTab, the loaded
 * lists, the form fields and the delete targets. These builders only read that state and wire
 * buttons and inputs to handlers that change it. Each handler uses this component as receiver, so
 * a change is followed by a re-render that runs these builders again. Every builder call carries a
 * fixed sequence number that is unique within the file, and Blazor diffs the tree by those
 * numbers.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Pages;

public partial class SiteDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Centred spinner shown in two places: while site is still null, and on the Events tab while
    /// the event list loads. It carries role status and a visually hidden label, so screen readers
    /// announce the wait.
    /// </summary>
    private const string SpinnerMarkup = "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-accent\" role=\"status\"><span class=\"visually-hidden\">Loading…</span></div></div>";
    /// <summary>
    /// Three grey placeholder bars used while zones, rules or incidents have not loaded. The Rules
    /// and Incidents tabs both wait on rulesLoaded, so they show this skeleton together until that
    /// one load finishes.
    /// </summary>
    private const string LoadingSkeletonMarkup = "<div class=\"panel\" role=\"status\" aria-label=\"Loading\"><span class=\"skeleton skeleton-text mb-3\" style=\"width:30%;\"></span>\n            <span class=\"skeleton skeleton-text mb-3\" style=\"width:90%;\"></span>\n            <span class=\"skeleton skeleton-text\" style=\"width:75%;\"></span></div>";
    /// <summary>
    /// Plus icon put before the text of every Add button. aria-hidden keeps screen readers on the
    /// button text alone, such as Add Sensor.
    /// </summary>
    private const string AddIconMarkup = "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>";
    /// <summary>
    /// Last header cell of the zone, rule and panel tables. Its label is visually hidden, so the
    /// actions column has a name for assistive technology without a visible heading.
    /// </summary>
    private const string ActionsHeaderMarkup = "<th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th>";
    /// <summary>
    /// Compact sizing shared by the Add buttons in the tab bar. The Add Rule link repeats these two
    /// values inline beside its own link styles, so changing the size here leaves that link as it
    /// is.
    /// </summary>
    private const string SmallAccentButtonStyle = "font-size:var(--fs-sm); padding:0.35rem 0.75rem;";

    /// <summary>
    /// Renders in a fixed order: page title, then either the spinner or the header, tab bar and
    /// active tab body, then the overlays. The overlays sit outside the site check, so their flags
    /// are honoured even before the place has loaded. If several flags are set at once, each
    /// overlay renders, later ones in this order coming later in the markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title from a fixed string; the place name is not part of
        // it.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Place Detail — Cyrerix")));
        builder.CloseComponent();

        // site stays null until the place is loaded. Every builder in the else branch dereferences
        // site with the null-forgiving operator, so none of them may be called before this check
        // passes.
        if (site == null)
        {
            builder.AddMarkupContent(3, SpinnerMarkup);
        }
        else
        {
            // ArmedProfiles is read once here and handed to the header. The spacing choice, the
            // count check and the badge therefore all see the same list during this render.
            var armed = ArmedProfiles;
            BuildPlaceHeader(builder, armed);
            BuildTabBar(builder);

            // Tabs are matched by exact, case-sensitive comparison with the labels built in
            // BuildTabBar. A label renamed there without the same change here leaves that tab with
            // no body. Since activeTab holds one string, at most one of these branches renders.
            if (activeTab == "Sensors")
                BuildSensorsTab(builder);
            if (activeTab == "Outputs")
                BuildOutputsTab(builder);
            if (activeTab == "Zones")
                BuildZonesTab(builder);
            if (activeTab == "Arming")
            {
                // The arming tab is its own component. It receives the place id, tenant and edit
                // right, and hands back its instance through the reference capture below.
                builder.OpenComponent<ArmingPanel>(220);
                builder.AddComponentParameter(221, "SiteId", Id);
                builder.AddComponentParameter(222, "TenantId", tenantId);
                builder.AddComponentParameter(223, "CanEdit", canEdit);
                // armingPanel is written only by this capture, and the capture runs only while the
                // Arming tab is being rendered.
                builder.AddComponentReferenceCapture(224, value => armingPanel = (ArmingPanel)value);
                builder.CloseComponent();
            }
            if (activeTab == "Events")
                BuildEventsTab(builder);
            if (activeTab == "Rules")
                BuildRulesTab(builder);
            if (activeTab == "Alarm Panels")
                BuildPanelsTab(builder);

            // Incidents share the rulesLoaded flag with rules. The table's OnChanged also reloads
            // through LoadRulesAndIncidents, so this tab waits on that flag and has none of its
            // own.
            if (activeTab == "Incidents" && !rulesLoaded)
            {
                builder.AddMarkupContent(380, LoadingSkeletonMarkup);
            }
            else if (activeTab == "Incidents")
            {
                // The table receives the incident entries, the tenant and fixed empty-state texts.
                // After any change it reports, LoadRulesAndIncidents runs, refetching the lists
                // that the Rules and Incidents tab badges count.
                builder.OpenComponent<IncidentsTable>(381);
                builder.AddComponentParameter(382, "Items", IncidentEntries);
                builder.AddComponentParameter(383, "TenantId", tenantId);
                builder.AddComponentParameter(384, "ShowSource", false);
                builder.AddComponentParameter(385, "EmptyTitle", "No incidents yet");
                builder.AddComponentParameter(386, "EmptyText", "Incidents appear here when sensor events match a rule's conditions.");
                builder.AddComponentParameter(387, "OnChanged", EventCallback.Factory.Create(this, LoadRulesAndIncidents));
                builder.CloseComponent();
            }
        }

        // Overlays follow the tab body in this order, each driven by its own flag or target field.
        // The delete dialogs show simply because a target is non-null. Clearing the target, as
        // their OnCancel handlers do, is what closes them on the next render.
        if (showSiteEditModal)
            BuildSiteEditModal(builder);
        if (showSensorModal)
            BuildSensorModal(builder);
        if (showZoneModal)
            BuildZoneModal(builder);
        if (deleteSensorTarget != null)
            BuildDeleteSensorDialog(builder);
        if (deleteRuleTarget != null)
            BuildDeleteRuleDialog(builder);
        if (showPanelModal)
            BuildPanelModal(builder);
        if (deletePanelTarget != null)
            BuildDeletePanelDialog(builder);
        // Playback shows whenever at least one image is queued. BuildPlayback indexes straight
        // into the list, so this Any check is what keeps it from running on an empty list.
        if (_playbackImages.Any())
            BuildPlayback(builder);
    }

    /// <summary>
    /// Renders the breadcrumb and a row with the back button, icon, name, description, status pills
    /// and settings link. An armed-profiles badge follows when there is one, then the event
    /// overview. The caller passes the armed list it already read, so this method does not read
    /// ArmedProfiles again.
    /// </summary>
    private void BuildPlaceHeader(RenderTreeBuilder builder, IReadOnlyList<CachedProfile> armed)
    {
        builder.OpenComponent<Breadcrumb>(4);
        builder.AddComponentParameter(5, "Items", Crumbs);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n    ");
        builder.OpenElement(7, "div");
        // The bottom margin shrinks from mb-4 to mb-2 when the armed badge follows, because the
        // badge wrapper carries mb-4 itself. The gap before the event overview is the same either
        // way. With no armed profiles, this row gets mb-4 and no wrapper is rendered.
        builder.AddAttribute(8, "class", "d-flex align-items-center gap-3 " + (armed.Count > 0 ? "mb-2" : "mb-4"));
        builder.OpenComponent<IconButton>(9);
        builder.AddComponentParameter(10, "Icon", "bi-arrow-left");
        builder.AddComponentParameter(11, "Label", "Back");
        // Back calls the browser's history.back through JS interop rather than a fixed route, so
        // it returns to whichever page was before this one in history. The call is awaited inside
        // the handler, so an interop failure surfaces from that handler.
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JS.InvokeVoidAsync("history.back")));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n        ");
        // Static round building icon. The inline styles fix it at 42 pixels and set flex-shrink 0,
        // so a long name wraps instead of squeezing the icon.
        builder.AddMarkupContent(14, "<div style=\"width:42px; height:42px; border-radius:50%; background:var(--bg-raised); border:1px solid var(--border);\n                    display:flex; align-items:center; justify-content:center; flex-shrink:0;\"><i class=\"bi bi-building\" aria-hidden=\"true\" style=\"font-size:1.3rem; color:var(--text-muted);\"></i></div>\n        ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex-grow-1");
        // min-width 0 lets this flex child shrink below its content width. That is what lets a
        // long place name or description wrap inside the row rather than push the pills and
        // buttons out.
        builder.AddAttribute(17, "style", "min-width:0;");
        builder.OpenElement(18, "h4");
        builder.AddAttribute(19, "class", "page-title mb-0");
        // The null-forgiving site! relies on BuildRenderTree calling this method only in its
        // branch where site is not null.
        builder.AddContent(20, site!.Name);
        builder.CloseElement();
        // The description paragraph is left out for null or empty text, so a place without one
        // shows only its name.
        if (!string.IsNullOrEmpty(site.Description))
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "text-muted small mb-0");
            builder.AddAttribute(23, "style", "line-height:1.4;");
            builder.AddContent(24, site.Description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        // The pills receive the place's whole Sensors collection, not the PlainSensors or
        // OutputSensors subsets that the tabs use.
        builder.OpenComponent<SensorStatusPills>(26);
        builder.AddComponentParameter(27, "Sensors", site.Sensors);
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex gap-2");
        // The settings link appears only for users with edit rights. The surrounding flex
        // container is still rendered, empty, so the row keeps the same structure.
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(31);
            builder.AddComponentParameter(32, "Href", $"/places/{Id}/settings");
            builder.AddComponentParameter(33, "Icon", "bi-gear");
            builder.AddComponentParameter(34, "Label", "Place settings");
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The badge row exists only when at least one profile is armed, matching the margin choice
        // made above.
        if (armed.Count > 0)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mb-4");
            builder.AddAttribute(37, "style", "min-width:0;");
            builder.OpenComponent<ArmedBadge>(38);
            builder.AddComponentParameter(39, "Profiles", armed);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // EventOverview gets eventStats as the component holds it, plus the hint text it shows for
        // a place whose sensors have not reported.
        builder.OpenComponent<EventOverview>(40);
        builder.AddComponentParameter(41, "Stats", eventStats);
        builder.AddComponentParameter(42, "EmptyHint", "Readings will appear here once sensors start reporting data.");
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds tab buttons on the left and at most one context action on the right, inside a
    /// bordered flex row. Tab clicks go through SwitchTab with the tab's label, and each button's
    /// active state is decided by comparing that label with activeTab.
    /// </summary>
    private void BuildTabBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "d-flex align-items-end justify-content-between mb-4");
        builder.AddAttribute(45, "style", "border-bottom:1px solid var(--border);");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "tab-scroll");
        // Counts are preformatted strings, and "0" doubles as the marker that hides the badge.
        // Zones, Rules and Incidents report "0" until their lists load, so no badge shows early.
        // Events is always "0" and never shows a badge. Incidents prefers the unread count: 3
        // unread of 10 shows 3, and 0 unread of 10 shows 10.
        var tabs = new (string Label, string Icon, string Count)[]
        {
            ("Sensors", "bi-cpu", PlainSensors.Count().ToString()),
            ("Outputs", "bi-toggle-on", OutputSensors.Count().ToString()),
            ("Zones", "bi-bounding-box", zonesLoaded ? zones.Count.ToString() : "0"),
            ("Arming", "bi-shield-check", siteProfiles.Count.ToString()),
            ("Events", "bi-activity", "0"),
            ("Alarm Panels", "bi-shield-lock", sitePanels.Count.ToString()),
            ("Rules", "bi-funnel", rulesLoaded ? rules.Count.ToString() : "0"),
            ("Incidents", "bi-exclamation-circle", rulesLoaded ? (unreadIncidentCount > 0 ? unreadIncidentCount.ToString() : incidents.Count.ToString()) : "0"),
        };
        // Deconstruction gives fresh label, icon and count variables on every pass. Each onclick
        // lambda therefore captures its own label and switches to its own tab. The same sequence
        // numbers repeat on every pass, which Blazor matches by position within the loop.
        foreach (var (label, icon, count) in tabs)
        {
            var active = activeTab == label;
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            // Inactive tabs keep a trailing space in their class. aria-pressed mirrors the active
            // state, so assistive technology can tell which tab is showing.
            builder.AddAttribute(50, "class", "tab-btn " + (active ? "active" : ""));
            builder.AddAttribute(51, "aria-pressed", active ? "true" : "false");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(label)));
            builder.OpenElement(53, "i");
            builder.AddAttribute(54, "class", "bi " + icon + " me-1");
            builder.AddAttribute(55, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(56, label);
            // A zero count gets no badge. The accent style applies only to the Incidents badge,
            // and only while unread incidents exist, matching the unread-first count chosen in the
            // tabs array.
            if (count != "0")
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "tab-badge " + (label == "Incidents" && unreadIncidentCount > 0 ? "tab-badge-accent" : ""));
                builder.AddContent(59, count);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n        ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "pb-2");
        // At most one action shows, chosen by the active tab, and only for editors; Events and
        // Incidents have none. Sensors and Outputs both call ShowSensorModal with null for a new
        // item, the second argument choosing output mode.
        if (canEdit)
        {
            if (activeTab == "Sensors")
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "type", "button");
                builder.AddAttribute(65, "class", "btn-accent");
                builder.AddAttribute(66, "style", SmallAccentButtonStyle);
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSensorModal(null, false)));
                builder.AddMarkupContent(68, AddIconMarkup + "Add Sensor\n                ");
                builder.CloseElement();
            }
            else if (activeTab == "Outputs")
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "btn-accent");
                builder.AddAttribute(72, "style", SmallAccentButtonStyle);
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSensorModal(null, true)));
                builder.AddMarkupContent(74, AddIconMarkup + "Add Output\n                ");
                builder.CloseElement();
            }
            else if (activeTab == "Zones")
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "class", "btn-accent");
                builder.AddAttribute(78, "style", SmallAccentButtonStyle);
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowZoneModal()));
                builder.AddMarkupContent(80, AddIconMarkup + "Add Zone\n                ");
                builder.CloseElement();
            }
            else if (activeTab == "Arming")
            {
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "type", "button");
                builder.AddAttribute(83, "class", "btn-accent");
                builder.AddAttribute(84, "style", SmallAccentButtonStyle);
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowArmingCreate));
                builder.AddMarkupContent(86, AddIconMarkup + "Add Profile\n                ");
                builder.CloseElement();
            }
            else if (activeTab == "Rules")
            {
                // Rules are created on their own page, so this is a link rather than a modal
                // button. It carries the place id as siteId in the query. The inline style repeats
                // the small button size and drops the link underline.
                builder.OpenElement(87, "a");
                builder.AddAttribute(88, "href", "/rules/new?siteId=" + Id.ToString());
                builder.AddAttribute(89, "class", "btn-accent");
                builder.AddAttribute(90, "style", "font-size:var(--fs-sm); padding:0.35rem 0.75rem; text-decoration:none; display:inline-flex; align-items:center;");
                builder.AddMarkupContent(91, AddIconMarkup + "Add Rule\n                ");
                builder.CloseElement();
            }
            else if (activeTab == "Alarm Panels")
            {
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "type", "button");
                builder.AddAttribute(94, "class", "btn-accent");
                builder.AddAttribute(95, "style", SmallAccentButtonStyle);
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAddPanelModal()));
                builder.AddMarkupContent(97, AddIconMarkup + "Add Panel\n                ");
                builder.CloseElement();
            }
        }
        // The live indicator does not depend on edit rights; it shows on the Events tab whenever
        // SiteEventsLive is true. Its visible label span is empty in this markup, and the visually
        // hidden text names the mode.
        if (activeTab == "Events" && SiteEventsLive)
        {
            builder.AddMarkupContent(98, "<span class=\"live-indicator\" role=\"status\" title=\"Live mode: new events appear automatically\"><span class=\"live-dot\" aria-hidden=\"true\"></span>\n                    <span class=\"visually-hidden\">Live mode:</span>\n                    <span class=\"live-label\"></span></span>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out one card per plain sensor in a Bootstrap row. SensorCard supplies each card's
    /// fragment, and the outputs tab uses it too.
    /// </summary>
    private void BuildSensorsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "row g-3");
        foreach (var sensor in PlainSensors)
        {
            builder.AddContent(101, SensorCard(sensor));
        }
        // The empty check enumerates PlainSensors a second time. The empty panel sits inside the
        // same row as a full-width col-12, so it keeps the row's gutters. Its Add Sensor button
        // appears only for editors.
        if (!PlainSensors.Any())
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "col-12");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "panel text-center py-5");
            builder.AddMarkupContent(106, "<i class=\"bi bi-cpu\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                    ");
            builder.AddMarkupContent(107, "<div class=\"panel-title mb-1\">No sensors yet</div>\n                    ");
            builder.AddMarkupContent(108, "<p class=\"text-muted small mb-3\">Add sensors to start monitoring this place.</p>");
            if (canEdit)
            {
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "type", "button");
                builder.AddAttribute(111, "class", "btn-accent");
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSensorModal(null, false)));
                builder.AddContent(113, "Add Sensor");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildOutputsTab(RenderTreeBuilder builder)
    {
        // The outputs are gathered into a list once, so the empty check and the grouping work on
        // the same snapshot.
        var outputs = OutputSensors.ToList();
        // With no outputs the method returns early. It shows a hint panel and, for editors, an Add
        // Output button that opens the sensor modal in output mode.
        if (outputs.Count == 0)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "panel text-center py-5");
            builder.AddMarkupContent(116, "<i class=\"bi bi-toggle-on\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                ");
            builder.AddMarkupContent(117, "<div class=\"panel-title mb-1\">No outputs yet</div>\n                ");
            builder.AddMarkupContent(118, "<p class=\"text-muted small mb-3\">Outputs are devices Cyrerix can operate: switches, lights, locks, door strikes and sirens.</p>");
            if (canEdit)
            {
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "type", "button");
                builder.AddAttribute(121, "class", "btn-accent");
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSensorModal(null, true)));
                builder.AddMarkupContent(123, AddIconMarkup + "Add Output");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        // Each group from OutputGroups has a Title and a ZoneId, either of which may be absent. A
        // group without a Title renders its cards with no heading. One with a Title but no ZoneId
        // gets a plain heading. One with both gets a heading that links to the zone page.
        foreach (var group in OutputGroups(outputs))
        {
            if (group.Title != null)
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "d-flex flex-wrap align-items-center justify-content-between gap-2 mb-2");
                builder.OpenElement(126, "h5");
                builder.AddAttribute(127, "class", "text-muted small fw-semibold mb-0");
                builder.AddAttribute(128, "style", "text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);");
                builder.AddMarkupContent(129, "<i class=\"bi bi-bounding-box me-1\" aria-hidden=\"true\"></i>");
                if (group.ZoneId is int zoneId)
                {
                    builder.OpenElement(130, "a");
                    builder.AddAttribute(131, "href", "/places/" + Id.ToString() + "/zones/" + zoneId.ToString());
                    builder.AddAttribute(132, "style", "color:inherit; text-decoration:none;");
                    builder.AddContent(133, group.Title);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(134, group.Title);
                }
                builder.CloseElement();
                // The bulk control needs both a zone and a nonzero tenantId. With tenantId 0 the
                // heading still renders, without the control. The control receives the group's
                // items, the tenant, the edit right and the heading text as its label.
                if (group.ZoneId.HasValue && tenantId != 0)
                {
                    builder.OpenComponent<OutputBulkControl>(135);
                    builder.AddComponentParameter(136, "Outputs", (IReadOnlyList<Sensor>)group.Items);
                    builder.AddComponentParameter(137, "TenantId", tenantId);
                    builder.AddComponentParameter(138, "CanEdit", (bool?)canEdit);
                    builder.AddComponentParameter(139, "Label", group.Title);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            // Each group's cards sit in their own row with mb-4, which spaces the groups apart.
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "row g-3 mb-4");
            foreach (var sensor in group.Items)
            {
                builder.AddContent(142, SensorCard(sensor));
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows a skeleton until zones load, and an empty panel when there are none. Otherwise it
    /// renders a sortable table whose rows come from SortedZones as zone and depth pairs. Depth
    /// drives the indent and the return arrow, so child zones read as nested under their parent.
    /// </summary>
    private void BuildZonesTab(RenderTreeBuilder builder)
    {
        if (!zonesLoaded)
        {
            builder.AddMarkupContent(143, LoadingSkeletonMarkup);
            return;
        }
        if (zones.Count == 0)
        {
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "panel text-center py-5");
            builder.AddMarkupContent(146, "<i class=\"bi bi-bounding-box\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                ");
            builder.AddMarkupContent(147, "<div class=\"panel-title mb-1\">No zones yet</div>\n                ");
            builder.AddMarkupContent(148, "<p class=\"text-muted small mb-3\">Zones divide a place into areas such as floors, wings or the yard, and can be outlined on a map.</p>");
            if (canEdit)
            {
                builder.OpenElement(149, "button");
                builder.AddAttribute(150, "type", "button");
                builder.AddAttribute(151, "class", "btn-accent");
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowZoneModal()));
                builder.AddMarkupContent(153, AddIconMarkup + "Add Zone");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(156, "table");
        builder.AddAttribute(157, "class", "data-table responsive mb-0");
        builder.OpenElement(158, "thead");
        builder.OpenElement(159, "tr");
        // Each header is a button that toggles zoneSort for its key. The callback's receiver is
        // this component, so the page re-renders afterwards and SortedZones yields the new order.
        // aria-sort and the arrow icon both come from zoneSort for the same key.
        foreach (var (key, label) in ZoneColumns)
        {
            builder.OpenElement(160, "th");
            builder.AddAttribute(161, "scope", "col");
            builder.AddAttribute(162, "class", "th-sortable");
            builder.AddAttribute(163, "aria-sort", zoneSort.Aria(key));
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "type", "button");
            builder.AddAttribute(166, "class", "sort-btn");
            builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => zoneSort.Toggle(key)));
            builder.AddContent(168, label);
            builder.AddContent(169, " ");
            builder.AddContent(170, zoneSort.Icon(key));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(171, ActionsHeaderMarkup);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n                    ");
        builder.OpenElement(173, "tbody");
        foreach (var (z, depth) in SortedZones())
        {
            var zoneHref = $"/places/{Id}/zones/{z.Id}";
            // outlined is the number of polygons parsed from the zone's stored boundary JSON; 0
            // means none is drawn.
            var outlined = ZoneService.ParseBoundary(z.BoundaryJson).Count;
            // The indent is 1.25 rem per level, formatted with the invariant culture so the CSS
            // value uses a dot. Depth 2 gives "2.5"; a comma-decimal culture would give "2,5",
            // which CSS does not accept.
            var indent = (depth * 1.25).ToString(CultureInfo.InvariantCulture);
            // The whole row navigates to the zone. Clicks go through Nav.NavigateTo and keys
            // through RowKey, both with the same href, and tabindex 0 makes the row focusable.
            builder.OpenElement(174, "tr");
            builder.AddAttribute(175, "class", "row-link");
            builder.AddAttribute(176, "tabindex", "0");
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(zoneHref)));
            builder.AddAttribute(178, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => RowKey(e, zoneHref)));
            builder.OpenElement(179, "td");
            builder.AddAttribute(180, "data-label", "Zone");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "style", "font-weight:500; color:var(--text-primary); padding-left:" + indent + "rem;");
            if (depth > 0)
            {
                builder.AddMarkupContent(183, "<i class=\"bi bi-arrow-return-right text-muted me-1\" aria-hidden=\"true\"></i>");
            }
            builder.OpenElement(184, "a");
            builder.AddAttribute(185, "href", zoneHref);
            builder.AddAttribute(186, "style", "color:inherit; text-decoration:none;");
            // Stopping click propagation on the name link keeps the row's onclick from starting a
            // second navigation when the link itself is clicked.
            builder.AddEventStopPropagationAttribute(187, "onclick", true);
            builder.AddContent(188, z.Name);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(z.Description))
            {
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "x-small text-muted");
                builder.AddAttribute(191, "style", "padding-left:" + indent + "rem;");
                builder.AddContent(192, z.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n                                ");
            builder.OpenElement(194, "td");
            builder.AddAttribute(195, "data-label", "Inside");
            builder.AddAttribute(196, "class", "text-muted small");
            // The parent name comes from scanning zones for ParentZoneId. A top-level zone, or a
            // parent missing from the list, yields null and shows an em dash.
            builder.AddContent(197, zones.FirstOrDefault(p => p.Id == z.ParentZoneId)?.Name ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n                                ");
            builder.OpenElement(199, "td");
            builder.AddAttribute(200, "data-label", "Sensors");
            builder.AddAttribute(201, "class", "text-muted small");
            // The sensor count is recomputed per row by scanning all of the place's sensors, so
            // the work grows with zones times sensors.
            builder.AddContent(202, site!.Sensors.Count(s => s.ZoneId == z.Id));
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n                                ");
            builder.OpenElement(204, "td");
            builder.AddAttribute(205, "data-label", "Boundary");
            builder.AddAttribute(206, "class", "text-muted small");
            // 0 shows Not drawn. Otherwise the label pluralises: 1 shows "1 polygon" and 3 shows
            // "3 polygons".
            if (outlined == 0)
            {
                builder.AddMarkupContent(207, "<span>Not drawn</span>");
            }
            else
            {
                builder.OpenElement(208, "span");
                builder.AddMarkupContent(209, "<i class=\"bi bi-pentagon me-1\" aria-hidden=\"true\"></i>");
                builder.AddContent(210, outlined);
                builder.AddContent(211, " polygon");
                builder.AddContent(212, outlined == 1 ? "" : "s");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n                                ");
            builder.OpenElement(214, "td");
            builder.AddAttribute(215, "style", "text-align:right; width:1%;");
            // The actions cell stops keydown from bubbling, so pressing Enter on the details link
            // does not also reach the row's RowKey handler.
            builder.AddEventStopPropagationAttribute(216, "onkeydown", true);
            builder.OpenComponent<DetailsLink>(217);
            builder.AddComponentParameter(218, "Href", zoneHref);
            builder.AddComponentParameter(219, "Label", "View zone " + z.Name);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Picks one of three states from siteEvents: the loading spinner, the empty panel or
    /// EventsTable. The empty panel needs both an empty window and FirstPage 1. An empty window on
    /// a later page still renders the table.
    /// </summary>
    private void BuildEventsTab(RenderTreeBuilder builder)
    {
        if (siteEvents.IsLoading)
        {
            builder.AddMarkupContent(225, SpinnerMarkup);
        }
        else if (siteEvents.Window.Count == 0 && siteEvents.FirstPage == 1)
        {
            builder.AddMarkupContent(226, "<div class=\"panel text-center py-5\"><i class=\"bi bi-activity\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                <div class=\"panel-title mb-1\">No events yet</div>\n                <p class=\"text-muted small mb-0\">Events will appear once sensors at this place start reporting data.</p></div>");
        }
        else
        {
            // The table gets the siteEvents list object and the current sort column and direction.
            // Header clicks come back through SortEventsBy with the column key as a string.
            builder.OpenComponent<EventsTable>(227);
            builder.AddComponentParameter(228, "List", siteEvents);
            builder.AddComponentParameter(229, "TenantId", tenantId);
            builder.AddComponentParameter(230, "SortColumn", eventSortColumn);
            builder.AddComponentParameter(231, "SortAscending", eventSortAscending);
            builder.AddComponentParameter(232, "OnSort", EventCallback.Factory.Create<string>(this, SortEventsBy));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Follows the same shape as the zones tab. It shows a skeleton until rulesLoaded, then an
    /// empty panel with an Add Rule link for editors. Otherwise it renders a sortable table built
    /// from SortedRules.
    /// </summary>
    private void BuildRulesTab(RenderTreeBuilder builder)
    {
        if (!rulesLoaded)
        {
            builder.AddMarkupContent(233, LoadingSkeletonMarkup);
            return;
        }
        if (rules.Count == 0)
        {
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "panel text-center py-5");
            builder.AddMarkupContent(236, "<i class=\"bi bi-funnel\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                ");
            builder.AddMarkupContent(237, "<div class=\"panel-title mb-1\">No rules yet</div>\n                ");
            builder.AddMarkupContent(238, "<p class=\"text-muted small mb-3\">Create rules to automatically raise incidents when sensor events match your criteria.</p>");
            if (canEdit)
            {
                builder.OpenElement(239, "a");
                builder.AddAttribute(240, "href", "/rules/new?siteId=" + Id.ToString());
                builder.AddAttribute(241, "class", "btn-accent");
                builder.AddAttribute(242, "style", "text-decoration:none; display:inline-flex; align-items:center;");
                builder.AddMarkupContent(243, AddIconMarkup + "Add Rule\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(246, "table");
        builder.AddAttribute(247, "class", "data-table responsive mb-0");
        builder.OpenElement(248, "thead");
        builder.OpenElement(249, "tr");
        // Header buttons toggle ruleSort for their key, and the re-render after the callback
        // reorders SortedRules.
        foreach (var (key, label) in RuleColumns)
        {
            builder.OpenElement(250, "th");
            builder.AddAttribute(251, "scope", "col");
            builder.AddAttribute(252, "class", "th-sortable");
            builder.AddAttribute(253, "aria-sort", ruleSort.Aria(key));
            builder.OpenElement(254, "button");
            builder.AddAttribute(255, "type", "button");
            builder.AddAttribute(256, "class", "sort-btn");
            builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ruleSort.Toggle(key)));
            builder.AddContent(258, label);
            builder.AddContent(259, " ");
            builder.AddContent(260, ruleSort.Icon(key));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(261, ActionsHeaderMarkup);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(262, "\n                    ");
        builder.OpenElement(263, "tbody");
        foreach (var rule in SortedRules())
        {
            var ruleHref = $"/rules/{rule.Id}";
            builder.OpenElement(264, "tr");
            // Row behaviour depends on canEdit. Editors get the row-link class and tabindex 0.
            // Others get an empty class and a null tabindex, which Blazor leaves out, so the row
            // cannot take focus. The click and key handlers are attached either way but check
            // canEdit when they fire, so a non-editor's click does nothing.
            builder.AddAttribute(265, "class", canEdit ? "row-link" : "");
            builder.AddAttribute(266, "tabindex", canEdit ? "0" : null);
            builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (canEdit) Nav.NavigateTo(ruleHref); }));
            builder.AddAttribute(268, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => { if (canEdit) RowKey(e, ruleHref); }));
            builder.OpenElement(269, "td");
            builder.AddAttribute(270, "data-label", "Rule");
            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "style", "font-weight:500; color:var(--text-primary);");
            // Editors see the rule name as a link to the rule page, with click propagation stopped
            // so the row does not navigate a second time. Others see plain text.
            if (canEdit)
            {
                builder.OpenElement(273, "a");
                builder.AddAttribute(274, "href", ruleHref);
                builder.AddAttribute(275, "style", "color:inherit; text-decoration:none;");
                builder.AddEventStopPropagationAttribute(276, "onclick", true);
                builder.AddContent(277, rule.Name);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(278, rule.Name);
            }
            builder.CloseElement();
            if (!string.IsNullOrEmpty(rule.Description))
            {
                builder.OpenElement(279, "div");
                builder.AddAttribute(280, "class", "x-small text-muted");
                builder.AddContent(281, rule.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(282, "\n                                ");
            builder.OpenElement(283, "td");
            builder.AddAttribute(284, "data-label", "Status");
            builder.OpenElement(285, "span");
            // The status badge maps IsEnabled to a green Enabled or a grey Disabled.
            builder.AddAttribute(286, "class", "status-badge " + (rule.IsEnabled ? "badge-green" : "badge-gray"));
            builder.AddContent(287, rule.IsEnabled ? "Enabled" : "Disabled");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(288, "\n                                ");
            builder.OpenElement(289, "td");
            builder.AddAttribute(290, "style", "text-align:right;");
            // Click propagation stops at the actions cell, so delete and edit clicks never reach
            // the row's navigation. The cell is rendered for non-editors too, so each row keeps
            // the same column count as the header.
            builder.AddEventStopPropagationAttribute(291, "onclick", true);
            if (canEdit)
            {
                builder.OpenElement(292, "div");
                builder.AddAttribute(293, "class", "d-flex gap-1 justify-content-end");
                builder.OpenComponent<IconButton>(294);
                builder.AddComponentParameter(295, "Icon", "bi-trash");
                builder.AddComponentParameter(296, "Label", "Delete rule " + rule.Name);
                builder.AddComponentParameter(297, "Danger", true);
                // The trash button only sets deleteRuleTarget. That makes BuildRenderTree show the
                // confirm dialog, and its OnConfirm runs DoDeleteRule.
                builder.AddComponentParameter(298, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteRuleTarget = rule));
                builder.AddComponentParameter(299, "StopPropagation", true);
                builder.CloseComponent();
                builder.AddMarkupContent(300, "\n                                            ");
                builder.OpenComponent<DetailsLink>(301);
                builder.AddComponentParameter(302, "Href", ruleHref);
                builder.AddComponentParameter(303, "Label", "Edit rule " + rule.Name);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows an empty panel with an Add Panel button for editors, or a sortable table from
    /// SortedPanels. Unlike zone and rule rows, panel rows take no clicks. The pencil opens the
    /// panel modal through ShowEditPanelModal, and the trash goes through ConfirmDeletePanel.
    /// </summary>
    private void BuildPanelsTab(RenderTreeBuilder builder)
    {
        if (!sitePanels.Any())
        {
            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "panel text-center py-5");
            builder.AddMarkupContent(306, "<i class=\"bi bi-shield-lock\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>\n                ");
            builder.AddMarkupContent(307, "<div class=\"panel-title mb-1\">No alarm panels</div>\n                ");
            builder.AddMarkupContent(308, "<p class=\"text-muted small mb-3\">Add a panel to receive SIA DC-09 or Contact ID alarm events at this place.</p>");
            if (canEdit)
            {
                builder.OpenElement(309, "button");
                builder.AddAttribute(310, "type", "button");
                builder.AddAttribute(311, "class", "btn-accent");
                builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAddPanelModal()));
                builder.AddMarkupContent(313, AddIconMarkup + "Add Panel");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(314, "div");
        builder.AddAttribute(315, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(316, "table");
        builder.AddAttribute(317, "class", "data-table responsive mb-0");
        builder.OpenElement(318, "thead");
        builder.OpenElement(319, "tr");
        // Headers toggle panelSort for their key, in the same way as the zone and rule tables.
        foreach (var (key, label) in PanelColumns)
        {
            builder.OpenElement(320, "th");
            builder.AddAttribute(321, "scope", "col");
            builder.AddAttribute(322, "class", "th-sortable");
            builder.AddAttribute(323, "aria-sort", panelSort.Aria(key));
            builder.OpenElement(324, "button");
            builder.AddAttribute(325, "type", "button");
            builder.AddAttribute(326, "class", "sort-btn");
            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => panelSort.Toggle(key)));
            builder.AddContent(328, label);
            builder.AddContent(329, " ");
            builder.AddContent(330, panelSort.Icon(key));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(331, ActionsHeaderMarkup);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(332, "\n                    ");
        builder.OpenElement(333, "tbody");
        foreach (var panel in SortedPanels())
        {
            builder.OpenElement(334, "tr");
            builder.OpenElement(335, "td");
            builder.AddAttribute(336, "data-label", "Name");
            builder.OpenElement(337, "div");
            builder.AddAttribute(338, "style", "font-weight:500; color:var(--text-primary);");
            builder.AddContent(339, panel.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(panel.Description))
            {
                builder.OpenElement(340, "div");
                builder.AddAttribute(341, "class", "x-small text-muted");
                builder.AddContent(342, panel.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(343, "\n                                ");
            builder.OpenElement(344, "td");
            builder.AddAttribute(345, "data-label", "Account Code");
            builder.OpenElement(346, "code");
            builder.AddAttribute(347, "style", "font-size:var(--fs-sm); color:var(--text-primary);");
            builder.AddContent(348, panel.AccountCode);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n                                ");
            builder.OpenElement(350, "td");
            builder.AddAttribute(351, "data-label", "Status");
            builder.OpenComponent<StatusBadge>(352);
            // StatusBadge takes a nullable SensorStatus through its Sensor parameter, so the panel
            // status is cast to that type before being passed.
            builder.AddComponentParameter(353, "Sensor", (SensorStatus?)panel.Status);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(354, "\n                                ");
            builder.OpenElement(355, "td");
            builder.AddAttribute(356, "data-label", "Last Seen");
            builder.AddAttribute(357, "class", "text-muted x-small");
            builder.OpenElement(358, "time");
            // The last-seen text is formatted against the Clock at render time, so it changes only
            // when the page re-renders.
            builder.AddContent(359, DisplayHelpers.FormatLastSeen(panel.LastSeen, Clock));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(360, "\n                                ");
            builder.OpenElement(361, "td");
            builder.AddAttribute(362, "data-label", "Zones");
            builder.AddAttribute(363, "class", "text-muted small");
            // This column counts the panel's own Zones collection, not the place's zones shown on
            // the Zones tab.
            builder.AddContent(364, panel.Zones.Count);
            builder.CloseElement();
            builder.AddMarkupContent(365, "\n                                ");
            builder.OpenElement(366, "td");
            builder.AddAttribute(367, "style", "text-align:right;");
            if (canEdit)
            {
                builder.OpenElement(368, "div");
                builder.AddAttribute(369, "class", "d-flex gap-1 justify-content-end");
                builder.OpenComponent<IconButton>(370);
                builder.AddComponentParameter(371, "Icon", "bi-pencil");
                builder.AddComponentParameter(372, "Label", "Edit panel " + panel.Name);
                builder.AddComponentParameter(373, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEditPanelModal(panel)));
                builder.CloseComponent();
                builder.AddMarkupContent(374, "\n                                            ");
                builder.OpenComponent<IconButton>(375);
                builder.AddComponentParameter(376, "Icon", "bi-trash");
                builder.AddComponentParameter(377, "Label", "Delete panel " + panel.Name);
                builder.AddComponentParameter(378, "Danger", true);
                builder.AddComponentParameter(379, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeletePanel(panel)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Edit form for the place name and description, bound to editSiteName and editSiteDescription.
    /// The name error appears only after showSiteValidation is set, so an empty field is not
    /// flagged before the first save attempt.
    /// </summary>
    private void BuildSiteEditModal(RenderTreeBuilder builder)
    {
        var siteNameInvalid = showSiteValidation && string.IsNullOrWhiteSpace(editSiteName);
        builder.OpenComponent<Modal>(388);
        builder.AddComponentParameter(389, "Title", "Edit Place");
        builder.AddComponentParameter(390, "OnClose", EventCallback.Factory.Create(this, CloseSiteEditModal));
        builder.AddAttribute(391, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(392, "div");
            content.AddAttribute(393, "class", "mb-3");
            content.AddMarkupContent(394, "<label class=\"field-label\" for=\"site-edit-name\">Place Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n            ");
            content.OpenElement(395, "input");
            content.AddAttribute(396, "id", "site-edit-name");
            content.AddAttribute(397, "class", "field-input");
            content.AddAttribute(398, "placeholder", "e.g. Headquarters");
            content.AddAttribute(399, "required");
            content.AddAttribute(400, "aria-required", "true");
            // Null values make Blazor drop aria-invalid and aria-describedby. They are therefore
            // present only while the error element with the matching id is rendered.
            content.AddAttribute(401, "aria-invalid", siteNameInvalid ? "true" : null);
            content.AddAttribute(402, "aria-describedby", siteNameInvalid ? "site-edit-name-error" : null);
            // The value attribute, an oninput binder and SetUpdatesAttributeName together form a
            // two-way binding that writes editSiteName on every keystroke. The binder's last
            // argument is the current value.
            content.AddAttribute(403, "value", BindConverter.FormatValue(editSiteName));
            content.AddAttribute(404, "oninput", EventCallback.Factory.CreateBinder(this, value => editSiteName = value, editSiteName));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            if (siteNameInvalid)
            {
                content.AddMarkupContent(405, "<div class=\"field-error\" id=\"site-edit-name-error\" role=\"alert\">Place name is required.</div>");
            }
            content.CloseElement();
            content.AddMarkupContent(406, "\n        ");
            content.OpenElement(407, "div");
            content.AddAttribute(408, "class", "mb-4");
            content.AddMarkupContent(409, "<label class=\"field-label\" for=\"site-edit-description\">Description <span class=\"text-muted\">(optional)</span></label>\n            ");
            content.OpenElement(410, "textarea");
            content.AddAttribute(411, "id", "site-edit-description");
            content.AddAttribute(412, "class", "field-input");
            content.AddAttribute(413, "rows", "3");
            content.AddAttribute(414, "placeholder", "Brief description of this place");
            content.AddAttribute(415, "value", BindConverter.FormatValue(editSiteDescription));
            content.AddAttribute(416, "oninput", EventCallback.Factory.CreateBinder(this, value => editSiteDescription = value, editSiteDescription));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
            // siteEditError holds the message from a failed save. It shows above the footer with
            // role alert, so screen readers announce it.
            if (!string.IsNullOrEmpty(siteEditError))
            {
                content.OpenElement(417, "div");
                content.AddAttribute(418, "class", "field-error mb-3");
                content.AddAttribute(419, "role", "alert");
                content.AddContent(420, siteEditError);
                content.CloseElement();
            }
            content.OpenElement(421, "div");
            content.AddAttribute(422, "class", "modal-footer");
            content.OpenElement(423, "button");
            content.AddAttribute(424, "type", "button");
            content.AddAttribute(425, "class", "btn-ghost");
            // Cancel and the modal's OnClose both call CloseSiteEditModal, so every way out of the
            // form runs the same handler.
            content.AddAttribute(426, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSiteEditModal));
            content.AddContent(427, "Cancel");
            content.CloseElement();
            content.AddMarkupContent(428, "\n            ");
            content.OpenElement(429, "button");
            content.AddAttribute(430, "type", "button");
            content.AddAttribute(431, "class", "btn-accent");
            content.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSiteEdit));
            content.AddContent(433, "Save Changes");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One modal serves adding sensors, adding outputs and editing either, with noun switching the
    /// wording between Sensor and Output. New sensors take two steps: a category grid while
    /// sModalStep is 1, then the detail form. Backdrop clicks do not close the modal, so a stray
    /// click does not throw away entered details.
    /// </summary>
    private void BuildSensorModal(RenderTreeBuilder builder)
    {
        var noun = sOutputMode ? "Output" : "Sensor";
        // Title precedence: editing (Id above 0) wins, then output mode, then the step. A new
        // sensor at step 2 reads Add Sensor — followed by its category name. That case
        // dereferences sCategory, so step 2 of a new sensor needs a category set.
        var stepTitle = editSensor?.Id > 0 ? "Edit " + noun
                      : sOutputMode ? "Add Output"
                      : sModalStep == 1 ? "Add Sensor — Choose Category"
                      : "Add Sensor — " + SensorMeta.GetCategoryName(sCategory!.Value);
        var sensorNameInvalid = showValidation && string.IsNullOrWhiteSpace(sName);
        builder.OpenComponent<Modal>(434);
        builder.AddComponentParameter(435, "Title", stepTitle);
        builder.AddComponentParameter(436, "OnClose", EventCallback.Factory.Create(this, CloseSensorModal));
        builder.AddComponentParameter(437, "MaxWidth", "520px");
        builder.AddComponentParameter(438, "CloseOnBackdrop", false);
        builder.AddAttribute(439, "ChildContent", (RenderFragment)(content =>
        {
            // Step 1 renders only the category buttons and a Cancel, then returns. Each button
            // passes its own cat, captured per iteration, to SelectCategory.
            if (sModalStep == 1)
            {
                content.OpenElement(440, "div");
                content.AddAttribute(441, "class", "row g-2");
                foreach (var cat in SensorMeta.AllCategories)
                {
                    content.OpenElement(442, "div");
                    content.AddAttribute(443, "class", "col-4");
                    content.OpenElement(444, "button");
                    content.AddAttribute(445, "type", "button");
                    content.AddAttribute(446, "class", "cat-btn");
                    content.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(cat)));
                    content.OpenElement(448, "i");
                    content.AddAttribute(449, "class", "bi " + SensorMeta.GetCategoryIcon(cat));
                    content.AddAttribute(450, "aria-hidden", "true");
                    content.CloseElement();
                    content.AddMarkupContent(451, "\n                            ");
                    content.OpenElement(452, "span");
                    content.AddContent(453, SensorMeta.GetCategoryName(cat));
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(454, "\n            ");
                content.OpenElement(455, "div");
                content.AddAttribute(456, "class", "modal-footer");
                content.OpenElement(457, "button");
                content.AddAttribute(458, "type", "button");
                content.AddAttribute(459, "class", "btn-ghost");
                content.AddAttribute(460, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSensorModal));
                content.AddContent(461, "Cancel");
                content.CloseElement();
                content.CloseElement();
                return;
            }

            content.OpenElement(462, "div");
            content.AddAttribute(463, "class", "mb-3");
            content.AddMarkupContent(464, "<label class=\"field-label\" for=\"sensor-type\">Type</label>\n                ");
            content.OpenElement(465, "select");
            content.AddAttribute(466, "id", "sensor-type");
            content.AddAttribute(467, "class", "field-input");
            // The type select binds sType through a SensorType binder. Its options come from
            // ModalTypes, with display names from SensorMeta.GetName.
            content.AddAttribute(468, "value", BindConverter.FormatValue<SensorType>(sType));
            content.AddAttribute(469, "onchange", EventCallback.Factory.CreateBinder<SensorType>(this, value => sType = value, sType));
            content.SetUpdatesAttributeName("value");
            foreach (var type in ModalTypes)
            {
                content.OpenElement(470, "option");
                content.AddAttribute(471, "value", type);
                content.AddContent(472, SensorMeta.GetName(type));
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(473, "\n            ");

            content.OpenElement(474, "div");
            content.AddAttribute(475, "class", "mb-3");
            content.OpenElement(476, "label");
            content.AddAttribute(477, "class", "field-label");
            content.AddAttribute(478, "for", "sensor-name");
            content.AddContent(479, noun);
            content.AddContent(480, " Name ");
            content.AddMarkupContent(481, "<span class=\"text-accent\" aria-hidden=\"true\">*</span>");
            content.CloseElement();
            content.AddMarkupContent(482, "\n                ");
            content.OpenElement(483, "input");
            content.AddAttribute(484, "id", "sensor-name");
            content.AddAttribute(485, "class", "field-input");
            // The placeholder follows the mode. The required marker and the error reuse noun, so
            // in output mode the error reads Output name is required.
            content.AddAttribute(486, "placeholder", sOutputMode ? "e.g. Front gate relay" : "e.g. Main Entrance PIR");
            content.AddAttribute(487, "required");
            content.AddAttribute(488, "aria-required", "true");
            content.AddAttribute(489, "aria-invalid", sensorNameInvalid ? "true" : null);
            content.AddAttribute(490, "aria-describedby", sensorNameInvalid ? "sensor-name-error" : null);
            content.AddAttribute(491, "value", BindConverter.FormatValue(sName));
            content.AddAttribute(492, "oninput", EventCallback.Factory.CreateBinder(this, value => sName = value, sName));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            if (sensorNameInvalid)
            {
                content.OpenElement(493, "div");
                content.AddAttribute(494, "class", "field-error");
                content.AddAttribute(495, "id", "sensor-name-error");
                content.AddAttribute(496, "role", "alert");
                content.AddContent(497, noun);
                content.AddContent(498, " name is required.");
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(499, "\n            ");

            content.OpenElement(500, "div");
            content.AddAttribute(501, "class", "mb-3");
            content.AddMarkupContent(502, "<label class=\"field-label\" for=\"sensor-description\">Description <span class=\"text-muted\">(optional)</span></label>\n                ");
            content.OpenElement(503, "textarea");
            content.AddAttribute(504, "id", "sensor-description");
            content.AddAttribute(505, "class", "field-input");
            content.AddAttribute(506, "rows", "2");
            content.AddAttribute(507, "placeholder", "Brief description of this sensor");
            content.AddAttribute(508, "value", BindConverter.FormatValue(sDescription));
            content.AddAttribute(509, "oninput", EventCallback.Factory.CreateBinder(this, value => sDescription = value, sDescription));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();

            // The zone picker appears only when the place has loaded zones. Value 0 is the None
            // option, so an sZoneId of 0 stands for no zone.
            if (zones.Count > 0)
            {
                content.OpenElement(510, "div");
                content.AddAttribute(511, "class", "mb-3");
                content.AddMarkupContent(512, "<label class=\"field-label\" for=\"sensor-zone\">Zone <span class=\"text-muted\">(optional)</span></label>\n                    ");
                content.OpenElement(513, "select");
                content.AddAttribute(514, "id", "sensor-zone");
                content.AddAttribute(515, "class", "field-input");
                content.AddAttribute(516, "value", BindConverter.FormatValue(sZoneId));
                content.AddAttribute(517, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => sZoneId = value, sZoneId));
                content.SetUpdatesAttributeName("value");
                content.OpenElement(518, "option");
                content.AddAttribute(519, "value", "0");
                content.AddMarkupContent(520, "— None —");
                content.CloseElement();
                foreach (var (z, depth) in ZoneService.Flatten(zones, false))
                {
                    content.OpenElement(521, "option");
                    content.AddAttribute(522, "value", z.Id);
                    // Nesting is shown with three non-breaking spaces per depth level, so depth 2
                    // gives six. Ordinary spaces would collapse in option text.
                    content.AddContent(523, new string('\u00A0', depth * 3));
                    content.AddContent(524, z.Name);
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }

            // The transport choice shows only in output mode while creating: editSensor is null or
            // has an Id of 0 or less. When editing an existing output, these fields are not
            // rendered.
            if (sOutputMode && (editSensor == null || editSensor.Id <= 0))
            {
                content.OpenElement(525, "div");
                content.AddAttribute(526, "class", "mb-3");
                content.AddMarkupContent(527, "<label class=\"field-label\" for=\"output-transport\">Controlled through</label>\n                    ");
                content.OpenElement(528, "select");
                content.AddAttribute(529, "id", "output-transport");
                content.AddAttribute(530, "class", "field-input");
                // SHttpChoice is bound as the string mqtt or http. sHttp is read just after to
                // decide whether the help text and the HTTP fields follow.
                content.AddAttribute(531, "value", BindConverter.FormatValue(SHttpChoice));
                content.AddAttribute(532, "onchange", EventCallback.Factory.CreateBinder(this, value => SHttpChoice = value, SHttpChoice));
                content.SetUpdatesAttributeName("value");
                content.OpenElement(533, "option");
                content.AddAttribute(534, "value", "mqtt");
                content.AddContent(535, "MQTT (the device connects to Cyrerix)");
                content.CloseElement();
                content.AddMarkupContent(536, "\n                        ");
                content.OpenElement(537, "option");
                content.AddAttribute(538, "value", "http");
                content.AddContent(539, "HTTP (Cyrerix calls the device's address)");
                content.CloseElement();
                content.CloseElement();
                if (sHttp)
                {
                    content.AddMarkupContent(540, "<div class=\"field-help\">The next page has the headers, the status address and the rest. Zigbee devices are added on the <a href=\"/devices\">Devices</a> page.</div>");
                }
                content.CloseElement();

                if (sHttp)
                {
                    content.OpenElement(541, "div");
                    content.AddAttribute(542, "class", "mb-3");
                    content.AddMarkupContent(543, "<label class=\"field-label\" for=\"output-preset\">Start from</label>\n                        ");
                    content.OpenElement(544, "select");
                    content.AddAttribute(545, "id", "output-preset");
                    content.AddAttribute(546, "class", "field-input");
                    // The preset select has no bound value. The option whose key equals
                    // sHttpPreset is marked selected, and a change goes straight to
                    // ChooseHttpPreset as the raw event. The first option has an empty value and
                    // stands for a plain address.
                    content.AddAttribute(547, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseHttpPreset));
                    content.OpenElement(548, "option");
                    content.AddAttribute(549, "value");
                    content.AddMarkupContent(550, "A plain address…");
                    content.CloseElement();
                    // Presets with an empty Types list apply to every type. Others are offered
                    // only when they list the current sType, so changing the type can change this
                    // list.
                    foreach (var preset in HttpOutputPresets.All.Where(p => p.Types.Length == 0 || p.Types.Contains(sType)))
                    {
                        content.OpenElement(551, "option");
                        content.AddAttribute(552, "value", preset.Key);
                        content.AddAttribute(553, "selected", preset.Key == sHttpPreset);
                        content.AddContent(554, preset.Name);
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(555, "\n                    ");
                    content.OpenElement(556, "div");
                    content.AddAttribute(557, "class", "mb-3");
                    content.AddMarkupContent(558, "<label class=\"field-label\" for=\"output-url\">Address to call <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n                        ");
                    content.OpenElement(559, "input");
                    content.AddAttribute(560, "id", "output-url");
                    content.AddAttribute(561, "class", "field-input");
                    content.AddAttribute(562, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
                    content.AddAttribute(563, "placeholder", "http://192.168.1.50/relay/0?turn={{command}}");
                    content.AddAttribute(564, "autocomplete", "off");
                    content.AddAttribute(565, "required");
                    content.AddAttribute(566, "aria-required", "true");
                    // The address to call is bound to sHttpUrl on every keystroke. autocomplete
                    // off keeps the browser from offering saved entries.
                    content.AddAttribute(567, "value", BindConverter.FormatValue(sHttpUrl));
                    content.AddAttribute(568, "oninput", EventCallback.Factory.CreateBinder(this, value => sHttpUrl = value, sHttpUrl));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();
                    content.CloseElement();
                }
            }

            content.OpenElement(569, "div");
            content.AddAttribute(570, "class", "mb-4");
            content.AddAttribute(571, "style", "border-top:1px solid var(--border); padding-top:1rem;");
            content.OpenElement(572, "div");
            content.AddAttribute(573, "class", "d-flex align-items-center gap-2 mb-2");
            content.OpenElement(574, "label");
            content.AddAttribute(575, "class", "toggle-switch");
            content.AddAttribute(576, "for", "sensor-monitor-uptime");
            content.OpenElement(577, "input");
            content.AddAttribute(578, "type", "checkbox");
            content.AddAttribute(579, "id", "sensor-monitor-uptime");
            // The uptime toggle binds sMonitorUptime through the checked attribute rather than
            // value, as checkbox binding requires.
            content.AddAttribute(580, "checked", BindConverter.FormatValue(sMonitorUptime));
            content.AddAttribute(581, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => sMonitorUptime = value, sMonitorUptime));
            content.SetUpdatesAttributeName("checked");
            content.CloseElement();
            content.AddMarkupContent(582, "\n                        <span class=\"toggle-track\"></span>");
            content.CloseElement();
            content.AddMarkupContent(583, "\n                    ");
            content.AddMarkupContent(584, "<label class=\"field-label mb-0\" for=\"sensor-monitor-uptime\">Monitor uptime</label>");
            content.CloseElement();
            // The threshold input shows only while monitoring is on. Turning the toggle off hides
            // the input but leaves sUptimeThresholdMinutes unchanged.
            if (sMonitorUptime)
            {
                content.OpenElement(585, "div");
                content.AddAttribute(586, "class", "d-flex align-items-center gap-2 mt-2");
                content.AddAttribute(587, "style", "padding-left:1.5rem;");
                content.AddMarkupContent(588, "<label class=\"text-muted small mb-0\" for=\"sensor-uptime-threshold\" style=\"flex-shrink:0;\">Set offline after</label>\n                        ");
                content.OpenElement(589, "input");
                content.AddAttribute(590, "type", "number");
                content.AddAttribute(591, "inputmode", "numeric");
                content.AddAttribute(592, "id", "sensor-uptime-threshold");
                content.AddAttribute(593, "class", "field-input");
                content.AddAttribute(594, "style", "width:80px; text-align:center;");
                // min and max bound the number input at 1 to 1440 minutes, that is one minute to
                // 24 hours. The value is formatted and parsed with the invariant culture.
                content.AddAttribute(595, "min", "1");
                content.AddAttribute(596, "max", "1440");
                content.AddAttribute(597, "aria-describedby", "sensor-uptime-threshold-help");
                content.AddAttribute(598, "value", BindConverter.FormatValue(sUptimeThresholdMinutes, CultureInfo.InvariantCulture));
                content.AddAttribute(599, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => sUptimeThresholdMinutes = value, sUptimeThresholdMinutes, CultureInfo.InvariantCulture));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.AddMarkupContent(600, "\n                        ");
                content.AddMarkupContent(601, "<span class=\"text-muted small\" id=\"sensor-uptime-threshold-help\" style=\"flex-shrink:0;\">minutes without events</span>");
                content.CloseElement();
            }
            content.CloseElement();

            if (!string.IsNullOrEmpty(sensorError))
            {
                content.OpenElement(602, "div");
                content.AddAttribute(603, "class", "field-error mb-3");
                content.AddAttribute(604, "role", "alert");
                content.AddContent(605, sensorError);
                content.CloseElement();
            }

            content.OpenElement(606, "div");
            content.AddAttribute(607, "class", "modal-footer");
            // The Back button shows only when not in output mode, since outputs skip the category
            // step. It only sets sModalStep back to 1; the fields entered so far stay in their
            // bound fields.
            if (!sOutputMode)
            {
                content.OpenElement(608, "button");
                content.AddAttribute(609, "type", "button");
                content.AddAttribute(610, "class", "btn-ghost me-auto");
                content.AddAttribute(611, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { sModalStep = 1; }));
                content.AddMarkupContent(612, "<i class=\"bi bi-arrow-left me-1\" aria-hidden=\"true\"></i>Back\n                    ");
                content.CloseElement();
            }
            content.OpenElement(613, "button");
            content.AddAttribute(614, "type", "button");
            content.AddAttribute(615, "class", "btn-ghost");
            content.AddAttribute(616, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSensorModal));
            content.AddContent(617, "Cancel");
            content.CloseElement();
            content.AddMarkupContent(618, "\n                ");
            content.OpenElement(619, "button");
            content.AddAttribute(620, "type", "button");
            content.AddAttribute(621, "class", "btn-accent");
            content.AddAttribute(622, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSensor));
            // The save button reads Save Changes for an existing item, otherwise Add Sensor or Add
            // Output. SaveSensor handles both cases.
            content.AddContent(623, editSensor?.Id > 0 ? "Save Changes" : "Add " + noun);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Add-only zone form bound to zName, zParentId and zDescription. The name error shows only
    /// after showZoneValidation is set.
    /// </summary>
    private void BuildZoneModal(RenderTreeBuilder builder)
    {
        var zoneNameInvalid = showZoneValidation && string.IsNullOrWhiteSpace(zName);
        builder.OpenComponent<Modal>(624);
        builder.AddComponentParameter(625, "Title", "Add Zone");
        builder.AddComponentParameter(626, "OnClose", EventCallback.Factory.Create(this, CloseZoneModal));
        builder.AddAttribute(627, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(628, "div");
            content.AddAttribute(629, "class", "mb-3");
            content.AddMarkupContent(630, "<label class=\"field-label\" for=\"zone-new-name\">Zone Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n            ");
            content.OpenElement(631, "input");
            content.AddAttribute(632, "id", "zone-new-name");
            content.AddAttribute(633, "class", "field-input");
            // The browser caps the name at ZoneService.MaxNameLength, and the description below at
            // MaxDescriptionLength.
            content.AddAttribute(634, "maxlength", ZoneService.MaxNameLength);
            content.AddAttribute(635, "placeholder", "e.g. Ground floor");
            content.AddAttribute(636, "required");
            content.AddAttribute(637, "aria-required", "true");
            content.AddAttribute(638, "aria-invalid", zoneNameInvalid ? "true" : null);
            content.AddAttribute(639, "aria-describedby", zoneNameInvalid ? "zone-new-name-error" : null);
            content.AddAttribute(640, "value", BindConverter.FormatValue(zName));
            content.AddAttribute(641, "oninput", EventCallback.Factory.CreateBinder(this, value => zName = value, zName));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            if (zoneNameInvalid)
            {
                content.AddMarkupContent(642, "<div class=\"field-error\" id=\"zone-new-name-error\" role=\"alert\">Zone name is required.</div>");
            }
            content.CloseElement();
            content.AddMarkupContent(643, "\n        ");
            content.OpenElement(644, "div");
            content.AddAttribute(645, "class", "mb-3");
            content.AddMarkupContent(646, "<label class=\"field-label\" for=\"zone-new-parent\">Inside zone <span class=\"text-muted\">(optional)</span></label>\n            ");
            content.OpenElement(647, "select");
            content.AddAttribute(648, "id", "zone-new-parent");
            content.AddAttribute(649, "class", "field-input");
            // A parent of 0 means top level. The options list every loaded zone, indented by depth
            // as in the sensor modal.
            content.AddAttribute(650, "value", BindConverter.FormatValue(zParentId));
            content.AddAttribute(651, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => zParentId = value, zParentId));
            content.SetUpdatesAttributeName("value");
            content.OpenElement(652, "option");
            content.AddAttribute(653, "value", "0");
            content.AddMarkupContent(654, "— None (top level) —");
            content.CloseElement();
            foreach (var (z, depth) in ZoneService.Flatten(zones, false))
            {
                content.OpenElement(655, "option");
                content.AddAttribute(656, "value", z.Id);
                content.AddContent(657, new string('\u00A0', depth * 3));
                content.AddContent(658, z.Name);
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(659, "\n        ");
            content.OpenElement(660, "div");
            content.AddAttribute(661, "class", "mb-4");
            content.AddMarkupContent(662, "<label class=\"field-label\" for=\"zone-new-description\">Description <span class=\"text-muted\">(optional)</span></label>\n            ");
            content.OpenElement(663, "textarea");
            content.AddAttribute(664, "id", "zone-new-description");
            content.AddAttribute(665, "class", "field-input");
            content.AddAttribute(666, "rows", "2");
            content.AddAttribute(667, "maxlength", ZoneService.MaxDescriptionLength);
            content.AddAttribute(668, "value", BindConverter.FormatValue(zDescription));
            content.AddAttribute(669, "oninput", EventCallback.Factory.CreateBinder(this, value => zDescription = value, zDescription));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(670, "\n        ");
            content.AddMarkupContent(671, "<p class=\"text-muted x-small\">You can outline the zone on a map on its own page afterwards.</p>");
            if (!string.IsNullOrEmpty(zoneError))
            {
                content.OpenElement(672, "div");
                content.AddAttribute(673, "class", "field-error mb-3");
                content.AddAttribute(674, "role", "alert");
                content.AddContent(675, zoneError);
                content.CloseElement();
            }
            content.OpenElement(676, "div");
            content.AddAttribute(677, "class", "modal-footer");
            content.OpenElement(678, "button");
            content.AddAttribute(679, "type", "button");
            content.AddAttribute(680, "class", "btn-ghost");
            content.AddAttribute(681, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseZoneModal));
            content.AddContent(682, "Cancel");
            content.CloseElement();
            content.AddMarkupContent(683, "\n            ");
            content.OpenElement(684, "button");
            content.AddAttribute(685, "type", "button");
            content.AddAttribute(686, "class", "btn-accent");
            content.AddAttribute(687, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveZone));
            content.AddContent(688, "Add Zone");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildDeleteSensorDialog(RenderTreeBuilder builder)
    {
        // Whether the target is an output is decided from its Type through OutputCatalog. That
        // choice changes only the title and whether the body says history or readings.
        var deletingOutput = OutputCatalog.IsOutput(deleteSensorTarget!.Type);
        builder.OpenComponent<ConfirmDialog>(689);
        builder.AddComponentParameter(690, "Title", deletingOutput ? "Delete output?" : "Delete sensor?");
        builder.AddComponentParameter(691, "ConfirmText", "Delete");
        builder.AddComponentParameter(692, "OnConfirm", EventCallback.Factory.Create(this, DoDeleteSensor));
        // Cancel only clears the target. With it null, BuildRenderTree stops rendering this
        // dialog.
        builder.AddComponentParameter(693, "OnCancel", EventCallback.Factory.Create(this, () => { deleteSensorTarget = null; }));
        builder.AddAttribute(694, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(695, "\n        This permanently deletes ");
            content.OpenElement(696, "strong");
            // The body reads deleteSensorTarget when the fragment renders, so it always names the
            // current target.
            content.AddContent(697, deleteSensorTarget!.Name);
            content.CloseElement();
            content.AddContent(698, " and its ");
            content.AddContent(699, deletingOutput ? "history" : "readings");
            content.AddMarkupContent(700, ".\n    ");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Confirming runs DoDeleteRule, and cancelling clears deleteRuleTarget. The body warns that
    /// the rule's incidents are deleted with it.
    /// </summary>
    private void BuildDeleteRuleDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(701);
        builder.AddComponentParameter(702, "Title", "Delete rule?");
        builder.AddComponentParameter(703, "ConfirmText", "Delete");
        builder.AddComponentParameter(704, "OnConfirm", EventCallback.Factory.Create(this, DoDeleteRule));
        builder.AddComponentParameter(705, "OnCancel", EventCallback.Factory.Create(this, () => { deleteRuleTarget = null; }));
        builder.AddAttribute(706, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(707, "\n        This deletes rule ");
            content.OpenElement(708, "strong");
            content.AddContent(709, deleteRuleTarget!.Name);
            content.CloseElement();
            content.AddMarkupContent(710, " and all its incidents.\n    ");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Add and edit share this form. editingPanel?.Id &gt; 0 is false for a null panel, so a
    /// missing or unsaved panel gets the Add wording in the title and the save button.
    /// </summary>
    private void BuildPanelModal(RenderTreeBuilder builder)
    {
        var panelNameInvalid = showPanelValidation && string.IsNullOrWhiteSpace(pName);
        builder.OpenComponent<Modal>(711);
        builder.AddComponentParameter(712, "Title", editingPanel?.Id > 0 ? "Edit Panel" : "Add Alarm Panel");
        builder.AddComponentParameter(713, "OnClose", EventCallback.Factory.Create(this, ClosePanelModal));
        builder.AddAttribute(714, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(715, "div");
            content.AddAttribute(716, "class", "mb-3");
            content.AddMarkupContent(717, "<label class=\"field-label\" for=\"panel-name\">Panel Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n            ");
            content.OpenElement(718, "input");
            content.AddAttribute(719, "id", "panel-name");
            content.AddAttribute(720, "class", "field-input");
            content.AddAttribute(721, "placeholder", "e.g. Main Office DSC");
            content.AddAttribute(722, "required");
            content.AddAttribute(723, "aria-required", "true");
            content.AddAttribute(724, "aria-invalid", panelNameInvalid ? "true" : null);
            content.AddAttribute(725, "aria-describedby", panelNameInvalid ? "panel-name-error" : null);
            content.AddAttribute(726, "value", BindConverter.FormatValue(pName));
            content.AddAttribute(727, "oninput", EventCallback.Factory.CreateBinder(this, value => pName = value, pName));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            if (panelNameInvalid)
            {
                content.AddMarkupContent(728, "<div class=\"field-error\" id=\"panel-name-error\" role=\"alert\">Name is required.</div>");
            }
            content.CloseElement();
            content.AddMarkupContent(729, "\n        ");
            content.OpenElement(730, "div");
            content.AddAttribute(731, "class", "mb-3");
            // The label names both code formats. maxlength 8 matches the SIA limit it states; the
            // input itself does not check the four hex digits of the Contact ID form.
            content.AddMarkupContent(732, "<label class=\"field-label\" for=\"panel-account-code\">\n                Account Code <span class=\"text-accent\" aria-hidden=\"true\">*</span>\n                <span class=\"text-muted ms-1\" style=\"font-weight:400; font-size:var(--fs-xs);\">SIA ≤ 8 chars · CID = 4 hex digits</span></label>\n            ");
            content.OpenElement(733, "div");
            content.AddAttribute(734, "class", "d-flex gap-1");
            content.OpenElement(735, "input");
            content.AddAttribute(736, "id", "panel-account-code");
            content.AddAttribute(737, "class", "field-input");
            content.AddAttribute(738, "style", "font-family:var(--font-mono);");
            content.AddAttribute(739, "placeholder", "e.g. 1A2B");
            content.AddAttribute(740, "maxlength", "8");
            content.AddAttribute(741, "required");
            content.AddAttribute(742, "aria-required", "true");
            content.AddAttribute(743, "aria-describedby", "panel-account-code-help");
            content.AddAttribute(744, "value", BindConverter.FormatValue(pAccountCode));
            content.AddAttribute(745, "oninput", EventCallback.Factory.CreateBinder(this, value => pAccountCode = value, pAccountCode));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.AddMarkupContent(746, "\n                ");
            content.OpenComponent<IconButton>(747);
            content.AddComponentParameter(748, "Icon", "bi-arrow-clockwise");
            content.AddComponentParameter(749, "Label", "Regenerate account code");
            // Regenerate calls RegeneratePanelAccountCode, and the bound input shows whatever
            // pAccountCode holds on the following render.
            content.AddComponentParameter(750, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegeneratePanelAccountCode));
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(751, "\n            ");
            content.AddMarkupContent(752, "<div class=\"field-help\" id=\"panel-account-code-help\">Auto-generated — compatible with both SIA DC-09 and Contact ID. You can change it to match your panel's programmed account code.</div>");
            content.CloseElement();
            content.AddMarkupContent(753, "\n        ");
            content.OpenElement(754, "div");
            content.AddAttribute(755, "class", "mb-4");
            content.AddMarkupContent(756, "<label class=\"field-label\" for=\"panel-description\">Description <span class=\"text-muted\" style=\"font-weight:400;\">(optional)</span></label>\n            ");
            content.OpenElement(757, "input");
            content.AddAttribute(758, "id", "panel-description");
            content.AddAttribute(759, "class", "field-input");
            content.AddAttribute(760, "placeholder", "e.g. Bosch Solution 2000, main building");
            content.AddAttribute(761, "value", BindConverter.FormatValue(pDescription));
            // The description binds on change rather than on input, so pDescription updates when
            // the field is committed, not on each keystroke.
            content.AddAttribute(762, "onchange", EventCallback.Factory.CreateBinder(this, value => pDescription = value, pDescription));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
            if (!string.IsNullOrEmpty(panelError))
            {
                content.OpenElement(763, "div");
                content.AddAttribute(764, "class", "field-error mb-3");
                content.AddAttribute(765, "role", "alert");
                content.AddContent(766, panelError);
                content.CloseElement();
            }
            content.OpenElement(767, "div");
            content.AddAttribute(768, "class", "modal-footer");
            content.OpenElement(769, "button");
            content.AddAttribute(770, "type", "button");
            content.AddAttribute(771, "class", "btn-ghost");
            content.AddAttribute(772, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanelModal));
            content.AddContent(773, "Cancel");
            content.CloseElement();
            content.AddMarkupContent(774, "\n            ");
            content.OpenElement(775, "button");
            content.AddAttribute(776, "type", "button");
            content.AddAttribute(777, "class", "btn-accent");
            content.AddAttribute(778, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePanel));
            content.AddContent(779, editingPanel?.Id > 0 ? "Save Changes" : "Add Panel");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildDeletePanelDialog(RenderTreeBuilder builder)
    {
        // Confirming runs DoDeletePanel, and cancelling clears deletePanelTarget, which removes
        // the dialog on the next render.
        builder.OpenComponent<ConfirmDialog>(780);
        builder.AddComponentParameter(781, "Title", "Delete panel?");
        builder.AddComponentParameter(782, "ConfirmText", "Delete");
        builder.AddComponentParameter(783, "OnConfirm", EventCallback.Factory.Create(this, DoDeletePanel));
        builder.AddComponentParameter(784, "OnCancel", EventCallback.Factory.Create(this, () => { deletePanelTarget = null; }));
        builder.AddAttribute(785, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(786, "\n        This permanently deletes ");
            content.OpenElement(787, "strong");
            content.AddContent(788, deletePanelTarget!.Name);
            content.CloseElement();
            content.AddMarkupContent(789, " and all its zones and alarm states.\n    ");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Full-screen viewer for _playbackImages at _playbackIndex. It shows a caption, frame controls
    /// and a detection toggle when the frames have detections. _playbackIndex must lie inside the
    /// list, since it is used as an index with no check.
    /// </summary>
    private void BuildPlayback(RenderTreeBuilder builder)
    {
        var playbackImage = _playbackImages[_playbackIndex];
        // With one frame, isFirst and isLast are both true, so all four step buttons are disabled.
        // With five frames at index 4, only Oldest and Previous are enabled.
        bool isFirst = _playbackIndex == 0;
        bool isLast = _playbackIndex == _playbackImages.Count - 1;

        builder.OpenElement(790, "div");
        builder.AddAttribute(791, "class", "modal-overlay");
        // A click on the dark overlay closes playback. The dialog below stops click propagation,
        // so clicks on the image or controls do not reach this handler. Escape is also handled
        // here on keydown.
        builder.AddAttribute(792, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePlayback));
        builder.AddAttribute(793, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => { if (e.Key == "Escape") ClosePlayback(); }));
        builder.OpenElement(794, "div");
        builder.AddAttribute(795, "role", "dialog");
        builder.AddAttribute(796, "aria-modal", "true");
        builder.AddAttribute(797, "aria-label", "Camera playback");
        builder.AddAttribute(798, "tabindex", "-1");
        builder.AddEventStopPropagationAttribute(799, "onclick", true);
        builder.AddAttribute(800, "style", "display:flex; flex-direction:column; align-items:center; gap:1rem; max-width:95vw;");

        builder.OpenElement(801, "div");
        builder.AddAttribute(802, "style", "position:relative; display:inline-block;");
        builder.OpenComponent<CameraSnapshot>(803);
        // CameraSnapshot loads the image by id along with its detections. OnDetections stores what
        // it reports in _playbackDetections, which the caption reads. ShowDetections follows the
        // box toggle.
        builder.AddComponentParameter(804, "ImageId", (int?)playbackImage.Id);
        builder.AddComponentParameter(805, "LoadDetections", true);
        builder.AddComponentParameter(806, "ShowDetections", _playbackShowBoxes);
        builder.AddComponentParameter(807, "OnDetections", EventCallback.Factory.Create<StoredDetections>(this, (StoredDetections d) => { _playbackDetections = d; }));
        builder.AddComponentParameter(808, "Style", "max-width:90vw; max-height:72vh; object-fit:contain; display:block; border-radius:8px;");
        builder.CloseComponent();
        builder.AddMarkupContent(809, "\n                ");
        builder.OpenElement(810, "div");
        builder.AddAttribute(811, "style", "position:absolute; bottom:0; left:0; right:0; background:var(--media-scrim); color:var(--media-text); padding:0.35rem 0.75rem; border-radius:0 0 8px 8px; font-size:var(--fs-sm); display:flex; flex-wrap:wrap; gap:0.25rem 1rem; justify-content:space-between; align-items:center;");
        builder.OpenElement(812, "span");
        builder.AddMarkupContent(813, "<i class=\"bi bi-clock me-1\" aria-hidden=\"true\"></i>");
        builder.OpenElement(814, "time");
        builder.AddContent(815, DisplayHelpers.Timestamp(playbackImage.Timestamp, Clock));
        builder.CloseElement();
        builder.CloseElement();
        // The detection summary appears only after detections have been reported. An empty item
        // list reads No objects detected; otherwise DetectionDisplay.Summary builds the text.
        if (_playbackDetections is { } detections)
        {
            builder.OpenElement(816, "span");
            builder.AddMarkupContent(817, "<i class=\"bi bi-bounding-box me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(818, detections.Items.Count == 0 ? "No objects detected" : DetectionDisplay.Summary(detections.Items));
            builder.CloseElement();
        }
        // The frame counter is one-based, so index 0 of 5 images reads Frame 1 of 5. aria-live
        // polite lets screen readers announce it as frames change.
        builder.OpenElement(819, "span");
        builder.AddAttribute(820, "aria-live", "polite");
        builder.AddContent(821, "Frame ");
        builder.AddContent(822, _playbackIndex + 1);
        builder.AddContent(823, " of ");
        builder.AddContent(824, _playbackImages.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(825, "\n\n            ");

        builder.OpenElement(826, "div");
        builder.AddAttribute(827, "style", "display:flex; align-items:center; gap:0.5rem; background:rgba(0,0,0,0.75); padding:0.5rem 1.25rem; border-radius:999px;");

        builder.OpenComponent<IconButton>(828);
        builder.AddComponentParameter(829, "Icon", "bi-skip-start-fill");
        builder.AddComponentParameter(830, "Label", "Oldest frame");
        builder.AddComponentParameter(831, "Plain", true);
        builder.AddComponentParameter(832, "Disabled", isFirst);
        // Oldest calls StopPlayback and then sets the index to 0. Latest does the same with the
        // last index.
        builder.AddComponentParameter(833, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { StopPlayback(); _playbackIndex = 0; }));
        builder.AddComponentParameter(834, "style", "color:#fff; font-size:1.1rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(835, "\n                ");

        builder.OpenComponent<IconButton>(836);
        builder.AddComponentParameter(837, "Icon", "bi-skip-backward-fill");
        builder.AddComponentParameter(838, "Label", "Previous frame");
        builder.AddComponentParameter(839, "Plain", true);
        builder.AddComponentParameter(840, "Disabled", isFirst);
        // Previous and Next go through GoBack and GoForward. Their buttons are disabled at the
        // matching end, with the same isFirst and isLast flags as Oldest and Latest.
        builder.AddComponentParameter(841, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddComponentParameter(842, "style", "color:#fff; font-size:1.1rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(843, "\n                ");

        builder.OpenComponent<IconButton>(844);
        // The icon, label and Pressed state all follow _isPlaying. The one button therefore shows
        // and announces Play or Pause, and TogglePlay switches between them.
        builder.AddComponentParameter(845, "Icon", _isPlaying ? "bi-pause-fill" : "bi-play-fill");
        builder.AddComponentParameter(846, "Label", _isPlaying ? "Pause" : "Play");
        builder.AddComponentParameter(847, "Plain", true);
        builder.AddComponentParameter(848, "Pressed", (bool?)_isPlaying);
        builder.AddComponentParameter(849, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlay));
        builder.AddComponentParameter(850, "style", "color:#fff; font-size:1.4rem; width:2.5rem; height:2.5rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(851, "\n                ");

        builder.OpenComponent<IconButton>(852);
        builder.AddComponentParameter(853, "Icon", "bi-skip-forward-fill");
        builder.AddComponentParameter(854, "Label", "Next frame");
        builder.AddComponentParameter(855, "Plain", true);
        builder.AddComponentParameter(856, "Disabled", isLast);
        builder.AddComponentParameter(857, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoForward));
        builder.AddComponentParameter(858, "style", "color:#fff; font-size:1.1rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(859, "\n                ");

        builder.OpenComponent<IconButton>(860);
        builder.AddComponentParameter(861, "Icon", "bi-skip-end-fill");
        builder.AddComponentParameter(862, "Label", "Latest frame");
        builder.AddComponentParameter(863, "Plain", true);
        builder.AddComponentParameter(864, "Disabled", isLast);
        builder.AddComponentParameter(865, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { StopPlayback(); _playbackIndex = _playbackImages.Count - 1; }));
        builder.AddComponentParameter(866, "style", "color:#fff; font-size:1.1rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(867, "\n                <div style=\"width:1px; height:1.5rem; background:rgba(255,255,255,0.2); margin:0 0.25rem;\" aria-hidden=\"true\"></div>");

        // The detection toggle shows only when PlaybackHasDetection returns true. Its Pressed and
        // Active both follow _playbackShowBoxes, which is also what CameraSnapshot receives as
        // ShowDetections.
        if (PlaybackHasDetection())
        {
            builder.OpenComponent<IconButton>(868);
            builder.AddComponentParameter(869, "Icon", "bi-bounding-box");
            builder.AddComponentParameter(870, "Label", "Show detections");
            builder.AddComponentParameter(871, "Plain", true);
            builder.AddComponentParameter(872, "Pressed", (bool?)_playbackShowBoxes);
            builder.AddComponentParameter(873, "Active", _playbackShowBoxes);
            builder.AddComponentParameter(874, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlaybackBoxesAsync));
            builder.AddComponentParameter(875, "style", "color:#fff; font-size:1.1rem;");
            builder.CloseComponent();
        }

        // The close button calls ClosePlayback, the same handler as the overlay click and the
        // Escape key.
        builder.OpenComponent<IconButton>(876);
        builder.AddComponentParameter(877, "Icon", "bi-x-lg");
        builder.AddComponentParameter(878, "Label", "Close playback");
        builder.AddComponentParameter(879, "Plain", true);
        builder.AddComponentParameter(880, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePlayback));
        builder.AddComponentParameter(881, "style", "color:#fff; opacity:0.75; font-size:1rem;");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
