using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Cyrerix.Components.Shared.RuleForm;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages;

/// <summary>
/// The rule editor: a Form tab as the default, a top bar (breadcrumb, a back icon button, the
/// name with a toggle-switch enabled indicator and a place select, with duplicate and delete icon
/// buttons on the right), a live plain-language summary, inline validation, an Advanced canvas
/// tab and a Test tab.
///
/// Behaviour least surprise:
///   * The Form tab is the default. If the rule cannot be expressed in the form the Advanced tab
///     is shown instead and the form stays disabled with the reason in a banner, rather than
///     silently dropping part of the rule.
///   * Switching between the two tabs does not throw away the other view's in-progress edits:
///     switching to Advanced converts the form model into a graph, and switching back from an
///     in-progress canvas first pulls it out of the diagram. A conversion that cannot be done is
///     refused instead.
///   * A dirty editor stops in-app navigation and reloading the page (beforeunload) until the
///     change is saved or discarded.
///   * Enable and Disable are the toggle switch next to the name. Duplicate copies the rule
///     disabled.
/// </summary>
[Authorize]
public partial class RuleEditor
{
    [Inject] private ILogger<RuleEditor> Log { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private RuleDryRun DryRun { get; set; } = null!;

    private enum Tab
    {
        Form,
        Advanced,
        Test,
    }

    private Rule rule = new() { Name = "", IsEnabled = true };

    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;
    [Inject] private GraphConverter GraphConverter { get; set; } = null!;
    [Inject] private SensorDataService DataService { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;

    [Parameter] public int? RuleId { get; set; }

    /// <summary>Place to preselect for a new rule.</summary>
    [SupplyParameterFromQuery(Name = "siteId")] public int? SiteId { get; set; }

    private bool IsNew => RuleId is null or 0;

    private string BackHref => rule.SiteId is { } siteId ? $"/places/{siteId}" : "/rules";

    private List<BreadcrumbItem> Crumbs =>
    [
        new("Dashboard", "/"),
        new("Rules", "/rules"),
        new(IsNew ? "New rule" : string.IsNullOrWhiteSpace(rule.Name) ? "Rule" : rule.Name, null),
    ];

    private void CloseMenus()
    {
        openMenu = null;
    }

    /// <summary>
    /// The "where" scope under the rule name: All places, or one place. Editing it just sets
    /// rule.SiteId.
    /// </summary>
    private string SiteChoice
    {
        get => rule.SiteId?.ToString() ?? "";
        set => rule.SiteId = int.TryParse(value, out var id) ? id : null;
    }

    private RuleNames names = null!;
    private RuleFormModel model = new();
    private List<Site> sites = [];
    private string summary = "";
    private List<string> validation = [];
    private int dryHours = 24;
    private Cyrerix.Services.RuleDryRun.Report? dryReport;
    private bool canEdit;
    private bool dirty;
    private bool saving;
    private bool showValidation;
    private bool showDelete;
    private bool panelVisible;
    private bool dryRunning;
    private Tab tab;
    private string? formProblem;
    private int tenantId;
    private string? pendingNavigation;

    private string graphJson = "{}";

    // A viewer is sent the rule with its secrets redacted; secretsMasked then keeps this session
    // from saving, so the redacted values never overwrite the real ones.
    private bool accessLoaded;
    private bool namesLoaded;
    private bool loadFailed;
    private bool needGraph;
    private bool secretsMasked;

    private readonly List<GraphIssue> canvasIssues = [];

    // Load sections with one shared error handler.
    private SectionLoader sections = null!;
    private bool loaded;

    private bool Ready => namesLoaded && accessLoaded;

    protected override void OnInitialized() =>
        sections = new SectionLoader("RuleEditor", Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            (ex, context) => UiErrors.Report(ex, context));

    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The load runs after the first render, not in OnInitialized. The skeleton markup is drawn
        // first, and the authentication and data calls happen once the circuit is interactive.
        if (!firstRender)
            return;
        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        // A missing or non-numeric tenant_id claim gives tenant 0. Every later load and save is
        // scoped by that value.
        tenantId = int.TryParse(auth.User.FindFirst("tenant_id")?.Value, out var t) ? t : 0;
        // The local copy is captured by the rule-load lambda, so the query uses the tenant as read
        // here.
        var tenant = tenantId;

        sections.Begin();
        // secretsMasked is folded into canEdit here, and the rule section also clears canEdit. The
        // order in which the two sections finish therefore cannot turn editing back on for a
        // masked rule.
        var access = sections.Section("access", () => Access.CanEditAsync(),
            v => canEdit = v && !secretsMasked,
            () => accessLoaded = true);

        // The pickers are shared and nearly every load needs them anyway.
        var lookups = LoadLookups();

        // The result is discarded. The section only runs the panels lookup within the shared load
        // and error handling.
        var panels = sections.Section("panels", () => Lookups.PanelsAsync(),
            _ => { });

        var load = IsNew
            ? LoadNewRule(access)
            : sections.Section("rule", () => LoadRuleForViewerAsync(RuleId!.Value, tenant),
                r =>
                {
                    var found = r.Rule;
                    if (found is null)
                    {
                        UiErrors.Error("That rule does not exist or belongs to another organisation.");
                        Nav.NavigateTo("/rules");
                        return;
                    }
                    // Read-only is set before InitFromRule and FinishLoad, so the first render of
                    // the loaded rule is already locked.
                    if (r.Masked)
                    {
                        // A viewer was not sent the secrets. The model wraps the rule and saving copies
                        // its fields back over it, so without this the next save writes placeholder
                        // text over the real webhook address and header.
                        secretsMasked = true;
                        canEdit = false;
                    }
                    rule = found;
                    InitFromRule();
                    loaded = true;
                    FinishLoad();
                },
                () => { if (!loaded) loadFailed = true; });

        // The rule section and the lookups section both call FinishLoad. Whichever finishes second
        // does the graph conversion and the summary, because FinishLoad returns early until both
        // are in.
        await sections.WhenAll(access, lookups, panels, load);
        sections.LogSummary("loaded", RuleId);
    }

    private Task LoadLookups() => sections.Section("lookups", async () =>
        {
            var n = await Lookups.NamesAsync();
            var s = await Lookups.SitesAsync();
            return (n, s);
        },
        result =>
        {
            names = result.n;
            sites = result.s.ToList();
            if (IsNew && SiteId is { } requested)
                rule.SiteId = sites.FirstOrDefault(s => s.Id == requested)?.Id;
            namesLoaded = true;
            FinishLoad();
        });

    /// <summary>
    /// What a page load actually reads: the rule, and whether its secrets were withheld because
    /// this user may not edit it.
    /// </summary>
    private async Task<(Rule? Rule, bool Masked)> LoadRuleForViewerAsync(int ruleId, int tenant)
    {
        var found = await DataService.GetRuleAsync(ruleId, tenant);
        // Secrets are redacted only for a found rule that this user cannot edit. Editors get the
        // stored values untouched.
        if (found is null || await Access.CanEditAsync())
            return (found, false);
        // The redaction changes the entity in place, so the returned rule must never be saved.
        // RefuseMasked and canEdit enforce this.
        RuleSecrets.RedactForViewer(found);
        return (found, true);
    }

    /// <summary>True when this session cannot save; the user has already been told.</summary>
    private bool RefuseMasked()
    {
        if (!secretsMasked)
            return false;
        UiErrors.Error("This rule was opened read-only. Reload the page to change it.");
        return true;
    }

    private async Task LoadNewRule(Task access)
    {
        // Nothing else here waits on the access check, so without this a viewer could open the new-
        // rule form and send it; SaveAsync asked too, but stopping at the boundary means the form
        // is never offered at all rather than offered and then refused.
        await access;

        // canEdit is already set because the access task was awaited above.
        if (!canEdit)
        {
            Nav.NavigateTo("/rules");
            return;
        }

        rule.TenantId = tenantId;
        // A new rule starts with one create-incident action in Then, so the default form already
        // does something when saved.
        rule.SetThenActions([RuleCatalog.CreateAction(ActionType.CreateIncident)]);
        InitFromRule();
        loaded = true;
        FinishLoad();
        StateHasChanged();
    }

    private void InitFromRule()
    {
        try
        {
            // TryFrom fills model and formProblem either way. On failure the form tab is disabled,
            // the page opens on Advanced, and the graph is built later in FinishLoad once the
            // names have arrived.
            if (!RuleFormModel.TryFrom(rule.GetTriggerScope(), rule.GetCondition(), rule.GetThenActions(),
                    rule.GetElseActions(), out model, out formProblem))
            {
                tab = Tab.Advanced;
                needGraph = true;
            }
        }
        catch (JsonException ex)
        {
            // A JSON error leaves needGraph false, so the canvas opens on the default "{}" graph
            // rather than on a conversion that would throw again.
            formProblem = "settings that could not be read";
            UiErrors.Report(ex, "RuleEditor.Load");
            tab = Tab.Advanced;
        }
    }

    /// <summary>
    /// Finishes a load once both the rule and the name lookups are available.
    /// </summary>
    private void FinishLoad()
    {
        if (!loaded || !namesLoaded)
            return;

        if (needGraph)
        {
            try
            {
                graphJson = GraphConverter.TreeToGraph(rule.GetCondition(), rule.GetThenActions(),
                    rule.GetElseActions(), rule.GetTriggerScope(), names);
            }
            catch (JsonException ex)
            {
                UiErrors.Report(ex, "RuleEditor.Load");
            }

            // Cleared either way, so a load that fails here is not retried on every later load.
            needGraph = false;
        }

        RefreshSummary();
    }

    /// <summary>
    /// Any change to the form, the name, the enabled toggle or the canvas marks the editor
    /// dirty (triggers the navigation prompt) and refreshes the summary.
    /// </summary>
    private void MarkDirty()
    {
        dirty = true;
        RefreshSummary();
    }

    private Task FormChanged()
    {
        MarkDirty();
        return Task.CompletedTask;
    }

    private void RefreshSummary()
    {
        try
        {
            // When the form cannot express the rule, the summary is taken from the stored rule
            // JSON. PullCanvasAsync writes the canvas into that JSON whenever it sets formProblem.
            // Otherwise the summary comes from the form model, so it shows unsaved form edits.
            summary = formProblem is not null
                ? RuleSummarizer.Summarize(rule, names)
                : RuleSummarizer.Summarize(model.Scope, model.ToCondition(), model.Then, model.Else, rule, names);
        }
        // Summarising reads the stored JSON, so a rule that somehow cannot be parsed should show
        // "could not be read" rather than breaking the whole page.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            summary = "The rule could not be summarised.";
        }

        // Validation messages are recomputed live only after a save attempt has switched them on.
        if (showValidation)
        {
            validation = RuleValidation.Validate(rule.Name, model);
        }
    }

