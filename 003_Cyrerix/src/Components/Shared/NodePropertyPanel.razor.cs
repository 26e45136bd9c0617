using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>The slide-over editor for a rule-chart node. It tells its host through <see cref="VisibilityChanged"/> when it opens or closes, and hands the saved
/// settings back as a JSON object through <see cref="OnNodeDataChanged"/>, which the pane folds straight into the rule graph. The editor body is the
/// RuleNodeEditorHost, so there is one set of settings per capability.</summary>
public partial class NodePropertyPanel : ComponentBase
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>
    /// The id is unique per panel instance so aria-labelledby points at this panel's own title when
    /// several panels are on one page.
    /// </summary>
    private readonly string _titleId = $"npp-{Guid.NewGuid():N}";

    private RuleNodeDef? _def;
    private ConditionNode? _condition;
    private RuleActionItem? _action;
    private TriggerScope? _scope;

    /// <summary>Why the saved settings could not be read when the panel opened, or null.</summary>
    private string? _error;

    [Parameter] public EventCallback<(string NodeId, JsonObject Data)> OnNodeDataChanged { get; set; }
    [Parameter] public EventCallback<bool> VisibilityChanged { get; set; }

    /// <summary>Shows the settings without allowing changes; passed on to the editor.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    public bool IsVisible { get; private set; }

    /// <summary>The node the panel is editing, or empty when closed.</summary>
    public string NodeId { get; private set; } = "";

    /// <summary>Opens the editor for <paramref name="key"/>'s node, loading its saved settings. Closes instead for a key that is not a node.</summary>
    public async Task ShowAsync(string key, string nodeId, string dataJson)
    {
        _def = RuleCatalog.Find(key);
        if (_def is null)
        {
            await CloseAsync();
            return;
        }

        JsonObject data;
        try
        {
            // Blank input parses as an empty object, and JSON that is valid but not an object also
            // falls back to empty, so a node with no settings opens on defaults without an error.
            data = JsonNode.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson) as JsonObject ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is swallowed here without setting _error; only the per-kind readers
            // below report unreadable settings.
            data = [];
        }

        // Reset every kind's working copy so a node of another kind opened in the same panel
        // cannot carry over the previous node's settings or error.
        _condition = null;
        _action = null;
        _scope = null;
        _error = null;

        switch (_def.Kind)
        {
            case RuleNodeKind.Trigger:
                // When the scope cannot be read, the error is kept and an empty scope is edited
                // instead.
                _scope = GraphConverter.ScopeFromData(data, out _error) ?? new TriggerScope();
                break;
            case RuleNodeKind.Condition:
            case RuleNodeKind.Group:
                _condition = GraphConverter.ConditionFromData(key, data, out _error) ?? RuleCatalog.CreateCondition(key);
                break;
            case RuleNodeKind.Action:
                // A missing ActionType becomes the enum's default value.
                _action = GraphConverter.ActionFromData(_def.ActionType.GetValueOrDefault(), data);
                // A config string was present but unreadable; the action falls back to its defaults, so say so (GetConfigObject throws on the bad one) rather
                // than showing a blank configuration. A config that is absent entirely is not an error - the defaults stand.
                try
                {
                    _ = _action.GetConfigObject();
                }
                catch (System.Text.Json.JsonException ex)
                {
                    _error = ex.Message;
                    _action = RuleCatalog.CreateAction(_action.ActionType);
                }
                break;
        }

        // NodeId is set before the visibility event so the host sees the new node when it hears
        // the panel opened.
        NodeId = nodeId;
        var wasOpen = IsVisible;
        IsVisible = true;
        StateHasChanged();

        // Switching from one node to another while open raises no second open event.
        if (!wasOpen)
        {
            await VisibilityChanged.InvokeAsync(true);
        }
    }

    public async Task CloseAsync()
    {
        // Closing twice raises VisibilityChanged(false) only once.
        if (!IsVisible) return;
        IsVisible = false;
        StateHasChanged();
        await VisibilityChanged.InvokeAsync(false);
    }

    private Task Close() => CloseAsync();

    /// <summary>The working copy changed: hand the node's settings to the rule graph. Saving the rule itself is a separate, explicit step further up.</summary>
    private async Task HandleSave()
    {
        if (_def is null) return;

        var names = Lookups.Names();

        JsonObject? data = _def.Kind switch
        {
            RuleNodeKind.Trigger => GraphConverter.TriggerData(_scope, names),
            RuleNodeKind.Condition or RuleNodeKind.Group => _condition is null ? null : GraphConverter.LeafData(_condition, names),
            RuleNodeKind.Action => _action is null ? null : GraphConverter.ActionData(_action, names),
            _ => null
        };

        // Whenever the kind's builder yields null, the trigger data built from _scope (possibly
        // null) is sent in its place.
        await OnNodeDataChanged.InvokeAsync((NodeId, data ?? GraphConverter.TriggerData(_scope, names)));
    }
}
