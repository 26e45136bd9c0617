/*
 * Converts between the Drawflow editor's JSON (a drawflow.Home.data map of nodes, each with
 * per-port connection lists) and a rule made of one condition tree, then/else action lists and a
 * trigger scope. GraphToTree reads the nodes against RuleCatalog and collects edges. It works out
 * group membership from condition-to-group wiring, rejects loops, builds the tree from the single
 * root and attaches the actions wired to that root, recording every problem as a GraphIssue
 * instead of throwing. TreeToGraph lays the tree out depth-first through GraphBuilder, then places
 * the actions and the trigger and wires the edges. Node-data keys starting with '_' belong to the
 * editor and are stripped whenever model objects are rebuilt from data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>Two-way conversion between a Drawflow graph and one rule's tree.</summary>
public sealed class GraphConverter
{
    // Port names Drawflow uses for unnamed ports (ids are 1-based).
    public const string TriggerOut = "output_1";
    /// <summary>
    /// TriggerOut, Out and GroupThen are the same string, so a group's branches are told apart only
    /// by comparing a port against GroupElse.
    /// </summary>
    public const string In = "input_1";
    public const string Out = "output_1";
    public const string GroupThen = "output_1";
    public const string GroupElse = "output_2";

    /// <summary>
    /// Both keys start with '_', so the *FromData methods skip them when rebuilding model JSON;
    /// ActionFromData reads _when back separately.
    /// </summary>
    public const string LabelKey = "_label";
    public const string WhenKey = "_when";

    /// <summary>
    /// TreeToGraph's layout grid: pos_x = 60 + column*260 and pos_y = 60 + y, where y is a row
    /// times 110. Column 2, row 3 gives (580, 390).
    /// </summary>
    private const int ColumnWidth = 260;
    private const int RowHeight = 110;
    private const int OriginX = 60;
    private const int OriginY = 60;

    // ─── graph -> tree ─────────────────────────────────────────────

    public GraphParseResult GraphToTree(string graphJson)
    {
        // Problems are collected here rather than thrown; IsError false marks a warning that does
        // not block the rule.
        var issues = new List<GraphIssue>();
        JsonObject? nodes = null;

        try
        {
            // A blank input parses as an empty object, and a missing drawflow, Home or data level
            // yields null, so both cases fall through to the empty-canvas check.
            nodes = JsonNode.Parse(string.IsNullOrWhiteSpace(graphJson) ? "{}" : graphJson)?["drawflow"]?["Home"]?["data"]?.AsObject();
        }
        catch (JsonException ex)
        {
            issues.Add(new GraphIssue(null, "The canvas data could not be read: " + ex.Message, IsError: true));
        }

        // After a parse error nodes is still null, so the read error and the empty-canvas error
        // are both reported.
        if (nodes is null || nodes.Count == 0)
        {
            issues.Add(new GraphIssue(null, "The canvas is empty. Add a Trigger node.", IsError: true));
            return new GraphParseResult(null, new(), null, null, issues);
        }

        // 1. read the nodes
        var byId = new Dictionary<string, GraphNode>(StringComparer.Ordinal);
        // Nodes with names the catalog does not know are reported and left out of byId, so step 2
        // drops every edge that touches them.
        foreach (var (drawflowId, value) in nodes)
        {
            if (value is not JsonObject o) continue;
            var name = o["name"]?.GetValue<string>() ?? "";
            var def = RuleCatalog.Find(name);
            if (def is null)
            {
                issues.Add(new GraphIssue(drawflowId, $"Unknown node type '{name}'.", IsError: true));
                continue;
            }
            // Missing or non-numeric positions become 0 through Num. X and Y are used later to
            // order actions and group members top-to-bottom, then left-to-right.
            byId[drawflowId] = new GraphNode(drawflowId, def, o["data"] as JsonObject ?? new JsonObject(), Num(o["pos_x"]), Num(o["pos_y"]));
        }

        // 2. read every connection, once per edge (both ends report it)
        var edges = new List<Edge>();
        // Only output lists are scanned, so each edge is read from its source end and the mirrored
        // input entries are ignored.
        foreach (var (fromId, fromValue) in nodes)
        {
            if (fromValue is not JsonObject from || !byId.ContainsKey(fromId)) continue;
            if (from["outputs"] is not JsonObject outputs) continue;
            foreach (var (port, portValue) in outputs)
            {
                var conns = portValue?["connections"] as JsonArray;
                if (conns is null) continue;
                foreach (var c in conns)
                {
                    var toId = c?["node"]?.GetValue<string>();
                    // In a connection entry the "output" field names the target's input port,
                    // which is how GraphBuilder.Connect writes it. It defaults to input_1.
                    var toPort = c?["output"]?.GetValue<string>() ?? In;
                    // Self-connections and edges to nodes that were not accepted in step 1 are
                    // skipped.
                    if (toId is not null && byId.ContainsKey(toId) && toId != fromId)
                        edges.Add(new Edge(fromId, port, toId, toPort));
                }
            }
        }
        // Edge is a record, so Distinct compares all four fields by value and removes repeated
        // entries for the same connection.
        edges = edges.Distinct().ToList();

        // 3. sanity: exactly one Trigger
        var triggers = byId.Values.Where(n => n.Def.Kind == RuleNodeKind.Trigger).ToList();
        // When there are several triggers, the first in byId order is kept and every other one is
        // flagged.
        if (triggers.Count == 0) issues.Add(new GraphIssue(null, "The rule has no Trigger node.", IsError: true));
        if (triggers.Count > 1) issues.AddRange(triggers.Skip(1).Select(t => new GraphIssue(t.Id, "Only one Trigger node is allowed.", IsError: true)));
        var trigger = triggers.FirstOrDefault();

        // 4. split into conditions and actions
        var conditionNodes = byId.Values.Where(n => n.Def.Kind is RuleNodeKind.Group or RuleNodeKind.Condition).ToList();
        // Ordering by Y then X makes the then/else action lists follow the canvas from top to
        // bottom.
        var actionNodes = byId.Values.Where(n => n.Def.Kind == RuleNodeKind.Action).OrderBy(n => n.Y).ThenBy(n => n.X).ToList();

        // A condition wired into a logic group is a member of that group; that parent
        // link is the whole chain shape. The else output never makes a member.
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in conditionNodes)
        {
            // Only edges into a group define membership. Edges from a condition to actions, or to
            // another plain condition, play no part here.
            var outgoing = edges.Where(e => e.From == c.Id && byId[e.To].Def.Kind == RuleNodeKind.Group).ToList();
            // Wiring a group's else port into another group is an error, and the filter below
            // keeps that edge from counting as membership.
            foreach (var _ in outgoing.Where(e => e.FromPort == GroupElse && c.Def.Kind == RuleNodeKind.Group))
                issues.Add(new GraphIssue(c.Id, "The else output can only connect to actions.", IsError: true));
            var parents = outgoing.Where(e => e.FromPort != GroupElse).Select(e => e.To).Distinct().ToList();
            if (parents.Count > 1) issues.Add(new GraphIssue(c.Id, "A condition can belong to only one logic group.", IsError: true));
            // When a condition has several parents, the first is kept so building can continue
            // while the error stands.
            if (parents.Count >= 1) parent[c.Id] = parents[0];
        }

        // A chain that loops back on itself has no root and never terminates.
        foreach (var c in conditionNodes)
        {
            // Each condition has at most one parent, so walking upward either ends at a root or
            // revisits an id, which means a cycle.
            var seen = new HashSet<string> { c.Id };
            var at = c.Id;
            while (parent.TryGetValue(at, out var up))
            {
                if (!seen.Add(up)) { issues.Add(new GraphIssue(c.Id, "Conditions form a loop.", IsError: true)); break; }
                at = up;
            }
        }
        // A loop aborts with no condition and no actions, but the trigger scope is still read so
        // its own errors are reported too.
        if (issues.Any(i => i.IsError && i.Message == "Conditions form a loop."))
            return new GraphParseResult(null, new(), null, ScopeFromTrigger(trigger, issues), issues);

        // Roots are conditions that belong to no group. Exactly one root is the end of the chain,
        // last, which every action must hang off.
        var roots = conditionNodes.Where(c => !parent.ContainsKey(c.Id)).ToList();
        GraphNode? last = null;
        // With several roots last stays null, so no condition is built and each action wired to a
        // condition is flagged below.
        if (roots.Count > 1) issues.Add(new GraphIssue(roots[1].Id, "Several unconnected condition chains. Connect them to one Logic group, or remove the extra ones.", IsError: true));
        else if (roots.Count == 1) last = roots[0];

        // Members are grouped by parent id and sorted by Y then X, so a group's Nodes follow the
        // canvas position of its inputs.
        var children = conditionNodes.Where(c => parent.ContainsKey(c.Id))
            .GroupBy(c => parent[c.Id])
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Y).ThenBy(c => c.X).ToList(), StringComparer.Ordinal);

        // Loops were rejected above, so the recursive build from the root terminates.
        var condition = last is null ? null : BuildCondition(last, children, issues);

        // 5. every action must hang off the end of the chain
        var thenActions = new List<RuleActionItem>();
        var elseActions = new List<RuleActionItem>();
        foreach (var action in actionNodes)
        {
            // Edges from every kind of node count, so exactly one incoming edge is required,
            // whatever its source.
            var incoming = edges.Where(e => e.To == action.Id).ToList();
            if (incoming.Count == 0) { issues.Add(new GraphIssue(action.Id, $"'{action.Def.Label}' is not connected to anything.", IsError: true)); continue; }
            if (incoming.Count > 1) { issues.Add(new GraphIssue(action.Id, $"'{action.Def.Label}' has more than one incoming connection.", IsError: true)); continue; }

            var source = byId[incoming[0].From];
            // A trigger-to-action edge is valid only when the rule has no conditions; otherwise
            // the action must attach to the chain's end.
            if (source.Def.Kind == RuleNodeKind.Trigger)
            {
                // No condition at all: unconditional actions.
                if (last is not null) issues.Add(new GraphIssue(action.Id, $"Connect '{action.Def.Label}' to the last condition, not to the Trigger.", IsError: true));
                else thenActions.Add(BuildAction(action, issues));
                continue;
            }
            // An action wired to any condition other than the root is rejected, for example one
            // wired to a member of the root group.
            if (last is null || source.Id != last.Id)
            {
                issues.Add(new GraphIssue(action.Id, $"Actions must be connected to the final condition ('{last?.Def.Label ?? "none"}'), not to '{source.Def.Label}'.", IsError: true));
                continue;
            }
            // A condition with no group hands off on its own output; a group hands
            // off per branch (output_1 then, output_2 else).
            if (incoming[0].FromPort == GroupElse && source.Def.Kind == RuleNodeKind.Group) elseActions.Add(BuildAction(action, issues));
            else thenActions.Add(BuildAction(action, issues));
        }

        // Warning only: no conditions and no then-actions. With no conditions, else-actions cannot
        // arise.
        if (last is null && thenActions.Count == 0 && conditionNodes.Count == 0)
            issues.Add(new GraphIssue(trigger?.Id, "The rule does nothing yet: add conditions and actions.", IsError: false));
        if (thenActions.Count == 0 && elseActions.Count == 0 && last is not null)
            issues.Add(new GraphIssue(last.Id, "No action is connected: the rule evaluates but does nothing.", IsError: false));

        // The else list becomes null when empty, so the result has no else branch rather than an
        // empty one.
        return new GraphParseResult(condition, thenActions, elseActions.Count > 0 ? elseActions : null, ScopeFromTrigger(trigger, issues), issues);
    }

    /// <summary>
    /// Returns the scope even when trigger settings fail to read (it is then null) and records the
    /// error against the trigger node.
    /// </summary>
    private static TriggerScope? ScopeFromTrigger(GraphNode? trigger, List<GraphIssue> issues)
    {
        if (trigger is null) return null;
        var scope = ScopeFromData(trigger.Data, out var scopeError);
        if (scopeError is not null)
            issues.Add(new GraphIssue(trigger.Id, "The Trigger's settings could not be read: " + scopeError, IsError: true));
        return scope;
    }

    /// <summary>The scope a Trigger node's data describes. Null when nothing is narrowed.</summary>
    public static TriggerScope? ScopeFromData(JsonObject data, out string? error)
    {
        error = null;
        var json = new JsonObject();
        foreach (var (key, value) in data)
        {
            if (key.StartsWith('_')) continue;   // editor labels, not fields
            json[key] = value?.DeepClone();
        }
        // Data that holds only editor keys means nothing is narrowed, giving the same null as an
        // empty scope.
        if (json.Count == 0) return null;
        try
        {
            var scope = JsonSerializer.Deserialize<TriggerScope>(json.ToJsonString(), RuleJson.Options);
            // An empty scope collapses to null so that "no narrowing" has one representation.
            return scope is null || scope.IsEmpty ? null : scope;
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>The data a Trigger node gets.</summary>
    public static JsonObject TriggerData(TriggerScope? scope, RuleNames? names = null)
    {
        // Serialized with the same RuleJson.Options that ScopeFromData reads, plus a _label that
        // ScopeFromData strips again, so the data round-trips.
        var data = scope is null || scope.IsEmpty
            ? new JsonObject()
            : JsonNode.Parse(JsonSerializer.Serialize(scope, RuleJson.Options))!.AsObject();
        data[LabelKey] = RuleText.Describe(scope, names);
        return data;
    }

    private static ConditionNode? BuildCondition(GraphNode node, Dictionary<string, List<GraphNode>> children, List<GraphIssue> issues)
    {
        if (node.Def.Kind == RuleNodeKind.Group)
        {
            // Operator, N and window come from the node's data like a leaf. If that fails or is
            // not a group, a default LogicalGroup still lets the members be built and checked.
            // Nodes is reset because membership comes from wiring.
            var group = DeserializeLeaf(node, issues) as LogicalGroup ?? new LogicalGroup();
            // Normalized before the checks below compare against "NOT" and "DEBOUNCE".
            group.Operator = LogicalOperators.Normalize(group.Operator);
            group.Nodes = new();
            if (children.TryGetValue(node.Id, out var td))
                foreach (var child in td)
                {
                    var built = BuildCondition(child, children, issues);
                    // Members that failed to deserialize are skipped, with their error already
                    // recorded, which can also trip the empty-group check.
                    if (built is not null) group.Nodes.Add(built);
                }
            if (group.Nodes.Count == 0) issues.Add(new GraphIssue(node.Id, "The logic group has no conditions connected to it.", IsError: true));
            if (group.Operator == "NOT" && group.Nodes.Count != 1) issues.Add(new GraphIssue(node.Id, "NOT takes exactly one condition.", IsError: true));
            // The pattern `is not (>= 1)` catches both a missing value and one below 1.
            if (LogicalOperators.NeedsN(group.Operator) && group.N is not (>= 1)) issues.Add(new GraphIssue(node.Id, group.Operator + " needs N (how many).", IsError: true));
            if (LogicalOperators.NeedsWindow(group.Operator) && group.WindowSeconds is not (>= 1)) issues.Add(new GraphIssue(node.Id, group.Operator + " needs a window in seconds.", IsError: true));
            if (group.Operator == "DEBOUNCE" && group.Nodes.Count != 1) issues.Add(new GraphIssue(node.Id, "DEBOUNCE takes exactly one condition.", IsError: true));
            return group;
        }
        return DeserializeLeaf(node, issues);
    }

    /// <summary>From a node's data, dropping the editor's _label.</summary>
    private static ConditionNode? DeserializeLeaf(GraphNode node, List<GraphIssue> issues)
    {
        var condition = ConditionFromData(node.Def.Key, node.Data, out var error);
        if (error is not null) issues.Add(new GraphIssue(node.Id, $"'{node.Def.Label}' has invalid settings: {error}", IsError: true));
        return condition;
    }

    /// <summary>The live condition for a palette key with the node's settings applied.</summary>
    public static ConditionNode? ConditionFromData(string key, JsonObject data, out string? error)
    {
        error = null;
        // The palette key becomes the "type" discriminator, so polymorphic deserialization picks
        // the concrete ConditionNode.
        var json = new JsonObject { ["type"] = key };
        foreach (var (k, v) in data)
        {
            if (k.StartsWith('_')) continue;            // editor labels, not schema fields
            json[k] = v?.DeepClone();
        }
        try
        {
            // A null deserialization result falls back to the catalog's default condition for the
            // key.
            return JsonSerializer.Deserialize<ConditionNode>(json.ToJsonString(), RuleJson.Options) ?? RuleCatalog.CreateCondition(key);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or KeyNotFoundException)
        {
            // Only these three exception types become an error message; any other exception
            // propagates to the caller.
            error = ex.Message;
            return null;
        }
    }

    private static RuleActionItem BuildAction(GraphNode node, List<GraphIssue> issues)
    {
        // A definition without an ActionType yields the enum's default value.
        var action = ActionFromData(node.Def.ActionType.GetValueOrDefault(), node.Data);
        // The config is parsed only to validate it. The action is returned even when parsing
        // fails, so it stays in its list alongside the error.
        try { _ = action.GetConfigObject(); }
        catch (JsonException ex) { issues.Add(new GraphIssue(node.Id, $"'{node.Def.Label}' has invalid settings: {ex.Message}", IsError: true)); }
        return action;
    }

    /// <summary>The live action for an action type with the node's settings applied.</summary>
    public static RuleActionItem ActionFromData(ActionType type, JsonObject data)
    {
        var action = RuleCatalog.CreateAction(type);
        var config = new JsonObject();
        foreach (var (k, v) in data)
        {
            if (k.StartsWith('_')) continue;
            config[k] = v?.DeepClone();
        }
        // The config excludes _label and _when. When is set only if _when holds a name that
        // matches the enum, ignoring case; otherwise the catalog default stays.
        action.ConfigJson = config.ToJsonString();
        if (data[WhenKey] is JsonValue wv && Enum.TryParse<ActionWhen>(wv.ToString(), ignoreCase: true, out var when))
            action.When = when;
        return action;
    }

    // ─── tree -> graph ─────────────────────────────────────────────

    public string TreeToGraph(ConditionNode? condition, IReadOnlyList<RuleActionItem> thenActions, IReadOnlyList<RuleActionItem>? elseActions, TriggerScope? scope = null, RuleNames? names = null)
    {
        names ??= RuleNames.None;
        var graph = new GraphBuilder();
        // Shared by every call of Place, so leaves take consecutive rows in depth-first order.
        var nextRow = 0;

        // 1. conditions: a logic group after its children, a plain condition as-is
        int? rootId = null;
        double rootRow = 0;

        // The whole tree is placed first so that the root's column and row are known when the
        // actions are laid out.
        if (condition is not null) rootId = Place(condition, out rootRow);

        // Actions go one column right of the root, or into column 1 beside the trigger when there
        // is no condition.
        int column = rootId is null ? 1 : graph.Column(rootId.Value) + 1;

        // 2. actions, one per row. With a group: against the gate (output_1 from a
        // group is its "then" branch).
        var thenList = thenActions ?? [];
        var elseList = elseActions ?? [];
        // Centres the then-actions on the root row. A root at y=220 (row 2) with 3 actions gives 2
        // - 1 = 1, so they take rows 1 to 3. Max keeps the start at row 0 or later.
        var startRow = rootId is null ? 0 : Math.Max(0, (int)Math.Round(rootRow / RowHeight) - (thenList.Count - 1) / 2);

        var actionIds = new List<int>();
        foreach (var a in thenList)
            actionIds.Add(graph.Add(RuleCatalog.For(a.ActionType), ActionData(a, names), column, startRow++ * RowHeight, inputs: [In], outputs: []));

        var elseIds = new List<int>();
        // Leaves one empty row between the then block and the else block.
        if (elseList.Count > 0) startRow++;
        foreach (var a in elseList)
            elseIds.Add(graph.Add(RuleCatalog.For(a.ActionType), ActionData(a, names), column, startRow++ * RowHeight, inputs: [In], outputs: []));

        // 3. trigger, vertically centred on the chain
        var triggerY = rootId is not null ? rootRow : actionIds.Count > 0 ? graph.Y(actionIds[0]) : 0;
        // The trigger is added last, so it gets the highest id, and it sits at column 0, level
        // with the root or with the first action.
        var triggerId = graph.Add(RuleCatalog.Get("trigger"), TriggerData(scope, names), column: 0, y: triggerY, inputs: [], outputs: [TriggerOut]);

        // 4. edges
        foreach (var leaf in graph.Leaves)
            graph.Connect(triggerId, TriggerOut, leaf, In);
        // Every plain condition was marked as a leaf, so the trigger feeds each leaf. Here the
        // root's output port is chosen by its kind: a group's then port, or a plain condition's
        // only output.
        if (rootId is not null)
        {
            var root = rootId.Value;
            var rootOut = condition is LogicalGroup ? GroupThen : Out;
            foreach (var aid in actionIds) graph.Connect(root, rootOut, aid, In);
            foreach (var aid in elseIds) graph.Connect(root, GroupElse, aid, In);
        }
        else
        {
            // No condition at all: the Trigger hands straight to every action.
            foreach (var aid in actionIds) graph.Connect(triggerId, TriggerOut, aid, In);
        }

        return graph.ToJson();

        // Post-order layout: children are placed first, so a group goes one column right of its
        // deepest child, at the mean of the child ys. Children at y 0 and 220 put the group at
        // 110. A group with no members takes a fresh row; leaves are always in column 1.
        int Place(ConditionNode node, out double y)
        {
            var def = RuleCatalog.For(node);
            var data = LeafData(node, names);
            if (node is LogicalGroup group)
            {
                var childIds = new List<int>();
                var childYs = new List<double>();
                var maxColumn = 0;
                foreach (var child in group.Nodes)
                {
                    var childId = Place(child, out var childY);
                    childIds.Add(childId);
                    childYs.Add(childY);
                    maxColumn = Math.Max(maxColumn, graph.Column(childId));
                }
                y = childYs.Count == 0 ? nextRow++ * RowHeight : childYs.Average();
                var groupId = graph.Add(def, data, maxColumn + 1, y, inputs: [In], outputs: [GroupThen, GroupElse]);
                // Children connect from output_1 into the group's input, which GraphToTree reads
                // back as membership.
                foreach (var childId in childIds) graph.Connect(childId, Out, groupId, In);
                return groupId;
            }
            y = nextRow++ * RowHeight;
            var leafId = graph.Add(def, data, 1, y, inputs: [In], outputs: [Out]);
            graph.MarkLeaf(leafId);
            return leafId;
        }
    }

    /// <summary>The data a palette-instantiated node of this shape gets.</summary>
    public static JsonObject LeafData(ConditionNode node, RuleNames? names = null)
    {
        // Serialize the live node, drop its type tag (the palette key provides it),
        // and attach the human label the canvas shows.
        var json = JsonNode.Parse(JsonSerializer.Serialize<ConditionNode>(node, RuleJson.Options))!.AsObject();
        // The type tag is removed because ConditionFromData restores it from the palette key.
        json.Remove("type");
        if (node is LogicalGroup)
            json.Remove("Nodes"); // group members are children, re-serialized on save
        json[LabelKey] = RuleText.Describe(node, names);
        return json;
    }

    public static JsonObject ActionData(RuleActionItem action, RuleNames? names = null)
    {
        JsonObject config;
        // An unreadable or non-object config becomes an empty object, so the node can still be
        // drawn.
        try { config = JsonNode.Parse(string.IsNullOrWhiteSpace(action.ConfigJson) ? "{}" : action.ConfigJson) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { config = new JsonObject(); }
        config[LabelKey] = RuleText.Describe(action, names);
        // When is stored under _when, so ActionFromData keeps it out of the config while still
        // reading it back.
        if (action.When is { } when) config[WhenKey] = when.ToString();
        return config;
    }

    /// <summary>The HTML Drawflow renders inside a node.</summary>
    public static string NodeHtml(RuleNodeDef def, string? label) =>
        $"<div class=\"df-node-inner\"><span class=\"df-node-kind\"><i class=\"bi {def.Icon}\" aria-hidden=\"true\"></i>{System.Net.WebUtility.HtmlEncode(def.Label)}</span><span class=\"df-node-label\">{System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(label) ? def.Label : label)}</span></div>";

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    private static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    /// <summary>
    /// Both records compare by value, which Distinct relies on to merge repeated edges.
    /// </summary>
    private sealed record GraphNode(string Id, RuleNodeDef Def, JsonObject Data, double X, double Y);
    private sealed record Edge(string From, string FromPort, string To, string ToPort);

    /// <summary>Accumulates Drawflow nodes and their connection sets.</summary>
    private sealed class GraphBuilder
    {
        /// <summary>
        /// All maps are keyed by the id from _next. The column and y maps let Place and TreeToGraph
        /// read back where a node went.
        /// </summary>
        private readonly Dictionary<int, JsonObject> _nodes = new();
        private readonly Dictionary<int, int> _columns = new();
        private readonly Dictionary<int, double> _ys = new();
        private readonly List<int> _leaves = new();
        /// <summary>
        /// Ids start at 1 and are written as Drawflow's node keys and "id" values.
        /// </summary>
        private int _next = 1;

        /// <summary>Ids with nothing beneath them, the finished conditions a fresh
        /// trigger should wire into.</summary>
        public IReadOnlyList<int> Leaves => _leaves;
        public int Column(int id) => _columns[id];
        public double Y(int id) => _ys[id];
        public void MarkLeaf(int id) => _leaves.Add(id);

        /// <summary>
        /// Each listed port gets an empty connections array so that Connect can append to it. Only
        /// ports named here exist on the node.
        /// </summary>
        public int Add(RuleNodeDef def, JsonObject data, int column, double y, string[] inputs, string[] outputs)
        {
            var id = _next++;
            var inputsObj = new JsonObject();
            foreach (var i in inputs) inputsObj[i] = new JsonObject { ["connections"] = new JsonArray() };
            var outputsObj = new JsonObject();
            foreach (var o in outputs) outputsObj[o] = new JsonObject { ["connections"] = new JsonArray() };

            // The label shown in the node's HTML comes from the _label the data already carries.
            var label = data[LabelKey]?.GetValue<string>();
            _nodes[id] = new JsonObject
            {
                ["id"] = id,
                ["name"] = def.Key,
                ["data"] = data,
                ["class"] = Cyrerix.Models.RuleCatalog.CssClass(def.Kind),
                ["html"] = GraphConverter.NodeHtml(def, label),
                ["typenode"] = false,
                ["inputs"] = inputsObj,
                ["outputs"] = outputsObj,
                ["pos_x"] = OriginX + column * ColumnWidth,
                ["pos_y"] = OriginY + y,
            };
            _columns[id] = column;
            _ys[id] = y;
            return id;
        }

        public void Connect(int from, string fromPort, int to, string toPort)
        {
            // Records the edge on both ends, as Drawflow does. The source's entry names the
            // target's input under "output", and the target's entry names the source's port under
            // "input".
            var outConns = _nodes[from]["outputs"]![fromPort]!["connections"]!.AsArray();
            outConns.Add(new JsonObject { ["node"] = to.ToString(), ["output"] = toPort });
            var inConns = _nodes[to]["inputs"]![toPort]!["connections"]!.AsArray();
            inConns.Add(new JsonObject { ["node"] = from.ToString(), ["input"] = fromPort });
        }

        public string ToJson()
        {
            var ordered = new JsonObject();
            // Nodes are emitted in ascending id order, keyed by the id as a string.
            foreach (var (id, node) in _nodes.OrderBy(kv => kv.Key)) ordered[id.ToString()] = node;
            return new JsonObject
            {
                ["drawflow"] = new JsonObject
                {
                    ["Home"] = new JsonObject { ["data"] = ordered },
                },
            }.ToJsonString();
        }
    }
}