    /// <summary>
    /// Switching between Form and Advanced must not throw away the other view's in-progress
    /// edits. Switching to Advanced converts the form model into a graph; switching back from an
    /// in-progress canvas pulls it out of the diagram first. A direction that is not supported is
    /// refused outright instead.
    /// </summary>
    private async Task SwitchTab(Tab target)
    {
        if (target == tab)
            return;

        // Leaving the canvas pulls it back first. An unreadable graph cancels the switch, so the
        // canvas edits are not lost to a stale form model.
        if (tab == Tab.Advanced && _canvas is not null)
        {
            if (!await PullCanvasAsync())
                return;
            // The Test tab is still reachable here. Only Form is refused, because the pulled rule
            // does not fit the form.
            if (target == Tab.Form && formProblem is not null)
            {
                UiErrors.Error("The form cannot show " + formProblem + ". Keep editing on the canvas.");
                return;
            }
        }

        if (target == Tab.Advanced)
        {
            // Entering Advanced rebuilds the graph from the form model when the form can express
            // the rule; otherwise the graph last read from the canvas is kept. Node positions from
            // an earlier visit are not kept for a rebuilt graph.
            if (formProblem is null)
                graphJson = GraphConverter.TreeToGraph(
                    model.ToCondition(), model.Then, model.Else, model.Scope, names);
            canvasIssues.Clear();
            panelVisible = false;
        }

        tab = target;

        // An old report is cleared on every visit, because it may describe a rule that has since
        // changed.
        if (target == Tab.Test)
            dryReport = null;

        RefreshSummary();
    }

