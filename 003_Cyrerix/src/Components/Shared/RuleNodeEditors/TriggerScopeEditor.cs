/*
 * Builds the Trigger node inspector as a hand-written Blazor render tree and writes each edit
 * straight into the bound node. OnInitializedAsync fills the lookup lists once. BuildRenderTree
 * then picks sections from Node.Kind through the Show/Is predicates. Click and change handlers
 * mutate Node and then go through Changed, or through the base class's Toggle helper. EditorApply
 * ends the form and is handed Commit together with the AutoCommit and ReadOnly flags. Because
 * every section reads Node at render time, changing the kind or the sources makes the next render
 * show or hide whole sections.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// Inspector content of a Trigger node: the event families it listens to plus the kind specific scope
/// (sensors, people, alarm panels, zone numbers, event natures, or a schedule with its edges). Loads the
/// lookup lists once and writes back on every change.
/// </summary>
public class TriggerScopeEditor : RuleNodeEditorBase<TriggerScope>
{
    /// <summary>
    /// Resolved by dependency injection and used only in OnInitializedAsync to fill the lookup
    /// fields below.
    /// </summary>
    [Inject]
    private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>
    /// Lookup caches filled once in OnInitializedAsync and only read while rendering; they start
    /// empty, so the first render shows empty lists.
    /// </summary>
    private List<Sensor> _sensors = [];
    private List<Person> _persons = [];
    private List<AlarmPanel> _panels = [];
    private List<Schedule> _schedules = [];
    private IReadOnlyList<ProfileLookup> _profiles = [];
    /// <summary>
    /// Set only after the matching lookup has been awaited, so the empty and missing-item messages
    /// stay hidden until the data really arrived.
    /// </summary>
    private bool _schedulesLoaded;
    private bool _profilesLoaded;
    /// <summary>
    /// View-only state for the sensor search box; it narrows the rendered checkboxes but is never
    /// written to the node or saved.
    /// </summary>
    private string _sensorFilter = "";

    /// <summary>
    /// Category choices shown as icon buttons when the trigger listens to any event.
    /// </summary>
    private static readonly (TriggerSource Source, string Label, string Icon)[] Sources =
    [
        (TriggerSource.Sensor, "Sensors", "bi-cpu"),
        (TriggerSource.Person, "People", "bi-person"),
        (TriggerSource.Panel, "Alarm panels", "bi-shield"),
    ];

    /// <summary>
    /// The pressed state of each edge button comes from Node.ListensTo, and a click goes through
    /// ToggleEdge.
    /// </summary>
    private static readonly (ScheduleEdge Edge, string Label)[] Edges =
    [
        (ScheduleEdge.Start, "Becomes active"),
        (ScheduleEdge.End, "Becomes inactive"),
    ];

    /// <summary>
    /// Event type strings stored in Node.EventTypes for the Arming kind; both the pressed check and
    /// ToggleChange compare them case-insensitively.
    /// </summary>
    private static readonly (string Type, string Label)[] ArmingChanges =
    [
        ("ProfileArmed", "Is armed"),
        ("ProfileDisarmed", "Is disarmed"),
        ("ArmRefused", "Cannot be armed"),
    ];

    /// <summary>
    /// These predicates are re-evaluated on every render, so a kind change from ChooseKind
    /// immediately shows or hides sections.
    /// </summary>
    private bool IsSchedule => Node.Kind == TriggerKind.Schedule;
    private bool IsArming => Node.Kind == TriggerKind.Arming;
    private bool IsCondition => Node.Kind == TriggerKind.Condition;
    private bool IsAny => Node.Kind == TriggerKind.Any;
    /// <summary>
    /// For the Any kind an empty Sources set still shows sensors, while people and panels need an
    /// explicit pick; Any with Sources {Person} shows people only. The Condition kind shows both
    /// sensors and people.
    /// </summary>
    private bool ShowSensors => Node.Kind is TriggerKind.Sensor or TriggerKind.Condition
                                 || (IsAny && (Node.Sources.Count == 0 || Node.Sources.Contains(TriggerSource.Sensor)));
    private bool ShowPeople => Node.Kind is TriggerKind.Person or TriggerKind.Condition
                                || (IsAny && Node.Sources.Contains(TriggerSource.Person));
    private bool ShowPanels => Node.Kind == TriggerKind.Panel
                                || (IsAny && Node.Sources.Contains(TriggerSource.Panel));
    /// <summary>
    /// The limit-crossing checkbox is offered only for the Sensor and Any kinds.
    /// </summary>
    private bool ShowLimitEvents => Node.Kind is TriggerKind.Sensor or TriggerKind.Any;
    /// <summary>
    /// Event natures are offered only for these four kinds and are hidden for every other kind,
    /// such as Schedule, Arming and Condition.
    /// </summary>
    private bool ShowNatures => Node.Kind is TriggerKind.Sensor or TriggerKind.Person or TriggerKind.Panel or TriggerKind.Any;

    /// <summary>
    /// Text view of the zone list for the zone input: the getter joins with ", " and the setter
    /// parses and normalises.
    /// </summary>
    private string Zones
    {
        get => string.Join(", ", Node.ZoneNumbers);
        // Splits on commas, spaces and semicolons, turns unparsable tokens into -1 and then drops
        // every negative value and every duplicate. Example: "1, 2;x 2 -3" gives 1, 2, -1, 2, -3
        // and ends as [1, 2], which the getter shows as "1, 2". Empty input gives an empty list,
        // which the label presents as all zones.
        set => Node.ZoneNumbers = [.. value
            .Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var z) ? z : -1)
            .Where(z => z >= 0)
            .Distinct()];
    }

    /// <summary>
    /// Emits the sections in a fixed order: kind, then the kind-specific blocks, then the shared
    /// sensor, people, panel, nature and limit blocks, and last the apply bar. Sequence numbers are
    /// fixed per source position so Blazor's diff can match frames between renders. Loop bodies
    /// reuse the same numbers on each iteration, and the numbers only rise through the method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Kind of trigger
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "id", Uid + "-kind");
        builder.AddContent(5, "Type of trigger");
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex flex-wrap gap-1 mt-1");
        builder.AddAttribute(9, "role", "group");
        builder.AddAttribute(10, "aria-labelledby", Uid + "-kind");
        // One toggle button per kind; aria-pressed and the "active" class both come from comparing
        // with Node.Kind.
        foreach (var choice in TriggerKindInfo.Choices)
        {
            // Copies the kind into a local so each button's click closure calls ChooseKind with
            // its own value.
            var kind = choice.Kind;
            var active = Node.Kind == kind;
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn-filter btn-filter-check " + (active ? "active" : ""));
            builder.AddAttribute(14, "aria-pressed", active ? "true" : "false");
            // A false bool attribute is omitted by Blazor and a true one is rendered, so every
            // button is disabled only in read-only mode.
            builder.AddAttribute(15, "disabled", ReadOnly);
            // Creating the callback with this as receiver makes the component re-render after
            // ChooseKind's task completes.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseKind(kind)));
            builder.OpenElement(17, "i");
            builder.AddAttribute(18, "class", "bi " + choice.Icon + " me-1");
            builder.AddAttribute(19, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(20, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "field-help");
        // Help text under the kind row follows the current kind through TriggerKindInfo.For.
        builder.AddContent(24, TriggerKindInfo.For(Node.Kind).Description);
        builder.CloseElement();
        builder.CloseElement();

        // Source filters apply only to the Any kind. Their selection feeds ShowSensors, ShowPeople
        // and ShowPanels, so toggling a source reveals or hides the matching section further down.
        if (IsAny)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "mb-3");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "field-label");
            builder.AddAttribute(29, "id", Uid + "-src");
            builder.AddContent(30, "Listen to ");
            // Raw markup is inserted as is; only constant strings are passed here.
            builder.AddMarkupContent(31, "<span class=\"text-muted fw-normal\">(none = everything)</span>");
            builder.CloseElement();
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "d-flex flex-wrap gap-1 mt-1");
            builder.AddAttribute(35, "role", "group");
            builder.AddAttribute(36, "aria-labelledby", Uid + "-src");
            foreach (var (source, label, icon) in Sources)
            {
                var active = Node.Sources.Contains(source);
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "btn-filter btn-filter-check " + (active ? "active" : ""));
                builder.AddAttribute(40, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(41, "disabled", ReadOnly);
                // Hands the source to the base class Toggle helper for Node.Sources.
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(Node.Sources, source)));
                builder.OpenElement(43, "i");
                builder.AddAttribute(44, "class", "bi " + icon + " me-1");
                builder.AddAttribute(45, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddContent(46, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The Schedule kind lists every loaded schedule as a checkbox and adds an edge selector,
        // which chooses whether the start or the end of the schedule fires the rule.
        if (IsSchedule)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "mb-3");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "field-label");
            builder.AddAttribute(51, "id", Uid + "-sc");
            builder.AddContent(52, "Schedules");
            builder.CloseElement();
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "rule-checklist");
            builder.AddAttribute(56, "role", "group");
            builder.AddAttribute(57, "aria-labelledby", Uid + "-sc");
            foreach (var schedule in _schedules)
            {
                // A checkbox is checked when the schedule's id is in Node.ScheduleIds; the
                // ChangeEventArgs value is ignored and the id is toggled instead.
                var chosen = Node.ScheduleIds.Contains(schedule.Id);
                builder.OpenElement(58, "label");
                builder.AddAttribute(59, "class", "filter-drop-item " + (chosen ? "active" : ""));
                builder.OpenElement(60, "input");
                builder.AddAttribute(61, "type", "checkbox");
                builder.AddAttribute(62, "checked", chosen);
                builder.AddAttribute(63, "disabled", ReadOnly);
                builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.ScheduleIds, schedule.Id)));
                builder.CloseElement();
                builder.OpenElement(66, "span");
                builder.AddContent(67, schedule.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            // Guarded by _schedulesLoaded so the notice does not appear during the render that
            // happens while the lookups are still loading.
            if (_schedulesLoaded && _schedules.Count == 0)
            {
                builder.AddMarkupContent(68, "<div class=\"text-muted x-small px-2 py-1\">No schedules defined yet. Create them on the Schedules page.</div>");
            }
            builder.CloseElement();
            // An empty schedule selection is always flagged. Otherwise the code checks for chosen
            // ids with no loaded schedule: ScheduleIds {5, 9} against loaded {5} finds 9 missing
            // and shows the second error.
            if (Node.ScheduleIds.Count == 0)
            {
                builder.AddMarkupContent(69, "<div class=\"field-error\" role=\"alert\">Choose a schedule; the rule never starts without one.</div>");
            }
            else if (_schedulesLoaded && Node.ScheduleIds.Any(id => _schedules.All(s => s.Id != id)))
            {
                builder.AddMarkupContent(70, "<div class=\"field-error\" role=\"alert\">A chosen schedule no longer exists; the rule does not start on it. Uncheck it.</div>");
            }
            builder.CloseElement();

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "mb-3");
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "field-label");
            builder.AddAttribute(76, "id", Uid + "-ed");
            builder.AddContent(77, "Starts the rule when the schedule");
            builder.CloseElement();
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "d-flex flex-wrap gap-1 mt-1");
            builder.AddAttribute(81, "role", "group");
            builder.AddAttribute(82, "aria-labelledby", Uid + "-ed");
            foreach (var (edge, label) in Edges)
            {
                // Pressed state is delegated to the node, and clicks go through ToggleEdge, which
                // saves only when the node reports a change.
                var active = Node.ListensTo(edge);
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "type", "button");
                builder.AddAttribute(85, "class", "btn-filter btn-filter-check " + (active ? "active" : ""));
                builder.AddAttribute(86, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(87, "disabled", ReadOnly);
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleEdge(edge)));
                builder.AddContent(89, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(91, "<div class=\"field-help\">To open a fresh incident each day, start the rule when the schedule becomes active and turn on \"resolve when the source restores\" in the rule's settings: the schedule becoming inactive then closes the incident.</div>");
            builder.CloseElement();
        }

        // The Arming kind picks profiles and arming outcomes. Unlike schedules, an empty selection
        // is valid here and means every profile or every outcome.
        if (IsArming)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "mb-3");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "field-label");
            builder.AddAttribute(96, "id", Uid + "-pr");
            builder.AddContent(97, "Profiles ");
            builder.AddMarkupContent(98, "<span class=\"text-muted fw-normal\">(none = every profile of the rule's place)</span>");
            builder.CloseElement();
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "rule-checklist");
            builder.AddAttribute(102, "role", "group");
            builder.AddAttribute(103, "aria-labelledby", Uid + "-pr");
            // _profiles is an empty list until ProfilesAsync completes, so no rows render before
            // that.
            foreach (var profile in _profiles)
            {
                var chosen = Node.ProfileIds.Contains(profile.Id);
                builder.OpenElement(104, "label");
                builder.AddAttribute(105, "class", "filter-drop-item " + (chosen ? "active" : ""));
                builder.OpenElement(106, "input");
                builder.AddAttribute(107, "type", "checkbox");
                builder.AddAttribute(108, "checked", chosen);
                builder.AddAttribute(109, "disabled", ReadOnly);
                builder.AddAttribute(110, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.ProfileIds, profile.Id)));
                builder.CloseElement();
                builder.OpenElement(112, "span");
                builder.AddContent(113, profile.Label);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_profilesLoaded && _profiles.Count == 0)
            {
                builder.AddMarkupContent(114, "<div class=\"text-muted x-small px-2 py-1\">No profiles yet. Create them on the Arming tab of a place.</div>");
            }
            builder.CloseElement();
            // Only stale profile ids are flagged, not an empty selection. The check is skipped
            // until the profiles are loaded.
            if (_profilesLoaded && Node.ProfileIds.Any(id => _profiles.All(p => p.Id != id)))
            {
                builder.AddMarkupContent(115, "<div class=\"field-error\" role=\"alert\">A chosen profile no longer exists; the rule does not start on it. Uncheck it.</div>");
            }
            builder.CloseElement();

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "mb-3");
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "field-label");
            builder.AddAttribute(121, "id", Uid + "-ac");
            builder.AddContent(122, "Starts the rule when ");
            builder.AddMarkupContent(123, "<span class=\"text-muted fw-normal\">(none = any of these)</span>");
            builder.CloseElement();
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "d-flex flex-wrap gap-1 mt-1");
            builder.AddAttribute(127, "role", "group");
            builder.AddAttribute(128, "aria-labelledby", Uid + "-ac");
            foreach (var (type, label) in ArmingChanges)
            {
                // Case-insensitive, so a stored "profilearmed" still marks the "Is armed" button
                // as pressed.
                var active = Node.EventTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "type", "button");
                builder.AddAttribute(131, "class", "btn-filter btn-filter-check " + (active ? "active" : ""));
                builder.AddAttribute(132, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(133, "disabled", ReadOnly);
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChange(type)));
                builder.AddContent(135, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(137, "<div class=\"field-help\">\"Cannot be armed\" is the refusal: a sensor of the profile was open. A rule that starts on it can tell someone, for example when a scheduled arm did not happen.</div>");
            builder.CloseElement();
        }

        // Only a help line for the Condition kind; its sensor and people lists are drawn by the
        // shared blocks below.
        if (IsCondition)
        {
            builder.AddMarkupContent(138, "<div class=\"field-help mb-2\">Limit which sensors and people are checked, or leave both empty to check them all. The state to watch goes under If.</div>");
        }

        if (ShowSensors)
        {
            // The kind picker gets the node's category and type sets together with Changed as its
            // OnChanged callback, so its edits are saved the same way as the local ones.
            builder.OpenComponent<SensorKindPicker>(139);
            builder.AddComponentParameter(140, "Categories", Node.SensorCategories);
            builder.AddComponentParameter(141, "Types", Node.SensorTypes);
            builder.AddComponentParameter(142, "OnChanged", EventCallback.Factory.Create(this, Changed));
            builder.AddComponentParameter(143, "ReadOnly", ReadOnly);
            builder.CloseComponent();

            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "mb-3");
            builder.OpenElement(146, "label");
            builder.AddAttribute(147, "class", "field-label");
            builder.AddAttribute(148, "for", Uid + "-sf");
            builder.AddContent(149, "Specific sensors ");
            builder.AddMarkupContent(150, "<span class=\"text-muted fw-normal\">(none = all matching)</span>");
            builder.CloseElement();
            builder.OpenComponent<SearchBox>(152);
            builder.AddComponentParameter(153, "Id", Uid + "-sf");
            builder.AddComponentParameter(154, "Placeholder", "Filter sensors…");
            builder.AddComponentParameter(155, "Class", "mb-1");
            builder.AddComponentParameter(156, "Value", _sensorFilter);
            // Only stores the filter text; the receiver-bound callback re-renders so the checklist
            // below narrows without saving anything.
            builder.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _sensorFilter = value));
            builder.CloseComponent();
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "rule-checklist");
            builder.AddAttribute(161, "role", "group");
            builder.AddAttribute(162, "aria-label", "Sensors");
            // Keeps sensors whose name contains the filter text, ignoring case, and renders at
            // most the first 200. Chosen sensors that are filtered out or past the cap keep their
            // ids in Node.SensorIds, because only the rendered checkboxes can toggle them.
            var shown = _sensors
                .Where(s => string.IsNullOrWhiteSpace(_sensorFilter) || s.Name.Contains(_sensorFilter, StringComparison.OrdinalIgnoreCase))
                .Take(200);
            foreach (var sensor in shown)
            {
                var chosen = Node.SensorIds.Contains(sensor.Id);
                builder.OpenElement(163, "label");
                builder.AddAttribute(164, "class", "filter-drop-item " + (chosen ? "active" : ""));
                builder.OpenElement(165, "input");
                builder.AddAttribute(166, "type", "checkbox");
                builder.AddAttribute(167, "checked", chosen);
                builder.AddAttribute(168, "disabled", ReadOnly);
                builder.AddAttribute(169, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.SensorIds, sensor.Id)));
                builder.CloseElement();
                builder.OpenElement(171, "span");
                builder.AddContent(172, sensor.Name);
                builder.AddContent(173, " ");
                builder.OpenElement(174, "span");
                builder.AddAttribute(175, "class", "text-faint x-small");
                // The small grey suffix is the sensor type's display name from SensorMeta.
                builder.AddContent(176, SensorMeta.GetName(sensor.Type));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // Tested against the full list rather than the filtered one, so a filter that matches
            // nothing shows an empty box without this notice.
            if (_sensors.Count == 0)
            {
                builder.AddMarkupContent(177, "<div class=\"text-muted x-small px-2 py-1\">No sensors yet.</div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // People list for the Person and Condition kinds and for Any when People is picked; an
        // empty selection means everyone.
        if (ShowPeople)
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "mb-3");
            builder.OpenElement(180, "span");
            builder.AddAttribute(181, "class", "field-label");
            builder.AddAttribute(182, "id", Uid + "-pl");
            builder.AddContent(183, "People ");
            builder.AddMarkupContent(184, "<span class=\"text-muted fw-normal\">(none = everyone)</span>");
            builder.CloseElement();
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "rule-checklist");
            builder.AddAttribute(188, "role", "group");
            builder.AddAttribute(189, "aria-labelledby", Uid + "-pl");
            foreach (var person in _persons)
            {
                var chosen = Node.PersonIds.Contains(person.Id);
                builder.OpenElement(190, "label");
                builder.AddAttribute(191, "class", "filter-drop-item " + (chosen ? "active" : ""));
                builder.OpenElement(192, "input");
                builder.AddAttribute(193, "type", "checkbox");
                builder.AddAttribute(194, "checked", chosen);
                builder.AddAttribute(195, "disabled", ReadOnly);
                builder.AddAttribute(196, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.PersonIds, person.Id)));
                builder.CloseElement();
                builder.OpenElement(198, "span");
                builder.AddContent(199, person.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_persons.Count == 0)
            {
                builder.AddMarkupContent(200, "<div class=\"text-muted x-small px-2 py-1\">No people yet.</div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Panels and zone numbers appear together, for the Panel kind and for Any with Alarm
        // panels picked.
        if (ShowPanels)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "mb-3");
            builder.OpenElement(203, "span");
            builder.AddAttribute(204, "class", "field-label");
            builder.AddAttribute(205, "id", Uid + "-pn");
            builder.AddContent(206, "Alarm panels ");
            builder.AddMarkupContent(207, "<span class=\"text-muted fw-normal\">(none = all)</span>");
            builder.CloseElement();
            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "rule-checklist");
            builder.AddAttribute(211, "role", "group");
            builder.AddAttribute(212, "aria-labelledby", Uid + "-pn");
            foreach (var panel in _panels)
            {
                var chosen = Node.PanelIds.Contains(panel.Id);
                builder.OpenElement(213, "label");
                builder.AddAttribute(214, "class", "filter-drop-item " + (chosen ? "active" : ""));
                builder.OpenElement(215, "input");
                builder.AddAttribute(216, "type", "checkbox");
                builder.AddAttribute(217, "checked", chosen);
                builder.AddAttribute(218, "disabled", ReadOnly);
                builder.AddAttribute(219, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.PanelIds, panel.Id)));
                builder.CloseElement();
                builder.OpenElement(221, "span");
                builder.AddContent(222, panel.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_panels.Count == 0)
            {
                builder.AddMarkupContent(223, "<div class=\"text-muted x-small px-2 py-1\">No alarm panels yet.</div>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "mb-3");
            builder.OpenElement(227, "label");
            builder.AddAttribute(228, "class", "field-label");
            builder.AddAttribute(229, "for", Uid + "-z");
            builder.AddContent(230, "Zone numbers ");
            builder.AddMarkupContent(231, "<span class=\"text-muted fw-normal\">(comma-separated, none = all)</span>");
            builder.CloseElement();
            builder.OpenElement(233, "input");
            builder.AddAttribute(234, "id", Uid + "-z");
            builder.AddAttribute(235, "class", "field-input");
            builder.AddAttribute(236, "disabled", ReadOnly);
            builder.AddAttribute(237, "placeholder", "e.g. 1, 2, 7");
            // The value is the normalised text from the Zones getter, so after a change the input
            // shows the parsed form. Typing "3;3" comes back as "3".
            builder.AddAttribute(238, "value", BindConverter.FormatValue(Zones));
            // The binder passes the raw text to the Zones setter, which parses it, and then saves
            // through Changed. Zones is given as the current value for the binder.
            builder.AddAttribute(239, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                Zones = value;
                return Changed();
            }, Zones));
            // Marks value as the attribute this event updates, so Blazor's diff keeps the browser
            // input and the render tree in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ShowNatures)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "mb-3");
            builder.OpenElement(242, "span");
            builder.AddAttribute(243, "class", "field-label");
            builder.AddAttribute(244, "id", Uid + "-nat");
            builder.AddContent(245, "Event nature ");
            builder.AddMarkupContent(246, "<span class=\"text-muted fw-normal\">(none = any)</span>");
            builder.CloseElement();
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "d-flex flex-wrap gap-1 mt-1");
            builder.AddAttribute(250, "role", "group");
            builder.AddAttribute(251, "aria-labelledby", Uid + "-nat");
            // A fixed button order for the natures, rebuilt on each render.
            EventNature[] natures =
            [
                EventNature.Alarm,
                EventNature.Restore,
                EventNature.Trouble,
                EventNature.Status,
                EventNature.OpenClose,
            ];
            foreach (var nature in natures)
            {
                var active = Node.Natures.Contains(nature);
                builder.OpenElement(252, "button");
                builder.AddAttribute(253, "type", "button");
                builder.AddAttribute(254, "class", "btn-filter btn-filter-check " + (active ? "active" : ""));
                builder.AddAttribute(255, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(256, "disabled", ReadOnly);
                builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(Node.Natures, nature)));
                // OpenClose gets a readable label; every other nature shows its enum name.
                builder.AddContent(258, nature == EventNature.OpenClose ? "Open/close" : nature.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(260, "<div class=\"field-help\">\"Alarm\" keeps restores and status reports from firing the rule.</div>");
            builder.CloseElement();
        }

        if (ShowLimitEvents)
        {
            // Checks for the exact string "ThresholdExceeded" in Node.EventTypes; the same list
            // also holds the arming outcomes.
            var limitOnly = Node.EventTypes.Contains("ThresholdExceeded");
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "mb-3");
            builder.OpenElement(263, "label");
            builder.AddAttribute(264, "class", "filter-drop-item " + (limitOnly ? "active" : ""));
            builder.AddAttribute(265, "for", Uid + "-limit");
            builder.OpenElement(266, "input");
            builder.AddAttribute(267, "type", "checkbox");
            builder.AddAttribute(268, "id", Uid + "-limit");
            builder.AddAttribute(269, "checked", limitOnly);
            builder.AddAttribute(270, "disabled", ReadOnly);
            // Toggles that event type through the base class Toggle helper, so checking the box
            // adds it to the node's event types and unchecking removes it.
            builder.AddAttribute(271, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(Node.EventTypes, "ThresholdExceeded")));
            builder.CloseElement();
            builder.AddMarkupContent(273, "<span>Only when a sensor's own limit is crossed</span>");
            builder.CloseElement();
            builder.AddMarkupContent(275, "<div class=\"field-help\">The high and low limits are set on each sensor's Thresholds tab. Choose \"Alarm\" as the event nature to react\r\n            only to the crossing; \"Restore\" is the reading that came back inside.</div>");
            builder.CloseElement();
        }

        // Always rendered last, whatever the kind. Commit is passed as the apply callback, next to
        // the AutoCommit and ReadOnly flags.
        builder.OpenComponent<EditorApply>(276);
        builder.AddComponentParameter(277, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(278, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(279, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the lookups one after another. Blazor may render while these awaits are pending, which
    /// is why the schedule and profile notices check their loaded flags.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Each result is spread into a new List so the fields hold their own lists.
        _sensors = [.. await Lookups.SensorsAsync()];
        _persons = [.. await Lookups.PersonsAsync()];
        _panels = [.. await Lookups.PanelsAsync()];
        _schedules = [.. await Lookups.SchedulesAsync()];
        _schedulesLoaded = true;
        // Profiles are kept as the read-only list the service returns.
        _profiles = await Lookups.ProfilesAsync();
        _profilesLoaded = true;
    }

    /// <summary>
    /// Switches the kind. Clicking the kind already picked changes nothing and does not save.
    /// </summary>
    private Task ChooseKind(TriggerKind kind)
    {
        // Leaving early means SetKind and Changed are not reached for a no-op click.
        if (Node.Kind == kind)
            return Task.CompletedTask;
        // The node switches its own kind through SetKind. Changed runs afterwards, and the Is/Show
        // predicates pick up the new kind on the next render.
        Node.SetKind(kind);
        return Changed();
    }

    /// <summary>
    /// Flips one arming outcome in Node.EventTypes and always saves afterwards.
    /// </summary>
    private Task ToggleChange(string type)
    {
        // Matches ignoring case and removes the stored spelling, so a differently cased entry is
        // removed instead of a second copy being added.
        var existing = Node.EventTypes.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            Node.EventTypes.Remove(existing);
        else
            Node.EventTypes.Add(type);
        return Changed();
    }

    /// <summary>Saves only when toggling the edge changed something.</summary>
    private Task ToggleEdge(ScheduleEdge edge) =>
        !Node.ToggleScheduleEdge(edge) ? Task.CompletedTask : Changed();
}
