/*
 * Renders the right editor component for one rule node: a trigger scope, a condition of one of
 * many concrete types, or the configuration object of an action. BuildRenderTree chooses with a
 * fixed precedence: trigger first, then condition, then action. It draws nothing when none of them
 * applies. For actions, OnParametersSet pulls the config object out of the RuleActionItem once for
 * each distinct item instance and keeps it in a field, and CommitAction writes it back into the
 * item before raising OnChanged. Trigger and condition editors get the caller's OnChanged
 * directly, so this host adds no write-back step for them.
 */
using Microsoft.AspNetCore.Components;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// Builds its render tree in code by overriding BuildRenderTree. Every editor it opens receives the
/// same four parameters: Node, OnChanged, AutoCommit and ReadOnly. The zone and place editors also
/// receive an Arm flag.
/// </summary>
public class RuleNodeEditorHost : ComponentBase
{
    /// <summary>
    /// Config object taken from Action. It lives across renders so that changes an editor makes to
    /// it are still there when CommitAction copies it back. It is null when there is no Action or
    /// when the item returned no config.
    /// </summary>
    private object? _config;
    /// <summary>
    /// The Action instance that _config was read from. It is compared by reference, not by
    /// equality. A new item with equal contents still causes a fresh read, while the same item
    /// passed again with changed contents does not.
    /// </summary>
    private RuleActionItem? _configFor;