    /// <summary>
    /// Reads the canvas back into the form model. Returns false when the graph cannot be read, so
    /// the caller stops instead of saving a half-empty rule.
    /// </summary>
    private async Task<bool> PullCanvasAsync()
    {
        try
        {
            graphJson = await _canvas!.ExportGraphAsync();
            var parsed = GraphConverter.GraphToTree(graphJson);
            canvasIssues.Clear();
            canvasIssues.AddRange(parsed.Issues);
            // Only errors that point at a node are highlighted. Graph-wide errors appear in
            // canvasIssues alone.
            await _canvas.MarkInvalidAsync(parsed.Errors.Where(i => i.NodeId is not null)
                .Select(i => i.NodeId!));

            if (!parsed.IsValid)
                return false;

            if (RuleFormModel.TryFrom(parsed.Scope, parsed.Condition, parsed.ThenActions, parsed.ElseActions,
                    out var fromCanvas, out var reason))
            {
                model = fromCanvas;
                formProblem = null;
            }
            else
            {
                formProblem = reason;
                // The parsed tree is written straight onto the rule entity. Save then skips
                // ApplyTo, so these fields are what gets stored.
                rule.SetTriggerScope(parsed.Scope);
                rule.SetCondition(parsed.Condition);
                rule.SetThenActions(parsed.ThenActions);
                rule.SetElseActions(parsed.ElseActions);
                // The model keeps scope and actions so the Test tab and the schedule hint still
                // see them, even though the form cannot show the condition.
                model = new RuleFormModel { Scope = parsed.Scope ?? new TriggerScope() };
                model.Then.AddRange(parsed.ThenActions);
                model.Else.AddRange(parsed.ElseActions ?? []);
            }

            return true;
        }
        catch (JSDisconnectedException)
        {
            // The circuit is gone, so nothing can be shown. This is treated as unreadable and
            // nothing is saved.
            return false;
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.PullCanvas");
            return false;
        }
    }

