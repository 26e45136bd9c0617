/*
 * Renders the signed-in tenant's list of automation rules by building the render tree by hand. The
 * page shows a header, then one of three things: a skeleton table, an empty state, or a toolbar
 * with a filtered and sorted table. A delete confirmation dialog is added on top when a rule is
 * marked for deletion. After the first render, a SectionLoader loads three sections in parallel:
 * the edit-permission check, the rule list and the name/site lookups. Each section sets its own
 * flag (canEdit, loaded, namesLoaded), so each part of the page fills in as soon as its data
 * arrives. Incident changes for this tenant, and reconnects, re-run LoadRules. Toggling or
 * deleting a rule saves through the data service and then patches the in-memory list instead of
 * reloading it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

/// <summary>
/// The nested InteractiveServerRenderMode attribute at the bottom of the class supplies the render
/// mode, so the event callbacks built below run on the server circuit.
/// </summary>
[Authorize]
[Route("/rules")]
[RulesPage.InteractiveServerRenderMode]
public class RulesPage : ComponentBase, IDisposable
{
    [Inject] private Microsoft.Extensions.Logging.ILogger<RulesPage> Log { get; set; } = null!;
    [Inject] private ReconnectNotifier ReconnectNotifier { get; set; } = null!;
    [Inject] private IncidentUpdateService IncidentUpdates { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by each LoadRules result; DoDelete removes single entries from it in
    /// place.
    /// </summary>
    private List<RuleListEntry> entries = [];
    private List<Site> sites = [];
    /// <summary>
    /// Null until the "names" section completes. Summary is only reached when namesLoaded is true,
    /// so it never sees the null value.
    /// </summary>
    private RuleNames names = null!;
    /// <summary>
    /// loaded chooses between the skeleton and the real table, and namesLoaded chooses between a
    /// summary skeleton and summary text. canEdit stays false until the access section resolves, so
    /// edit controls start hidden. isDeleting is passed to the dialog as Busy.
    /// </summary>
    private bool loaded = false, namesLoaded = false, canEdit = false, isDeleting = false;
    /// <summary>
    /// Summary text cached per rule id. It is cleared whenever entries or names are replaced, so
    /// text built from old data is not reused.
    /// </summary>
    private readonly Dictionary<int, string> summaries = [];
    private string search = "";
    private bool siteDropOpen = false, statusDropOpen = false;
    private int? siteFilter = null;   // null = all, 0 = org-wide only, else a specific site
    private bool? statusFilter = null; // null = any, true/false
    /// <summary>
    /// Set from the "tenant_id" claim on first render. It stays 0 until then, and also when the
    /// claim is missing or not an integer.
    /// </summary>
    private int tenantId;
    /// <summary>
    /// While this is non-null, BuildRenderTree adds the delete dialog for this rule.
    /// </summary>
    private Rule? deleteTarget;
    private SectionLoader? sections;
    private LiveRefresh? _live;

    /// <summary>
    /// Sort state for the table; it starts on the "Rule" column, whose key matches the default
    /// branch in SortRules.
    /// </summary>
    private readonly TableSort sort = new("Rule");

    /// <summary>
    /// Shown only when canEdit is true, both in the page header and in the empty state.
    /// </summary>
    private const string NewRuleLink =
        "<a href=\"/rules/new\" class=\"btn-accent\" style=\"text-decoration:none; display:inline-flex; align-items:center; gap:0.4rem;\">"
        + "<i class=\"bi bi-plus-lg\" aria-hidden=\"true\"></i>New rule</a>";

    private const string ChevronIcon =
        "<i class=\"bi bi-chevron-down\" style=\"font-size:var(--fs-xs); opacity:0.6;\" aria-hidden=\"true\"></i>";

    // Sortable columns. The action column is not one of them, so the header
    // renders it as plain text rather than a toggle.
    private static readonly (string Key, string Label)[] Columns =
    [
        ("Rule", "Rule"),
        ("Scope", "Scope"),
        ("Enabled", "Enabled"),
        ("LastFired", "Last fired"),
        ("Incidents", "Incidents"),
    ];

    /// <summary>
    /// Each builder call uses a fixed literal sequence number so the renderer can match nodes
    /// between renders. Each helper keeps its own number range (20s for loading, 30s for empty, 40
    /// to 100s for the toolbar, 110s and up for the table), so changing branches does not confuse
    /// the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Rules — Cyrerix")));
        builder.CloseComponent();

        builder.OpenComponent<Breadcrumb>(3);
        builder.AddComponentParameter(4, "Items", new List<BreadcrumbItem>
        {
            new("Dashboard", "/"),
            new("Rules", null),
        });
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header d-flex align-items-center justify-content-between mb-4 flex-wrap gap-2");
        builder.AddMarkupContent(7, "<div><h1 class=\"page-title mb-0\">Rules</h1>"
            + "<p class=\"text-muted small mb-0 mt-1\">Automate incidents and notifications: when something happens, if conditions hold, then act.</p></div>");
        if (canEdit) builder.AddMarkupContent(8, NewRuleLink);
        builder.CloseElement();

        // The empty state depends on the total number of rules, not the filtered count, so filters
        // are only offered when at least one rule exists. A filter that hides every rule is
        // handled inside RenderTable instead.
        if (!loaded)
        {
            RenderLoading(builder);
        }
        else if (entries.Count == 0)
        {
            RenderEmpty(builder);
        }
        else
        {
            RenderToolbar(builder);
            RenderTable(builder);
        }

        // The dialog is added outside the three-way branch, so it can still show after a delete
        // leaves the list empty.
        if (deleteTarget != null) RenderDeleteDialog(builder);
    }

    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "panel p-0 overflow-hidden");
        builder.AddAttribute(22, "aria-busy", "true");
        builder.OpenElement(23, "table");
        builder.AddAttribute(24, "class", "data-table responsive mb-0");
        // The real header is reused so the columns are visible while loading. Six skeleton columns
        // match the five sortable columns plus the action column.
        builder.AddContent(25, TableHead);
        builder.OpenElement(26, "tbody");
        builder.OpenComponent<SkeletonRows>(27);
        builder.AddComponentParameter(28, "Rows", 6);
        builder.AddComponentParameter(29, "Columns", 6);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "panel text-center py-5");
        builder.AddMarkupContent(32, "<i class=\"bi bi-funnel\" aria-hidden=\"true\" style=\"font-size:3rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i>");
        builder.AddMarkupContent(33, "<div class=\"panel-title mb-1\">No rules yet</div>");
        builder.AddMarkupContent(34, "<p class=\"text-muted small mb-3\">Create your first rule to detect events automatically and raise incidents.</p>");
        if (canEdit) builder.AddMarkupContent(35, NewRuleLink);
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "d-flex flex-wrap align-items-center gap-2 mb-3");

        builder.OpenComponent<SearchBox>(42);
        builder.AddComponentParameter(43, "Id", "rule-search");
        builder.AddComponentParameter(44, "Label", "Search rules");
        builder.AddComponentParameter(45, "Placeholder", "Search name or description…");
        builder.AddComponentParameter(46, "Style", "max-width:280px;");
        builder.AddComponentParameter(47, "Value", search);
        // Because the callback targets this component, changing the search text re-renders the
        // page, and Visible is evaluated again with the new text.
        builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { search = value; }));
        builder.CloseComponent();

        // Place filter
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "filter-dropdown");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "button");
        // Any chosen place marks the button active, including the organisation-wide choice (0);
        // only null, meaning all places, leaves it plain.
        builder.AddAttribute(54, "class", "filter-drop-btn " + (siteFilter.HasValue ? "active" : ""));
        builder.AddAttribute(55, "aria-haspopup", "true");
        builder.AddAttribute(56, "aria-expanded", siteDropOpen ? "true" : "false");
        // Opening this dropdown closes the status dropdown, and the status handler does the
        // reverse, so at most one panel is open at a time.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            siteDropOpen = !siteDropOpen;
            statusDropOpen = false;
        }));
        builder.AddMarkupContent(58, "<i class=\"bi bi-building\" aria-hidden=\"true\"></i>");
        // If siteFilter is 5 but sites holds no site with Id 5 (for example, before the lookups
        // finish), the button reads "Place".
        var siteLabel = siteFilter switch
        {
            null => "All places",
            0 => "Organisation-wide",
            var chosen => sites.FirstOrDefault(s => s.Id == chosen)?.Name ?? "Place",
        };
        builder.AddContent(59, siteLabel);
        builder.AddMarkupContent(60, ChevronIcon);
        builder.CloseElement();
        if (siteDropOpen)
        {
            // Clicking the full-area backdrop closes the panel without changing the filter.
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "filter-drop-backdrop");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { siteDropOpen = false; }));
            builder.CloseElement();
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "filter-drop-panel");
            builder.AddAttribute(66, "role", "group");
            builder.AddAttribute(67, "aria-label", "Filter by place");
            FilterItem(builder, "All places", () => { siteFilter = null; siteDropOpen = false; });
            FilterItem(builder, "Organisation-wide only", () => { siteFilter = 0; siteDropOpen = false; });
            foreach (var s in sites)
            {
                // The foreach variable is a fresh variable on each pass, so each button's lambda
                // captures and sets its own site id.
                FilterItem(builder, s.Name, () => { siteFilter = s.Id; siteDropOpen = false; });
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Status filter
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "filter-dropdown");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "filter-drop-btn " + (statusFilter.HasValue ? "active" : ""));
        builder.AddAttribute(75, "aria-haspopup", "true");
        builder.AddAttribute(76, "aria-expanded", statusDropOpen ? "true" : "false");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            statusDropOpen = !statusDropOpen;
            siteDropOpen = false;
        }));
        builder.AddMarkupContent(78, "<i class=\"bi bi-circle-half\" aria-hidden=\"true\"></i>");
        var statusLabel = statusFilter switch
        {
            null => "Any status",
            true => "Enabled",
            false => "Disabled",
        };
        builder.AddContent(79, statusLabel);
        builder.AddMarkupContent(80, ChevronIcon);
        builder.CloseElement();
        if (statusDropOpen)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "filter-drop-backdrop");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { statusDropOpen = false; }));
            builder.CloseElement();
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "filter-drop-panel");
            builder.AddAttribute(86, "role", "group");
            builder.AddAttribute(87, "aria-label", "Filter by status");
            FilterItem(builder, "Any status", () => { statusFilter = null; statusDropOpen = false; });
            FilterItem(builder, "Enabled", () => { statusFilter = true; statusDropOpen = false; });
            FilterItem(builder, "Disabled", () => { statusFilter = false; statusDropOpen = false; });
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(90, "span");
        builder.AddAttribute(91, "class", "text-muted x-small ms-auto");
        // Shows the filtered count against the total, for example "3 of 12 rules". The plural "s"
        // follows the total: 1 gives "rule", any other count gives "rules".
        builder.AddContent(92, Visible.Count());
        builder.AddContent(93, " of ");
        builder.AddContent(94, entries.Count);
        builder.AddContent(95, " rule");
        builder.AddContent(96, entries.Count == 1 ? "" : "s");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Every call uses the same sequence numbers 100 to 104. The options come from the same code
    /// site, and each one differs only by its label and its select action.
    /// </summary>
    private void FilterItem(RenderTreeBuilder builder, string label, Action select)
    {
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "class", "filter-drop-item rule-palette-item");
        // Wrapping the Action in an EventCallback on this component makes the page re-render after
        // the filter fields change.
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, select));
        builder.AddContent(104, label);
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(112, "table");
        builder.AddAttribute(113, "class", "data-table responsive mb-0");
        builder.AddContent(114, TableHead);
        builder.OpenElement(115, "tbody");
        // SortRules takes the lazy Visible query and returns a list, so the filter runs once for
        // the rows. Visible is enumerated again below for the no-match check.
        foreach (var e in SortRules(sort, Visible))
        {
            RenderRow(builder, e);
        }
        builder.CloseElement();
        builder.CloseElement();
        // The no-match message is placed inside the panel, under the table, when the filters
        // exclude every rule.
        if (!Visible.Any())
        {
            builder.AddMarkupContent(116, "<div class=\"text-muted small text-center py-4\">No rules match the current filters.</div>");
        }
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, RuleListEntry e)
    {
        var rule = e.Rule;
        // The same link is used by the row click, the row keyboard handler, the name anchor and
        // the details link.
        var href = $"/rules/{rule.Id}";

        builder.OpenElement(120, "tr");
        builder.AddAttribute(121, "class", "row-link");
        builder.AddAttribute(122, "tabindex", "0");
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(href)));
        builder.AddAttribute(124, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs k) =>
        {
            // The row can take focus through tabindex 0, so Enter or Space opens the rule just as
            // a click does.
            if (k.Key is "Enter" or " ") Nav.NavigateTo(href);
        }));

        // Rule name and summary
        builder.OpenElement(130, "td");
        builder.AddAttribute(131, "data-label", "Rule");
        builder.OpenElement(132, "a");
        builder.AddAttribute(133, "href", href);
        builder.AddAttribute(134, "style", "font-weight:500; color:var(--text-primary); text-decoration:none; display:block;");
        // Stopping propagation keeps the row's own click handler from also navigating when the
        // anchor itself is clicked.
        builder.AddEventStopPropagationAttribute(135, "onclick", true);
        builder.AddContent(136, rule.Name);
        builder.CloseElement();
        // Summaries need the lookup names, so a skeleton line stands in until that section has
        // loaded.
        if (namesLoaded)
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "x-small text-muted rule-list-summary");
            builder.AddContent(139, Summary(rule));
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<SkeletonBlock>(140);
            builder.AddComponentParameter(141, "Width", "80%");
            builder.AddComponentParameter(142, "Height", "0.8rem");
            builder.AddComponentParameter(143, "Class", "mt-1");
            builder.AddComponentParameter(144, "Announce", false);
            builder.CloseComponent();
        }
        // NeedsAttention comes from the loaded entry, and ToggleEnabled recomputes it locally when
        // the enabled state changes.
        if (e.NeedsAttention)
        {
            builder.AddMarkupContent(145, "<span class=\"status-badge badge-amber mt-1\" title=\"Enabled, but it has no conditions and no actions, so it never does anything.\">"
                + "<i class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></i>Needs attention</span>");
        }
        builder.CloseElement();

        // Scope
        builder.OpenElement(150, "td");
        builder.AddAttribute(151, "data-label", "Scope");
        // A null site name means the rule is not bound to a place, so it is shown as
        // organisation-wide.
        if (e.SiteName != null)
        {
            builder.OpenElement(152, "span");
            builder.AddAttribute(153, "class", "x-small text-muted");
            builder.AddMarkupContent(154, "<i class=\"bi bi-geo-alt me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(155, e.SiteName);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(156, "<span class=\"x-small text-muted\"><i class=\"bi bi-building me-1\" aria-hidden=\"true\"></i>Organisation-wide</span>");
        }
        builder.CloseElement();

        // Enabled
        builder.OpenElement(160, "td");
        builder.AddAttribute(161, "data-label", "Enabled");
        // Clicking the toggle cell must not bubble up to the row and navigate away.
        builder.AddEventStopPropagationAttribute(162, "onclick", true);
        if (canEdit)
        {
            builder.OpenElement(163, "label");
            builder.AddAttribute(164, "class", "toggle-switch");
            builder.AddAttribute(165, "title", rule.IsEnabled ? "Disable" : "Enable");
            builder.OpenElement(166, "input");
            builder.AddAttribute(167, "type", "checkbox");
            builder.AddAttribute(168, "checked", rule.IsEnabled);
            // A checkbox onchange delivers a bool in args.Value, which is passed to ToggleEnabled
            // together with the entry so the row can be updated in place.
            builder.AddAttribute(169, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs args) => ToggleEnabled(e, (bool)args.Value!)));
            builder.AddAttribute(170, "aria-label", rule.Name + " enabled");
            builder.CloseElement();
            builder.AddMarkupContent(171, "<span class=\"toggle-track\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "status-badge " + (rule.IsEnabled ? "badge-green" : "badge-gray"));
            builder.AddContent(174, rule.IsEnabled ? "Enabled" : "Disabled");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Last fired
        builder.OpenElement(180, "td");
        builder.AddAttribute(181, "data-label", "Last fired");
        builder.AddAttribute(182, "class", "text-muted x-small");
        // The datetime attribute uses the round-trip "o" format for machines. The tooltip shows
        // the full timestamp and the visible text shows relative time, both based on the tenant
        // clock.
        if (e.LastFiredAt is DateTime firedAt)
        {
            builder.OpenElement(183, "time");
            builder.AddAttribute(184, "datetime", firedAt.ToString("o"));
            builder.AddAttribute(185, "title", DisplayHelpers.Timestamp(firedAt, Clock));
            builder.AddContent(186, DisplayHelpers.FormatLastSeen(firedAt, Clock));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(187, "<span>Never</span>");
        }
        builder.CloseElement();

        // Incidents
        builder.OpenElement(190, "td");
        builder.AddAttribute(191, "data-label", "Incidents");
        builder.AddAttribute(192, "class", "x-small");
        // The ongoing badge and its line break appear only when the count is above zero, while the
        // 24-hour count is always shown, even when it is 0.
        if (e.OngoingIncidents > 0)
        {
            builder.OpenElement(193, "span");
            builder.AddAttribute(194, "class", "status-badge badge-red");
            builder.AddAttribute(195, "title", "Ongoing incidents");
            builder.AddContent(196, e.OngoingIncidents);
            builder.AddContent(197, " ongoing");
            builder.CloseElement();
            builder.AddMarkupContent(198, "<br>");
        }
        builder.OpenElement(199, "span");
        builder.AddAttribute(200, "class", "text-muted text-nowrap");
        builder.AddAttribute(201, "title", "Incidents opened in the last 24 hours");
        builder.AddContent(202, e.IncidentsLast24h);
        builder.AddContent(203, " in 24 h");
        builder.CloseElement();
        builder.CloseElement();

        // Actions
        builder.OpenElement(210, "td");
        builder.AddAttribute(211, "style", "text-align:right;");
        // Stops clicks on the delete and details buttons from also firing the row navigation.
        builder.AddEventStopPropagationAttribute(212, "onclick", true);
        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "d-flex gap-1 justify-content-end");
        if (canEdit)
        {
            builder.OpenComponent<IconButton>(215);
            builder.AddComponentParameter(216, "Icon", "bi-trash");
            builder.AddComponentParameter(217, "Label", "Delete rule " + rule.Name);
            builder.AddComponentParameter(218, "Danger", true);
            // Setting the target only opens the confirmation dialog on the next render; nothing is
            // deleted until DoDelete runs.
            builder.AddComponentParameter(219, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deleteTarget = rule; }));
            builder.CloseComponent();
        }
        builder.OpenComponent<DetailsLink>(220);
        builder.AddComponentParameter(221, "Href", href);
        // Users without edit rights get the same link, labelled as view instead of edit.
        builder.AddComponentParameter(222, "Label", (canEdit ? "Edit" : "View") + " rule " + rule.Name);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(230);
        builder.AddComponentParameter(231, "Title", "Delete rule?");
        builder.AddComponentParameter(232, "ConfirmText", "Delete");
        // Confirm runs DoDelete; cancel only clears the target, which removes the dialog on the
        // next render.
        builder.AddComponentParameter(233, "OnConfirm", EventCallback.Factory.Create(this, DoDelete));
        builder.AddComponentParameter(234, "OnCancel", EventCallback.Factory.Create(this, () => { deleteTarget = null; }));
        builder.AddComponentParameter(235, "Busy", isDeleting);
        builder.AddAttribute(236, "ChildContent", (RenderFragment)(body =>
        {
            body.AddContent(237, "This permanently deletes ");
            body.OpenElement(238, "strong");
            // This is only called while deleteTarget is set, because BuildRenderTree adds the
            // dialog only in that case.
            body.AddContent(239, deleteTarget!.Name);
            body.CloseElement();
            body.AddContent(240, " and all its incidents.");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one sortable header cell per entry in Columns. aria-sort and the icon come from the
    /// sort state, and clicking a header toggles sorting on that column key.
    /// </summary>
    private RenderFragment TableHead => builder =>
    {
        builder.OpenElement(250, "thead");
        builder.OpenElement(251, "tr");
        foreach (var (key, label) in Columns)
        {
            builder.OpenElement(252, "th");
            builder.AddAttribute(253, "scope", "col");
            builder.AddAttribute(254, "class", "th-sortable");
            builder.AddAttribute(255, "aria-sort", sort.Aria(key));
            builder.OpenElement(256, "button");
            builder.AddAttribute(257, "type", "button");
            builder.AddAttribute(258, "class", "sort-btn");
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => sort.Toggle(key)));
            builder.AddContent(260, label);
            builder.AddContent(261, " ");
            builder.AddContent(262, sort.Icon(key));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The action column has a heading for screen readers only and cannot be sorted.
        builder.AddMarkupContent(263, "<th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th>");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Maps the current column key to a sort key, and falls back to the rule name for "Rule" and
    /// any unknown key. Scope sorts unbound rules under their displayed label. LastFired also
    /// passes a second selector that flags rules that never fired. Incidents uses a tuple of
    /// ongoing count and 24-hour count, and tuples compare element by element.
    /// </summary>
    internal static List<RuleListEntry> SortRules(TableSort sort, IEnumerable<RuleListEntry> rows) => sort.Column switch
    {
        "Scope"    => sort.Apply(rows, e => e.SiteName ?? "Organisation-wide"),
        "Enabled"  => sort.Apply(rows, e => e.Rule.IsEnabled ? "Enabled" : "Disabled"),
        "LastFired" => sort.Apply(rows, e => e.LastFiredAt, e => e.LastFiredAt == null),
        "Incidents" => sort.Apply(rows, e => (e.OngoingIncidents, e.IncidentsLast24h)),
        _ => sort.Apply(rows, e => e.Rule.Name),
    };

    /// <summary>
    /// All three filters must pass. The search text matches the name, the description or, once
    /// names are loaded, the generated summary, ignoring case. For example, "pump" matches a rule
    /// named "Pump alarm" whatever its scope. The place filter 0 selects rules with no SiteId. A
    /// status filter of true keeps only enabled rules.
    /// </summary>
    private IEnumerable<RuleListEntry> Visible => entries.Where(e =>
        (string.IsNullOrWhiteSpace(search)
            || e.Rule.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || (e.Rule.Description?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            || (namesLoaded && Summary(e.Rule).Contains(search, StringComparison.OrdinalIgnoreCase)))
        && (siteFilter == null
            || (siteFilter == 0 && e.Rule.SiteId == null)
            || e.Rule.SiteId == siteFilter)
        && (statusFilter == null || e.Rule.IsEnabled == statusFilter));

    /// <summary>
    /// Summaries are built once per rule id and then served from the cache until a reload or a
    /// lookup refresh clears it.
    /// </summary>
    private string Summary(Rule rule)
    {
        if (!summaries.TryGetValue(rule.Id, out var text))
        {
            text = RuleSummarizer.Summarize(rule, names);
            summaries[rule.Id] = text;
        }
        return text;
    }

    /// <summary>
    /// The SectionLoader gets two callbacks. One applies each section's update on the component's
    /// dispatcher through InvokeAsync and then calls StateHasChanged, so every section shows as
    /// soon as it finishes. The other sends errors, with their location, to UiErrors.
    /// </summary>
    protected override void OnInitialized()
        => sections = new SectionLoader("RulesPage", Log,
            update => InvokeAsync(() => { update(); StateHasChanged(); }),
            (ex, where) => UiErrors.Report(ex, where));

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading runs once, after the first render, so the skeleton is on screen while the data
        // arrives.
        if (!firstRender) return;

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant claim leaves tenantId at 0.
        tenantId = int.TryParse(authState.User.FindFirst("tenant_id")?.Value, out var id) ? id : 0;

        // LiveRefresh wraps LoadRules. OnIncidentsChanged calls Request on it, and it reports its
        // own errors as "Live refresh".
        _live = new LiveRefresh(LoadRules, ex => UiErrors.Report(ex, "Live refresh"));
        // Subscriptions are made after tenantId is set, so incoming events are compared with the
        // real tenant.
        IncidentUpdates.IncidentsChanged += OnIncidentsChanged;
        ReconnectNotifier.OnReconnected += OnReconnected;

        // Begin comes before any section starts. The three sections then run at the same time, and
        // WhenAll waits for all of them before the summary is logged.
        sections!.Begin();
        var tenant = tenantId;
        var restricted = sections.Section("access", Access.CanEditAsync, v => canEdit = v);
        var rules = LoadRules();
        var lookups = sections.Section("names", async () =>
        {
            var names = await Lookups.NamesAsync();
            var sites = await Lookups.SitesAsync();
            return (names, sites);
        }, r => { names = r.names; sites = r.sites.ToList(); summaries.Clear(); },
           () => namesLoaded = true);

        await sections.WhenAll([restricted, rules, lookups]);
        sections.LogSummary("loaded", tenant);
    }

    // Re-reads the list. Called on load, when incidents change for this
    // tenant, and after a reconnect.
    private Task LoadRules()
    {
        // The tenant is copied before the async call starts, so the query uses the value from the
        // time of the call.
        var tenant = tenantId;
        return sections!.Section("rules", () => DataService.GetRuleListAsync(tenant),
            list => { entries = list; summaries.Clear(); },
            () => loaded = true);
    }

    private Task OnIncidentsChanged(int tid)
    {
        // Events for other tenants are ignored.
        if (tid == tenantId) _live?.Request();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The reconnect event expects a void handler, so this is async void, and exceptions are caught
    /// here because no caller can observe them.
    /// </summary>
    private async void OnReconnected()
    {
        try { await LoadRules(); }
        catch (Exception ex) { UiErrors.Report(ex, "Refresh after reconnect"); }
    }

    /// <summary>
    /// Unsubscribing stops the shared services from calling into this component after it is gone.
    /// The null checks cover disposal before the first render has created _live.
    /// </summary>
    public void Dispose()
    {
        IncidentUpdates.IncidentsChanged -= OnIncidentsChanged;
        ReconnectNotifier.OnReconnected -= OnReconnected;
        _live?.Dispose();
        sections?.Dispose();
    }

    private async Task ToggleEnabled(RuleListEntry entry, bool enabled)
    {
        // Permission is checked again on the action itself, not only through the hidden controls.
        if (!await Access.RequireEditAsync("RulesPage.ToggleEnabled")) return;
        await DataService.SetRuleEnabledAsync(entry.Rule.Id, tenantId, enabled);
        // The entry is updated in place only after the save returns; the list is not reloaded.
        entry.Rule.IsEnabled = enabled;
        // Uses the same rule as the server's badge. An enabled rule with no condition and an
        // actions JSON that is empty or "[]" after trimming needs attention. Disabling a rule
        // always clears the flag.
        entry.NeedsAttention = enabled && !entry.Rule.HasCondition
            && entry.Rule.ThenActionsJson.Trim() is "[]" or "";
        UiErrors.Notify($"Rule {entry.Rule.Name} {(enabled ? "enabled" : "disabled")}");
    }

    private async Task DoDelete()
    {
        if (!await Access.RequireEditAsync("RulesPage.DoDelete")) return;
        if (deleteTarget == null) return;
        isDeleting = true;
        try
        {
            // The name is kept before the target is cleared, so it can be used in the
            // notification.
            var name = deleteTarget.Name;
            await DataService.DeleteRuleAsync(deleteTarget.Id, tenantId);
            // If this removes the last rule, the next render switches to the empty state.
            entries.RemoveAll(e => e.Rule.Id == deleteTarget.Id);
            deleteTarget = null;
            UiErrors.Notify($"Rule {name} deleted");
        }
        finally { isDeleting = false; }
    }

    /// <summary>
    /// A RenderModeAttribute subclass that reports InteractiveServer. It is applied to RulesPage
    /// above.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
