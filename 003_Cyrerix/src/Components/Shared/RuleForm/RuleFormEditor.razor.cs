/*
 * Renders a rule as a stacked form of When, If, Then, Otherwise and Settings sections by building
 * the Blazor render tree by hand. It edits the passed-in RuleFormModel and Rule objects directly.
 * Each handler that mutates them ends by calling Changed, which raises OnChanged so the parent can
 * autosave. Purely visual state (which chip is expanded, whether Otherwise is open, whether the
 * picker shows) lives in private fields and does not raise it. Adding a node takes two steps: a
 * button stores the target in _picker, BuildRenderTree then shows a NodePicker, and Pick routes
 * the chosen definition into the stored target list.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Components.Shared.RuleNodeEditors;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleForm;

/// <summary>
/// The rule editor as a form: plain-language sections (When / If / Then / Otherwise)
/// plus settings, instead of a canvas. <see cref="Model"/> is the live, mutable projection;
/// everything here edits it in place, and <see cref="Changed"/> (autosave) fires per edit.
/// </summary>
public class RuleFormEditor : ComponentBase
{
    /// <summary>
    /// Edited in place: the Conditions, Then and Else lists are added to and removed from directly,
    /// so the parent holding the same object sees every change without anything being handed back.
    /// </summary>
    [Parameter, EditorRequired] public RuleFormModel Model { get; set; } = null!;
    /// <summary>
    /// Holds the settings that the Settings section writes straight onto: description, notify
    /// interval, incident grouping, auto-resolve and resolve-on-restore.
    /// </summary>
    [Parameter, EditorRequired] public Rule Rule { get; set; } = null!;
    /// <summary>
    /// Passed through unchanged to every ConditionChip and ActionChip; this component never reads
    /// it itself.
    /// </summary>
    [Parameter] public RuleNames Names { get; set; } = null!;
    /// <summary>
    /// When true, the add and remove buttons are not rendered at all, and inputs and chips get
    /// disabled or ReadOnly; the Otherwise header still toggles because that is only view state.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }
    /// <summary>
    /// Raised through Changed after each edit to Model or Rule; not raised when chips expand or
    /// collapse or when the picker opens or closes.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    // Scope-scoped id prefix so any number of editors on a page never collide.
    private readonly string _uid = $"rf-{Guid.NewGuid():N}";

    /// <summary>
    /// Text view of MinNotifyIntervalMinutes for the number input; null shows as an empty string,
    /// which displays the placeholder.
    /// </summary>
    private string Notify
    {
        get => Rule.MinNotifyIntervalMinutes?.ToString() ?? "";
        set
        {
            // Anything other than a positive integer clears the interval: "15" stores 15, while
            // "0", "-5", "1.5", "" and "abc" all store null.
            Rule.MinNotifyIntervalMinutes =
                int.TryParse(value, out var n) && n > 0 ? n : null;
        }
    }

    /// <summary>
    /// Same text projection as Notify, over AutoResolveAfterMinutes; an empty value shows the
    /// "Never" placeholder.
    /// </summary>
    private string AutoResolve
    {
        get => Rule.AutoResolveAfterMinutes?.ToString() ?? "";
        set
        {
            // Same rule as Notify: only a parsed value above zero is kept, so "30" stores 30 and
            // "0" turns auto-resolve off by storing null.
            Rule.AutoResolveAfterMinutes =
                int.TryParse(value, out var n) && n > 0 ? n : null;
        }
    }

    // Section copy is keyed off the scope (person vs place vs device wording).
    private TriggerKindInfo.Info _trigger => TriggerKindInfo.For(Model.Scope.Kind);

    // one open row / action at a time (click a chip to edit, click again to close)
    private string? _expanded;
    /// <summary>
    /// Matched by reference rather than by a key string, and independent of _expanded, so one
    /// condition chip and one action chip can be open together.
    /// </summary>
    private RuleActionItem? _expandedAction;
    /// <summary>
    /// Controls whether the Otherwise body is rendered; this is view state only, so toggling it
    /// never calls Changed.
    /// </summary>
    private bool _elseOpen;

    // where the "add node" picker goes: a new top-level condition, or an alternative
    // inside an existing "any of" group
    private (RuleNodeKind Kind, RuleFormRow? Group, bool ToElse)? _picker;

    /// <summary>
    /// Because the value is OR-ed, this can only open the section: while Else has actions, every
    /// parameter update reopens it even after the user collapsed it, and with no actions it keeps
    /// whatever state it had.
    /// </summary>
    protected override void OnParametersSet()
    {
        // a loaded rule that already has Else actions shouldn't start collapsed
        _elseOpen |= Model.Else.Count > 0;
    }

    /// <summary>
    /// Uses fixed sequence numbers, and the loops reuse the same numbers on each iteration.
    /// Repeated elements therefore get SetKey, so the diff matches items by identity rather than by
    /// position when rows are added or removed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule-form");

        // When
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "panel rule-form-card");
        builder.AddAttribute(4, "aria-labelledby", _uid + "-when");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "class", "rule-form-heading");
        builder.AddAttribute(7, "id", _uid + "-when");
        builder.AddMarkupContent(8, "<span class=\"rule-form-step\">When</span> ");
        // _trigger is recomputed on each access, so the heading follows Model.Scope.Kind if the
        // scope editor below changes it.
        builder.AddContent(9, _trigger.Heading);
        builder.CloseElement();
        builder.OpenComponent<TriggerScopeEditor>(10);
        builder.AddComponentParameter(11, "Node", Model.Scope);
        // TriggerScopeEditor edits Model.Scope itself; wiring its OnChanged to Changed makes scope
        // edits autosave like every other edit.
        builder.AddComponentParameter(12, "OnChanged", EventCallback.Factory.Create(this, Changed));
        builder.AddComponentParameter(13, "AutoCommit", true);
        builder.AddComponentParameter(14, "ReadOnly", ReadOnly);
        builder.CloseComponent();
        builder.CloseElement();

        // If
        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "panel rule-form-card");
        builder.AddAttribute(17, "aria-labelledby", _uid + "-if");
        builder.OpenElement(18, "h2");
        builder.AddAttribute(19, "class", "rule-form-heading");
        builder.AddAttribute(20, "id", _uid + "-if");
        builder.AddMarkupContent(21, "<span class=\"rule-form-step\">If</span> all of these hold…");
        builder.CloseElement();

        // The empty-state hint also comes from the scope-specific TriggerKindInfo wording.
        if (Model.Conditions.Count == 0)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "text-muted small mb-3");
            builder.AddContent(24, _trigger.EmptyIf);
            builder.CloseElement();
        }

        // Each row is either a single condition (Leaf set) or an "any of" group (Leaf null,
        // alternatives in AnyOf), all listed under the all-of heading.
        foreach (var row in Model.Conditions)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "rule-condition-row");
            // Keyed by row.Key so that removing a row in the middle does not carry chip state over
            // onto the next row.
            builder.SetKey(row.Key);

            if (row.Leaf is not null)
            {
                builder.OpenComponent<ConditionChip>(27);
                builder.AddComponentParameter(28, "Node", row.Leaf);
                builder.AddComponentParameter(29, "Names", Names);
                builder.AddComponentParameter(30, "ReadOnly", ReadOnly);
                // Top-level chips use the row key as their expand key; only one condition key is
                // stored, so opening one chip closes any other condition chip.
                builder.AddComponentParameter(31, "Expanded", _expanded == row.Key);
                builder.AddComponentParameter(32, "OnToggle", EventCallback.Factory.Create(this, () => Toggle(row.Key)));
                // For a single-condition row, removing the chip removes the whole row.
                builder.AddComponentParameter(33, "OnRemove", EventCallback.Factory.Create(this, () => RemoveRow(row)));
                builder.AddComponentParameter(34, "OnChanged", EventCallback.Factory.Create(this, Changed));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "rule-anyof");

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "rule-anyof-head");
                builder.AddMarkupContent(39, "<span class=\"rule-chip-kind\">Any of</span>");
                if (!ReadOnly)
                {
                    builder.OpenComponent<IconButton>(40);
                    builder.AddComponentParameter(41, "Icon", "bi-x-lg");
                    builder.AddComponentParameter(42, "Label", "Remove this group");
                    builder.AddComponentParameter(43, "Plain", true);
                    // Removes the group with all its alternatives at once, unlike a chip's own
                    // remove, which goes through RemoveFromGroup.
                    builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(row)));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                // Alternatives get positional keys of the form "rowKey:index"; for example, the
                // third leaf of row K is "K:2". Pick builds the same form when it expands a newly
                // added alternative.
                foreach (var (leaf, index) in row.AnyOf.Select((l, i) => (l, i)))
                {
                    var key = row.Key + ":" + index;
                    builder.OpenComponent<ConditionChip>(45);
                    builder.AddComponentParameter(46, "Node", leaf);
                    builder.AddComponentParameter(47, "Names", Names);
                    builder.AddComponentParameter(48, "ReadOnly", ReadOnly);
                    builder.AddComponentParameter(49, "Expanded", _expanded == key);
                    builder.AddComponentParameter(50, "OnToggle", EventCallback.Factory.Create(this, () => Toggle(key)));
                    builder.AddComponentParameter(51, "OnRemove", EventCallback.Factory.Create(this, () => RemoveFromGroup(row, leaf)));
                    builder.AddComponentParameter(52, "OnChanged", EventCallback.Factory.Create(this, Changed));
                    // Keyed by the leaf object itself, so the diff follows the node rather than
                    // its slot.
                    builder.SetKey(leaf);
                    builder.CloseComponent();
                }

                if (!ReadOnly)
                {
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "type", "button");
                    builder.AddAttribute(55, "class", "link-btn x-small mt-1");
                    // Aims the picker at this group, so Pick appends the chosen condition to its
                    // AnyOf instead of creating a new row.
                    builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(RuleNodeKind.Condition, row)));
                    builder.AddMarkupContent(57, "<i class=\"bi bi-plus me-1\" aria-hidden=\"true\"></i>Add alternative");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // In read-only mode the add buttons are left out entirely rather than disabled.
        if (!ReadOnly)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "d-flex flex-wrap gap-2 mt-2");

            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "btn-ghost");
            // A null group means the picked condition becomes a new single-condition row.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(RuleNodeKind.Condition, null)));
            builder.AddMarkupContent(64, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add condition");
            builder.CloseElement();

            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "class", "btn-ghost");
            // Creates the group right away and then opens the picker; see AddAnyOfGroup.
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAnyOfGroup));
            builder.AddAttribute(69, "title", "A group where one of several conditions is enough");
            builder.AddMarkupContent(70, "<i class=\"bi bi-diagram-2 me-1\" aria-hidden=\"true\"></i>Add \"any of\" group");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // Then
        builder.OpenElement(71, "section");
        builder.AddAttribute(72, "class", "panel rule-form-card");
        builder.AddAttribute(73, "aria-labelledby", _uid + "-then");
        builder.OpenElement(74, "h2");
        builder.AddAttribute(75, "class", "rule-form-heading");
        builder.AddAttribute(76, "id", _uid + "-then");
        builder.AddMarkupContent(77, "<span class=\"rule-form-step\">Then</span> do this…");
        builder.CloseElement();

        // Only a hint: this component does not block an empty Then list.
        if (Model.Then.Count == 0)
            builder.AddMarkupContent(78, "<p class=\"text-muted small mb-3\">No actions yet: add at least one, or the rule does nothing.</p>");

        foreach (var a in Model.Then)
        {
            builder.OpenComponent<ActionChip>(79);
            builder.AddComponentParameter(80, "Action", a);
            builder.AddComponentParameter(81, "Names", Names);
            builder.AddComponentParameter(82, "ReadOnly", ReadOnly);
            // Expansion is decided by reference comparison with _expandedAction, so actions need
            // no key string.
            builder.AddComponentParameter(83, "Expanded", ReferenceEquals(_expandedAction, a));
            builder.AddComponentParameter(84, "OnToggle", EventCallback.Factory.Create(this, () => ToggleAction(a)));
            // Removes the captured item from Then and then autosaves; the item's SetKey lets the
            // remaining chips keep their own state.
            builder.AddComponentParameter(85, "OnRemove", EventCallback.Factory.Create(this, () =>
            {
                Model.Then.Remove(a);
                return Changed();
            }));
            builder.AddComponentParameter(86, "OnChanged", EventCallback.Factory.Create(this, Changed));
            builder.SetKey(a);
            builder.CloseComponent();
        }

        if (!ReadOnly)
        {
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "type", "button");
            builder.AddAttribute(89, "class", "btn-ghost mt-2");
            // Action picks go to Then by default; the Otherwise button passes toElse to route them
            // to Else instead.
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(RuleNodeKind.Action, null)));
            builder.AddMarkupContent(91, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add action");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Otherwise
        builder.OpenElement(92, "section");
        builder.AddAttribute(93, "class", "panel rule-form-card");
        builder.AddAttribute(94, "aria-labelledby", _uid + "-else");
        // The Otherwise heading is a button that collapses the section, and aria-expanded mirrors
        // _elseOpen.
        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "rule-form-heading rule-form-collapse");
        builder.AddAttribute(98, "id", _uid + "-else");
        builder.AddAttribute(99, "aria-expanded", _elseOpen ? "true" : "false");
        // Flips view state only, so no Changed call follows.
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _elseOpen = !_elseOpen));
        builder.OpenElement(101, "i");
        builder.AddAttribute(102, "class", "bi " + (_elseOpen ? "bi-chevron-down" : "bi-chevron-right") + " me-1");
        builder.AddAttribute(103, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(104, "<span class=\"rule-form-step\">Otherwise</span> ");
        // Shows the count while the section is collapsed: 0 gives "(no actions)", 1 gives "(1
        // action)" and 3 gives "(3 actions)".
        builder.AddContent(105, Model.Else.Count == 0
            ? "(no actions)"
            : $"({Model.Else.Count} action{(Model.Else.Count == 1 ? "" : "s")})");
        builder.CloseElement();

        // The help text, Else chips and add button are only built while the section is open.
        if (_elseOpen)
        {
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "class", "text-muted small mb-3");
            builder.AddContent(108, _trigger.ElseHelp);
            builder.CloseElement();

            foreach (var a in Model.Else)
            {
                builder.OpenComponent<ActionChip>(109);
                builder.AddComponentParameter(110, "Action", a);
                builder.AddComponentParameter(111, "Names", Names);
                builder.AddComponentParameter(112, "ReadOnly", ReadOnly);
                builder.AddComponentParameter(113, "Expanded", ReferenceEquals(_expandedAction, a));
                builder.AddComponentParameter(114, "OnToggle", EventCallback.Factory.Create(this, () => ToggleAction(a)));
                builder.AddComponentParameter(115, "OnRemove", EventCallback.Factory.Create(this, () =>
                {
                    // Removing the last Else action leaves _elseOpen unchanged, so the section
                    // stays open showing just the help text and the add button.
                    Model.Else.Remove(a);
                    return Changed();
                }));
                builder.AddComponentParameter(116, "OnChanged", EventCallback.Factory.Create(this, Changed));
                builder.SetKey(a);
                builder.CloseComponent();
            }

            if (!ReadOnly)
            {
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "type", "button");
                builder.AddAttribute(119, "class", "btn-ghost mt-2");
                // The third argument routes the picked action into Else, and Pick then forces the
                // section open.
                builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(RuleNodeKind.Action, null, true)));
                builder.AddMarkupContent(121, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add else action");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Settings
        builder.OpenElement(122, "section");
        builder.AddAttribute(123, "class", "panel rule-form-card");
        builder.AddAttribute(124, "aria-labelledby", _uid + "-set");
        builder.OpenElement(125, "h2");
        builder.AddAttribute(126, "class", "rule-form-heading");
        builder.AddAttribute(127, "id", _uid + "-set");
        builder.AddMarkupContent(128, "<span class=\"rule-form-step\">Settings</span>");
        builder.CloseElement();

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "row g-3");

        // description
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "col-12");
        builder.OpenElement(133, "label");
        builder.AddAttribute(134, "class", "field-label");
        builder.AddAttribute(135, "for", _uid + "-desc");
        builder.AddContent(136, "Description ");
        builder.AddMarkupContent(137, "<span class=\"text-muted fw-normal\">(optional)</span>");
        builder.CloseElement();
        builder.OpenElement(138, "textarea");
        builder.AddAttribute(139, "id", _uid + "-desc");
        builder.AddAttribute(140, "class", "field-input");
        builder.AddAttribute(141, "rows", "2");
        // Passed as a bool; Blazor leaves the attribute out when it is false.
        builder.AddAttribute(142, "disabled", ReadOnly);
        builder.AddAttribute(143, "placeholder", "What is this rule for? Shown in the rules list.");
        // The value is written back only on the change event, when the field loses focus, rather
        // than on every keystroke, so autosave fires once per edit.
        builder.AddAttribute(144, "value", BindConverter.FormatValue(Rule.Description));
        builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            Rule.Description = value;
            return Changed();
        }, Rule.Description));
        // Tells the renderer that this onchange handler updates value, so it keeps the DOM value
        // in step with what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // notify interval
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "col-12 col-md-6");
        builder.OpenElement(148, "label");
        builder.AddAttribute(149, "class", "field-label");
        builder.AddAttribute(150, "for", _uid + "-notify");
        builder.AddContent(151, "Notify at most every (minutes)");
        builder.CloseElement();
        builder.OpenElement(152, "input");
        builder.AddAttribute(153, "id", _uid + "-notify");
        builder.AddAttribute(154, "class", "field-input");
        builder.AddAttribute(155, "type", "number");
        builder.AddAttribute(156, "inputmode", "numeric");
        builder.AddAttribute(157, "min", "1");
        builder.AddAttribute(158, "disabled", ReadOnly);
        builder.AddAttribute(159, "placeholder", "Every time");
        // Bound through the Notify string property rather than the int?, so parsing and the
        // positive-only rule stay in one place.
        builder.AddAttribute(160, "value", BindConverter.FormatValue(Notify, CultureInfo.InvariantCulture));
        builder.AddAttribute(161, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            // A null from the binder is treated as empty, which Notify turns into a null interval.
            Notify = value ?? "";
            return Changed();
        }, Notify, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(162, "<div class=\"field-help\">Per source. Emails and webhooks inside this window are skipped; incidents still update.</div>");
        builder.CloseElement();

        // incident grouping
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "col-12 col-md-6");
        builder.OpenElement(165, "label");
        builder.AddAttribute(166, "class", "field-label");
        builder.AddAttribute(167, "for", _uid + "-group");
        builder.AddContent(168, "Group incidents");
        builder.CloseElement();
        builder.OpenElement(169, "select");
        builder.AddAttribute(170, "id", _uid + "-group");
        builder.AddAttribute(171, "class", "field-input");
        builder.AddAttribute(172, "disabled", ReadOnly);
        builder.AddAttribute(173, "value", BindConverter.FormatValue(Rule.IncidentGrouping));
        // The binder converts the selected option's value back into an IncidentGrouping before it
        // is stored.
        builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder<IncidentGrouping>(this, value =>
        {
            Rule.IncidentGrouping = value;
            return Changed();
        }, Rule.IncidentGrouping));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(175, "option");
        // Option values are the enum values passed as objects, so they render as the same text
        // that FormatValue produces for the select and that the binder parses back.
        builder.AddAttribute(176, "value", (object)IncidentGrouping.PerSource);
        builder.AddContent(177, "Per sensor or person");
        builder.CloseElement();
        builder.OpenElement(178, "option");
        builder.AddAttribute(179, "value", (object)IncidentGrouping.PerSite);
        builder.AddContent(180, "Per place (sensors corroborate)");
        builder.CloseElement();
        builder.OpenElement(181, "option");
        builder.AddAttribute(182, "value", (object)IncidentGrouping.PerRule);
        builder.AddContent(183, "One for the whole organisation");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // auto-resolve
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "col-12 col-md-6");
        builder.OpenElement(186, "label");
        builder.AddAttribute(187, "class", "field-label");
        builder.AddAttribute(188, "for", _uid + "-auto");
        builder.AddContent(189, "Auto-resolve after (minutes without events)");
        builder.CloseElement();
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "id", _uid + "-auto");
        builder.AddAttribute(192, "class", "field-input");
        builder.AddAttribute(193, "type", "number");
        builder.AddAttribute(194, "inputmode", "numeric");
        builder.AddAttribute(195, "min", "1");
        builder.AddAttribute(196, "disabled", ReadOnly);
        builder.AddAttribute(197, "placeholder", "Never");
        // Bound through AutoResolve, so clearing the field or entering 0 stores null.
        builder.AddAttribute(198, "value", BindConverter.FormatValue(AutoResolve, CultureInfo.InvariantCulture));
        builder.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            AutoResolve = value ?? "";
            return Changed();
        }, AutoResolve, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // resolve on restore
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "col-12 col-md-6 d-flex align-items-end");
        builder.OpenElement(202, "label");
        builder.AddAttribute(203, "class", "d-flex align-items-center gap-2 mb-2");
        builder.AddAttribute(204, "style", "cursor:pointer;");
        builder.OpenElement(205, "span");
        builder.AddAttribute(206, "class", "toggle-switch");
        builder.OpenElement(207, "input");
        builder.AddAttribute(208, "type", "checkbox");
        builder.AddAttribute(209, "disabled", ReadOnly);
        builder.AddAttribute(210, "aria-label", "Resolve when the source restores");
        // A checkbox binds through checked, so the matching SetUpdatesAttributeName below names
        // "checked" instead of "value".
        builder.AddAttribute(211, "checked", BindConverter.FormatValue(Rule.ResolveOnRestore));
        builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) =>
        {
            Rule.ResolveOnRestore = value;
            return Changed();
        }, Rule.ResolveOnRestore));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(213, "<span class=\"toggle-track\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(214, "<span class=\"field-label mb-0\">Resolve when the source restores</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The picker is rendered after all sections, and only while _picker holds a target.
        if (_picker is { } picker)
        {
            builder.OpenComponent<NodePicker>(215);
            builder.AddComponentParameter(216, "Kind", picker.Kind);
            builder.AddComponentParameter(217, "OnPick", EventCallback.Factory.Create<RuleNodeDef>(this, Pick));
            // Closing without a pick only drops the target; an "any of" group created by
            // AddAnyOfGroup stays in Conditions, empty, until it is filled or removed.
            builder.AddComponentParameter(218, "OnClose", EventCallback.Factory.Create(this, () => { _picker = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Single exit point for autosave; each handler that mutates Model or Rule returns or awaits
    /// this.
    /// </summary>
    private Task Changed() => OnChanged.InvokeAsync();
    /// <summary>
    /// Clicking the open chip closes it by setting null, and clicking another replaces it. For
    /// example, with "K" open, toggling "K:0" leaves only "K:0" open.
    /// </summary>
    private void Toggle(string key) => _expanded = _expanded == key ? null : key;
    private void ToggleAction(RuleActionItem a) =>
        _expandedAction = ReferenceEquals(_expandedAction, a) ? null : a;

    /// <summary>
    /// Records where the next pick goes; a non-null tuple is what makes BuildRenderTree show the
    /// NodePicker.
    /// </summary>
    private void OpenPicker(RuleNodeKind kind, RuleFormRow? group, bool toElse = false) =>
        _picker = (kind, group, toElse);

    private async Task Pick(RuleNodeDef def)
    {
        // Requires an open picker; the target is read and cleared before any list is touched, so
        // the picker is gone on the next render.
        var (kind, group, toElse) = _picker!.Value;
        _picker = null;

        if (kind == RuleNodeKind.Action)
        {
            // Relies on an action definition carrying an ActionType; the new item comes from
            // RuleCatalog.
            var a = RuleCatalog.CreateAction(def.ActionType!.Value);
            (toElse ? Model.Else : Model.Then).Add(a);
            // Opens Otherwise so the new action's chip is visible.
            if (toElse) _elseOpen = true;
            // For the same reason, conditions added below set _expanded to the key the render loop
            // will compute for them.
            _expandedAction = a;      // open it for editing right away
        }
        else
        {
            var leaf = RuleCatalog.CreateCondition(def.Key);
            if (group is not null)
            {
                group.AnyOf.Add(leaf);
                // Expands the new alternative by its positional key; a group that now holds 3
                // leaves expands "Key:2", matching the loop's index.
                _expanded = group.Key + ":" + (group.AnyOf.Count - 1);
            }
            else
            {
                // Wraps the leaf in a single-condition row, whose Key becomes the expand key.
                var row = RuleFormRow.Single(leaf);
                Model.Conditions.Add(row);
                _expanded = row.Key;
            }
        }

        // Autosave runs only after both the model and the view state have been updated.
        await Changed();
    }

    /// <summary>
    /// An empty "any of" group; immediately opens the picker to fill it. Adding the
    /// group on click (rather than from the picker's result) is what keeps the form
    /// position-stable.
    /// </summary>
    private Task AddAnyOfGroup()
    {
        // Starts with no alternatives; the picker supplies the first one.
        var group = RuleFormRow.Any([]);
        Model.Conditions.Add(group);
        // The picker targets this exact group object, so Pick appends into it by reference.
        OpenPicker(RuleNodeKind.Condition, group);
        return Changed();
    }

    private Task RemoveRow(RuleFormRow row)
    {
        // Used both for single-condition rows and for whole groups.
        Model.Conditions.Remove(row);
        return Changed();
    }

    private Task RemoveFromGroup(RuleFormRow row, ConditionNode leaf)
    {
        row.AnyOf.Remove(leaf);
        if (row.AnyOf.Count == 0) Model.Conditions.Remove(row);   // last leaf out removes the group
        return Changed();
    }
}