    private async Task SaveAsync()
    {
        if (saving)
            return;
        saving = true;
        // Access is checked again on the server at save time. The UI's canEdit alone does not
        // protect a session whose permission changed after the page loaded.
        if (!await Access.RequireEditAsync("RuleEditor.SaveAsync") || RefuseMasked())
        {
            saving = false;
            return;
        }

        // On the canvas the graph is the only up-to-date copy of the rule, so read it back into
        // the form model before validating or saving.
        if (tab == Tab.Advanced && _canvas is not null && !await PullCanvasAsync())
        {
            saving = false;
            showValidation = true;
            validation = new List<string> { "Fix the problems on the canvas first." };
            return;
        }

        showValidation = true;
        // A rule the form cannot describe is saved from the canvas, untouched below.
        validation = formProblem is null
            ? RuleValidation.Validate(rule.Name, model)
            : [..!string.IsNullOrWhiteSpace(rule.Name) ? Array.Empty<string>() : ["Give the rule a name."]];
        if (validation.Count > 0)
        {
            saving = false;
            return;
        }

        try
        {
            if (formProblem is null)
            {
                model.ApplyTo(rule);
            }

            // Only the trimmed name is stored. The check above only rejects blank names, so "  x "
            // is saved as "x".
            rule.Name = rule.Name.Trim();
            rule.UpdatedAt = DateTime.UtcNow;

            if (IsNew)
            {
                rule.TenantId = tenantId;
                rule.CreatedAt = DateTime.UtcNow;
                // The returned entity replaces the local one, so rule.Id is the new database id
                // before navigating.
                rule = await DataService.CreateRuleAsync(rule);
                // dirty is cleared before NavigateTo, so GuardNavigation lets the redirect
                // through.
                dirty = false;
                UiErrors.Notify($"Rule {rule.Name} created");
                // Move to the saved rule's page so further edits save properly.
                Nav.NavigateTo($"/rules/{rule.Id}", replace: true);
            }
            else
            {
                await DataService.UpdateRuleAsync(rule);
                dirty = false;
                UiErrors.Notify($"Rule {rule.Name} saved");
            }

            showValidation = false;
        }
        // A save goes to the database, so this covers what it can throw.
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            validation = ["Saving failed. Try again; if it keeps failing, check the server log."];
            UiErrors.Report(ex, "RuleEditor.Save");
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// Permanent deletion of the rule and its incidents, once the dialog is confirmed.
    /// </summary>
    private async Task DeleteAsync()
    {
        // DeleteAsync has no RefuseMasked check. Nothing from the entity is written back, so
        // masked values cannot overwrite stored ones.
        if (!await Access.RequireEditAsync("RuleEditor.Delete"))
        {
            showDelete = false;
            return;
        }

        saving = true;
        try
        {
            // Any exception here propagates. The finally block only resets the busy state and
            // closes the dialog.
            await DataService.DeleteRuleAsync(rule.Id, tenantId);
            dirty = false;
            UiErrors.Notify($"Rule {rule.Name} deleted");
            Nav.NavigateTo("/rules");
        }
        finally
        {
            saving = false;
            showDelete = false;
        }
    }

    /// <summary>
    /// Disabled copy named "Copy of ...". Saved immediately, so there is no dirty-tracking to
    /// worry about.
    /// </summary>
    private async Task DuplicateAsync()
    {
        if (!await Access.RequireEditAsync("RuleEditor.Duplicate"))
            return;
        if (RefuseMasked())
            return;

        // The copy comes from the stored JSON fields, not from the editor. Unsaved edits are not
        // included, and the copy is always created disabled.
        var copy = new Rule
        {
            TenantId = tenantId,
            SiteId = rule.SiteId,
            Name = "Copy of " + rule.Name,
            Description = rule.Description,
            IsEnabled = false,
            TriggerJson = rule.TriggerJson,
            ConditionJson = rule.ConditionJson,
            ThenActionsJson = rule.ThenActionsJson,
            ElseActionsJson = rule.ElseActionsJson,
            AutoResolveAfterMinutes = rule.AutoResolveAfterMinutes,
            ResolveOnRestore = rule.ResolveOnRestore,
            MinNotifyIntervalMinutes = rule.MinNotifyIntervalMinutes,
            IncidentGrouping = rule.IncidentGrouping,
        };
        copy = await DataService.CreateRuleAsync(copy);
        UiErrors.Notify($"Created {copy.Name} (disabled)");
        dirty = false;
        // forceLoad does a full reload, so the component and all its loaded state start fresh for
        // the copy.
        Nav.NavigateTo($"/rules/{copy.Id}", forceLoad: true);
    }

    private Task GuardNavigation(LocationChangingContext context)
    {
        if (!dirty)
            return Task.CompletedTask;

        // Only in-app navigation reaches here. Leaving the site or reloading is handled by
        // ConfirmExternalNavigation on the NavigationLock.
        context.PreventNavigation();
        pendingNavigation = context.TargetLocation;
        StateHasChanged();

        return Task.CompletedTask;
    }

    private void DiscardAndLeave()
    {
        var target = pendingNavigation;
        pendingNavigation = null;
        // dirty is cleared before navigating, or GuardNavigation would block the same target
        // again.
        dirty = false;
        if (target is not null)
            Nav.NavigateTo(target);
    }

    private async Task RunDryRunAsync()
    {
        dryRunning = true;
        try
        {
            // The rule as the editor currently holds it, unsaved changes included.
            var draft = new Rule
            {
                Id = rule.Id,
                TenantId = tenantId,
                SiteId = rule.SiteId,
                Name = rule.Name,
                TriggerJson = rule.TriggerJson,
                ConditionJson = rule.ConditionJson,
                ThenActionsJson = rule.ThenActionsJson,
                ElseActionsJson = rule.ElseActionsJson,
            };
            if (formProblem is null)
                model.ApplyTo(draft);

            // At most 40 events are replayed. dryHours comes from the select: 1, 6, 24 or 168.
            dryReport = await DryRun.RunAsync(tenantId, draft, dryHours, 40, names);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException or JsonException)
        {
            UiErrors.Report(ex, "RuleEditor.DryRun");
        }
        finally
        {
            dryRunning = false;
        }
    }

    // ---- Canvas ----

    /// <summary>An open "add node" dropdown: "cond" or "act"; null when none is open.</summary>
    private string? openMenu;

    private void ToggleMenu(string menu) => openMenu = openMenu == menu ? null : menu;

    /// <summary>Drops arranged clear of one another rather than stacked exactly on the first.</summary>
    private int _dropIndex;

    private FlowCanvas? _canvas;
    private NodePropertyPanel? _propPanel;

    /// <summary>
    /// Adds a node to the diagram near the centre of the view and opens the property panel for it
    /// straight away, so it can be configured before anything else.
    /// </summary>
    private async Task AddNode(RuleNodeDef def)
    {
        CloseMenus();
        if (_canvas is null)
            return;

        try
        {
            var centre = await _canvas.ViewportCenterAsync();
            // Successive drops are offset by 0 to 140 pixels in steps of 28, then start over. The
            // seventh drop lands on the first.
            var offset = (_dropIndex++ % 6) * 28;

            var data = def.Kind switch
            {
                RuleNodeKind.Trigger => GraphConverter.TriggerData(null, names),
                RuleNodeKind.Action => GraphConverter.ActionData(RuleCatalog.CreateAction(def.ActionType!.Value), names),
                _ => GraphConverter.LeafData(RuleCatalog.CreateCondition(def.Key), names),
            };
            // The 90 and 30 offsets move the node's top-left corner so the node sits roughly
            // centred on the viewport point.
            var nodeId = await _canvas.AddNodeAsync(def.Key, centre.X - 90 + offset, centre.Y - 30 + offset, data);
            MarkDirty();

            // Open the property panel straight away with the node's current config rather than
            // waiting for a selection event from the canvas. A 0 id means no node was added.
            if (nodeId > 0 && _propPanel is not null)
                await _propPanel.ShowAsync(def.Key, nodeId.ToString(), data.ToJsonString());
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.AddNode");
        }
    }

    /// <summary>
    /// Shows or hides the property panel as a canvas node is selected or deselected. Clearing the
    /// selection just closes the panel; selecting a node opens the panel's editor for that node.
    /// </summary>
    private async Task HandleNodeSelected((string Key, string DrawflowId, string DataJson) args)
    {
        if (_propPanel is null)
            return;
        if (string.IsNullOrEmpty(args.Key))
        {
            await _propPanel.CloseAsync();
            return;
        }

        await _propPanel.ShowAsync(args.Key, args.DrawflowId, args.DataJson);
    }

    /// <summary>
    /// Applies the property panel's edited config back to the node it was opened for, by Drawflow
    /// id.
    /// </summary>
    private async Task HandleNodeDataChanged((string DrawflowId, JsonObject Data) args)
    {
        if (_canvas is null)
            return;
        try
        {
            // false means the node was removed while its panel was open. The panel is closed so it
            // no longer edits a node that is gone.
            var updated = await _canvas.UpdateNodeDataAsync(args.DrawflowId, args.Data);
            if (updated)
            {
                MarkDirty();
                UiErrors.Notify("Applied");
                return;
            }

            if (_propPanel is not null)
                await _propPanel.CloseAsync();
            UiErrors.Error("That node no longer exists on the canvas. Add it again to configure it.");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.HandleNodeDataChanged");
        }
    }

    /// <summary>Deleting the Trigger node is refused by the canvas itself and opens a warning.</summary>
    private void TriggerRemoveBlocked() => UiErrors.Error("The Trigger node is the rule's entry point and cannot be removed.");

    /// <summary>A link the canvas refused while it was being dragged in; nothing was drawn.</summary>
    private void ConnectionRejected(string reason) => UiErrors.Error(reason);

    private double zoom = 1;

    /// <summary>Steps zoom; direction 0 resets it.</summary>
    private async Task Zoom(int direction)
    {
        if (_canvas is null)
            return;
        try
        {
            zoom = await _canvas.ZoomAsync(direction);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.Zoom");
        }
    }

    private async Task Fit()
    {
        if (_canvas is null)
            return;
        try
        {
            zoom = await _canvas.FitViewAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.Fit");
        }
    }

    /// <summary>
    /// Rebuilds the diagram from the parsed rule so it is laid out afresh, then fits it to the
    /// view. Refused while the canvas has structural problems, because laying that out would only
    /// hide them further.
    /// </summary>
    private async Task AutoLayout()
    {
        if (_canvas is null)
            return;
        try
        {
            // A local graphJson shadows the field, so the field changes only once the graph is
            // known to be valid.
            var graphJson = await _canvas.ExportGraphAsync();
            var parsed = GraphConverter.GraphToTree(graphJson);
            canvasIssues.Clear();
            canvasIssues.AddRange(parsed.Issues);

            if (!parsed.IsValid)
            {
                UiErrors.Error("Fix the canvas problems before auto-layout.");
                return;
            }

            // Routes through the same Graph conversion instead of duplicating it.
            this.graphJson = GraphConverter.TreeToGraph(parsed.Condition, parsed.ThenActions, parsed.ElseActions, parsed.Scope, names);
            await _canvas.LoadGraphAsync(this.graphJson);
            zoom = await _canvas.FitViewAsync();
            MarkDirty();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.AutoLayout");
        }
    }

    private bool showClearConfirm;

    /// <summary>
    /// Asked first: removing every node and link in one step loses the layout with nothing to undo.
    /// The Trigger node stays, so the rule always has an entry point.
    /// </summary>
    private async Task ClearCanvasAsync()
    {
        showClearConfirm = false;
        // The panel closes even when the canvas is missing, so it cannot keep editing a node that
        // is about to be cleared.
        if (_propPanel is not null)
            await _propPanel.CloseAsync();
        if (_canvas is null)
            return;
        try
        {
            await _canvas.ClearAsync();
            canvasIssues.Clear();
            MarkDirty();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            UiErrors.Report(ex, "RuleEditor.Clear");
        }
    }
}