    /// <summary>
    /// Condition node to edit. When it is set and IsTrigger is false, it wins over Action. Action
    /// is then ignored for rendering, though OnParametersSet still caches its config.
    /// </summary>
    [Parameter] public ConditionNode? Condition { get; set; }
    /// <summary>
    /// Action whose config is edited. It is only used for rendering when IsTrigger is false and
    /// Condition is null.
    /// </summary>
    [Parameter] public RuleActionItem? Action { get; set; }
    /// <summary>
    /// Takes precedence over both Condition and Action: when it is true, only the trigger editor is
    /// rendered, whatever else is set.
    /// </summary>
    [Parameter] public bool IsTrigger { get; set; }
    /// <summary>
    /// Scope handed to the trigger editor. It may be null, in which case BuildRenderTree creates a
    /// new one before passing it on.
    /// </summary>
    [Parameter] public TriggerScope? Scope { get; set; }
    /// <summary>
    /// Raised after an edit. Trigger and condition editors call it directly, and action editors
    /// reach it only through CommitAction. An EventCallback with no delegate completes without
    /// doing anything, so leaving it unset is harmless.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>
    /// AutoCommit and ReadOnly are forwarded unchanged to whichever editor is rendered; the host
    /// itself never reads them.
    /// </summary>
    [Parameter] public bool AutoCommit { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Runs on each parameter update, before the render that follows it, so _config already matches
    /// the current Action when BuildRenderTree switches on it.
    /// </summary>
    protected override void OnParametersSet()
    {
        // With no Action, both fields are cleared. Clearing _configFor means that if the same item
        // is later passed back in, it is read again instead of matching a stale reference.
        if (Action == null)
        {
            _config = null;
            _configFor = null;
            return;
        }
        // Extract again only when the parent passes a different item instance. Reading on every
        // parameter update would replace the object an editor is still changing and lose edits
        // that have not been committed. Example: the parent renders with item A, then A again,
        // then B; GetConfigObject runs once for A and once for B.
        if (!ReferenceEquals(_configFor, Action))
        {
            _configFor = Action;
            // If this returns null, no action editor is shown. Because _configFor is already set,
            // it is not tried again until another item instance arrives or Action is first set to
            // null.
            _config = Action.GetConfigObject();
        }
    }

    // Editors mutate the config/condition objects in place; funnel that into a single callback
    private async Task CommitAction()
    {
        // Copy the edited config into the item first, so the item is current by the time the
        // parent's handler runs. When there is no config, the copy is skipped but OnChanged still
        // fires.
        if (Action != null && _config != null)
            Action.SetConfigObject(_config);
        // Awaited, so the task from CommitAction finishes only after the parent's handler, and any
        // asynchronous work it does, has completed.
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The sequence numbers in the builder calls are fixed literals, one per source position, which
    /// Blazor's diffing depends on. Any added editor or parameter needs its own unused literal,
    /// never a number computed at run time.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The trigger branch returns right after closing its component, so neither a condition
        // editor nor an action editor can render next to it.
        if (IsTrigger)
        {
            __builder.OpenComponent<TriggerEditor>(0);
            // Scope ??= new() stores the newly created TriggerScope in the parameter property
            // itself. Later renders of this instance therefore pass that same object until the
            // parent assigns a new Scope value.
            __builder.AddComponentParameter(1, "Node", Scope ??= new());
            // The parent's callback is passed as it is; there is no write-back step for triggers.
            __builder.AddComponentParameter(2, "OnChanged", OnChanged);
            __builder.AddComponentParameter(3, "AutoCommit", AutoCommit);
            __builder.AddComponentParameter(4, "ReadOnly", ReadOnly);
            
            // CloseComponent has to match the OpenComponent above before returning, or the frame
            // tree would be left with an open component.
            __builder.CloseComponent();return;
        }
        else if (Condition != null)
        {
            // Dispatches on the runtime type of the node, and each case passes the node already
            // cast to its concrete type. The first matching case wins, which matters only if one
            // condition type derives from another.
            switch (Condition)
            {
                case LogicalGroup n:
                    
                    // A logical group is handled here like any other node. Any editing of its
                    // child conditions happens inside LogicalGroupEditor, not in this host.
                    __builder.OpenComponent<LogicalGroupEditor>(5);__builder.AddComponentParameter(6, "Node", n);
                    __builder.AddComponentParameter(7, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(8, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(9, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SensorTypeCondition n:
                    
                    __builder.OpenComponent<SensorTypeEditor>(10);__builder.AddComponentParameter(11, "Node", n);
                    __builder.AddComponentParameter(12, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(13, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(14, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ThresholdCondition n:
                    
                    __builder.OpenComponent<ThresholdEditor>(15);__builder.AddComponentParameter(16, "Node", n);
                    __builder.AddComponentParameter(17, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(18, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(19, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ValueRateCondition n:
                    
                    __builder.OpenComponent<ValueRateEditor>(20);__builder.AddComponentParameter(21, "Node", n);
                    __builder.AddComponentParameter(22, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(23, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(24, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SensorStateCondition n:
                    
                    __builder.OpenComponent<SensorStateEditor>(25);__builder.AddComponentParameter(26, "Node", n);
                    __builder.AddComponentParameter(27, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(28, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(29, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SensorOfflineDurationCondition n:
                    
                    __builder.OpenComponent<SensorOfflineDurationEditor>(30);__builder.AddComponentParameter(31, "Node", n);
                    __builder.AddComponentParameter(32, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(33, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(34, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SensorCountCondition n:
                    
                    __builder.OpenComponent<SensorCountEditor>(35);__builder.AddComponentParameter(36, "Node", n);
                    __builder.AddComponentParameter(37, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(38, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(39, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ObjectDetectedCondition n:
                    
                    __builder.OpenComponent<ObjectDetectedEditor>(40);__builder.AddComponentParameter(41, "Node", n);
                    __builder.AddComponentParameter(42, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(43, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(44, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case HistoryCondition n:
                    
                    __builder.OpenComponent<HistoryEditor>(45);__builder.AddComponentParameter(46, "Node", n);
                    __builder.AddComponentParameter(47, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(48, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(49, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case EventFrequencyCondition n:
                    
                    __builder.OpenComponent<EventFrequencyEditor>(50);__builder.AddComponentParameter(51, "Node", n);
                    __builder.AddComponentParameter(52, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(53, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(54, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case CooldownCondition n:
                    
                    __builder.OpenComponent<CooldownEditor>(55);__builder.AddComponentParameter(56, "Node", n);
                    __builder.AddComponentParameter(57, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(58, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(59, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case DailyFireCountCondition n:
                    
                    __builder.OpenComponent<DailyFireCountEditor>(60);__builder.AddComponentParameter(61, "Node", n);
                    __builder.AddComponentParameter(62, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(63, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(64, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case TimeOfDayCondition n:
                    
                    __builder.OpenComponent<TimeOfDayEditor>(65);__builder.AddComponentParameter(66, "Node", n);
                    __builder.AddComponentParameter(67, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(68, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(69, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case DayOfWeekCondition n:
                    
                    __builder.OpenComponent<DayOfWeekEditor>(70);__builder.AddComponentParameter(71, "Node", n);
                    __builder.AddComponentParameter(72, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(73, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(74, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case DateRangeCondition n:
                    
                    __builder.OpenComponent<DateRangeEditor>(75);__builder.AddComponentParameter(76, "Node", n);
                    __builder.AddComponentParameter(77, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(78, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(79, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case AnnualPeriodCondition n:
                    
                    __builder.OpenComponent<AnnualPeriodEditor>(80);__builder.AddComponentParameter(81, "Node", n);
                    __builder.AddComponentParameter(82, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(83, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(84, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SolarCondition n:
                    
                    __builder.OpenComponent<SolarEditor>(85);__builder.AddComponentParameter(86, "Node", n);
                    __builder.AddComponentParameter(87, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(88, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(89, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ScheduleCondition n:
                    
                    __builder.OpenComponent<ScheduleEditor>(90);__builder.AddComponentParameter(91, "Node", n);
                    __builder.AddComponentParameter(92, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(93, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(94, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ProfileArmedCondition n:
                    
                    __builder.OpenComponent<ProfileArmedEditor>(95);__builder.AddComponentParameter(96, "Node", n);
                    __builder.AddComponentParameter(97, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(98, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(99, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ActiveIncidentCondition n:
                    
                    __builder.OpenComponent<ActiveIncidentEditor>(100);__builder.AddComponentParameter(101, "Node", n);
                    __builder.AddComponentParameter(102, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(103, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(104, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case IncidentAgeDurationCondition n:
                    
                    __builder.OpenComponent<IncidentAgeDurationEditor>(105);__builder.AddComponentParameter(106, "Node", n);
                    __builder.AddComponentParameter(107, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(108, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(109, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case IncidentConfidenceCondition n:
                    
                    __builder.OpenComponent<IncidentConfidenceEditor>(110);__builder.AddComponentParameter(111, "Node", n);
                    __builder.AddComponentParameter(112, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(113, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(114, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case PersonStateCondition n:
                    
                    __builder.OpenComponent<PersonStateEditor>(115);__builder.AddComponentParameter(116, "Node", n);
                    __builder.AddComponentParameter(117, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(118, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(119, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case PersonStationaryCondition n:
                    
                    __builder.OpenComponent<PersonStationaryEditor>(120);__builder.AddComponentParameter(121, "Node", n);
                    __builder.AddComponentParameter(122, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(123, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(124, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case PersonLastSeenCondition n:
                    
                    __builder.OpenComponent<PersonLastSeenEditor>(125);__builder.AddComponentParameter(126, "Node", n);
                    __builder.AddComponentParameter(127, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(128, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(129, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case GeofenceCondition n:
                    
                    __builder.OpenComponent<GeofenceEditor>(130);__builder.AddComponentParameter(131, "Node", n);
                    __builder.AddComponentParameter(132, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(133, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(134, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case VariableCondition n:
                    
                    __builder.OpenComponent<VariableEditor>(135);__builder.AddComponentParameter(136, "Node", n);
                    __builder.AddComponentParameter(137, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(138, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(139, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case VariableThresholdCondition n:
                    
                    __builder.OpenComponent<VariableThresholdEditor>(140);__builder.AddComponentParameter(141, "Node", n);
                    __builder.AddComponentParameter(142, "OnChanged", OnChanged);
                    __builder.AddComponentParameter(143, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(144, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                // Condition types without a case render a muted notice instead of throwing.
                // Example: a node of a class named FooCondition shows "No editor for
                // FooCondition.".
                default:
                    __builder.OpenElement(145, "div");
                    // GetType().Name gives the short class name without its namespace. Editing
                    // does not fail; that node simply has no controls.
                    __builder.AddAttribute(146, "class", "text-muted small");__builder.AddContent(147,"No editor for ");__builder.AddContent(148,Condition.GetType().Name);__builder.AddContent(149,".");
                    __builder.CloseElement();break;
            }
        }
        else if (Action != null && _config != null)
        {
            // The action editor is chosen by the class of the cached config object, not by
            // Action.ActionType. Since _config must be non-null, an item that yields no config
            // renders nothing at all.
            switch (_config)
            {
                case CreateIncidentConfig c:
                    
                    __builder.OpenComponent<CreateIncidentEditor>(150);__builder.AddComponentParameter(151, "Node", c);
                    // Each action editor gets a callback bound to CommitAction with this component
                    // as receiver. After the commit, this host is therefore also asked to
                    // re-render, and the parent's OnChanged is raised from inside CommitAction.
                    __builder.AddComponentParameter(152, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(153, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(154, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case EmailActionConfig c:
                    
                    __builder.OpenComponent<EmailActionEditor>(155);__builder.AddComponentParameter(156, "Node", c);
                    __builder.AddComponentParameter(157, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(158, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(159, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case WebhookActionConfig c:
                    
                    __builder.OpenComponent<WebhookActionEditor>(160);__builder.AddComponentParameter(161, "Node", c);
                    __builder.AddComponentParameter(162, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(163, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(164, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SmsActionConfig c:
                    
                    __builder.OpenComponent<SmsActionEditor>(165);__builder.AddComponentParameter(166, "Node", c);
                    __builder.AddComponentParameter(167, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(168, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(169, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case SetVariableConfig c:
                    
                    __builder.OpenComponent<SetVariableEditor>(170);__builder.AddComponentParameter(171, "Node", c);
                    __builder.AddComponentParameter(172, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(173, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(174, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ClearVariableConfig c:
                    
                    __builder.OpenComponent<ClearVariableEditor>(175);__builder.AddComponentParameter(176, "Node", c);
                    __builder.AddComponentParameter(177, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(178, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(179, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case EscalateIncidentConfig c:
                    
                    __builder.OpenComponent<EscalateIncidentEditor>(180);__builder.AddComponentParameter(181, "Node", c);
                    __builder.AddComponentParameter(182, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(183, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(184, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ZoneControlConfig c:
                    
                    __builder.OpenComponent<ZoneControlEditor>(185);__builder.AddComponentParameter(186, "Node", c);
                    // One config class serves both directions. Arm is true only when the action
                    // type is ArmZone, and false for any other action type that carries a
                    // ZoneControlConfig.
                    __builder.AddComponentParameter(187, "Arm", Action.ActionType == ActionType.ArmZone);
                    __builder.AddComponentParameter(188, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(189, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(190, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case DeviceCommandConfig c:
                    
                    // Sequence numbers continue from 191 because the zone case used one extra
                    // number for its Arm parameter.
                    __builder.OpenComponent<DeviceCommandEditor>(191);__builder.AddComponentParameter(192, "Node", c);
                    __builder.AddComponentParameter(193, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(194, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(195, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                case ArmPlaceConfig c:
                    
                    __builder.OpenComponent<ArmPlaceEditor>(196);__builder.AddComponentParameter(197, "Node", c);
                    // Same pattern as the zone editor: Arm is true only for ArmPlace, and false
                    // for every other action type whose config is an ArmPlaceConfig.
                    __builder.AddComponentParameter(198, "Arm", Action.ActionType == ActionType.ArmPlace);
                    __builder.AddComponentParameter(199, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(200, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(201, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
                default:
                    
                    // Any config class not matched above ends up here. It is passed on as a plain
                    // object, so SuppressIncidentEditor receives whatever type GetConfigObject
                    // returned.
                    __builder.OpenComponent<SuppressIncidentEditor>(202);__builder.AddComponentParameter(203, "Node", _config);
                    __builder.AddComponentParameter(204, "OnChanged", EventCallback.Factory.Create(this, CommitAction));
                    __builder.AddComponentParameter(205, "AutoCommit", AutoCommit);
                    __builder.AddComponentParameter(206, "ReadOnly", ReadOnly);
                    
                    __builder.CloseComponent();break;
            }
        }
    }
}
