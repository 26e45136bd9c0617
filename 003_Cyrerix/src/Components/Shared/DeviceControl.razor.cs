/*
 * Renders the operating controls for one output sensor and sends its commands. Each time
 * parameters arrive, ApplyOutput resolves the sensor's type and output JSON into a ResolvedOutput
 * and parses its state JSON; the render then draws one control group for each verb that output
 * supports. Every user action goes through Request. For a sensitive output, Request parks the
 * command and its arguments in _confirm for a dialog; otherwise it calls SendAsync directly.
 * SendAsync calls DeviceControlService with the signed-in user as actor and then rereads the
 * newest command row. Initialization subscribes to DeviceCommandUpdateService so that updates for
 * the same tenant and sensor reload that row, and Dispose unsubscribes. The _busy flag, set around
 * each send, disables the inputs and marks the dialog busy.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The shared operation control for one output: the buttons, sliders, pickers and
/// fields its type's verb table offers, a Sound-siren action with its own duration
/// and warning-type fields, and the last command with its status.
///
/// Commands go through <see cref="DeviceControlService"/>. Sensitive outputs ask
/// first: the confirmation names the output and the step the user is about to send,
/// and the command is recorded with the user's name.
/// </summary>
public class DeviceControl : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies Type, OutputJson, StateJson, CurrentValue, Id and Name. ApplyOutput resolves it
    /// again on every parameter set, so a parent that passes a refreshed Sensor gets a redraw from
    /// the new state.
    /// </summary>
    [Parameter, EditorRequired] public Sensor Sensor { get; set; } = default!;
    /// <summary>
    /// Used to build the actor, to scope the history query, and to filter update events in
    /// OnCommandUpdated.
    /// </summary>
    [Parameter, EditorRequired] public int TenantId { get; set; }

    /// <summary>
    /// Whether the caller may operate sensitive outputs, when already known. Left
    /// unset, the control resolves it itself. Everything else is re-checked on the
    /// server; this only shapes the display.
    /// </summary>
    [Parameter] public bool? CanEdit { get; set; }

    [Inject] private UiErrors UiErrors { get; set; } = default!;
    [Inject] private TenantClock Clock { get; set; } = default!;
    [Inject] private TenantAccess Access { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    /// <summary>
    /// Its CommandUpdated event is attached in OnInitializedAsync and detached in Dispose. The
    /// handler does not run on the render dispatcher, which is why OnCommandUpdated marshals
    /// through InvokeAsync.
    /// </summary>
    [Inject] private DeviceCommandUpdateService CommandUpdates { get; set; } = default!;
    [Inject] private DeviceControlService Control { get; set; } = default!;

    /// <summary>
    /// "dc" plus the first eight hex digits of a fresh GUID, e.g. "dc1a2b3c4d". Suffixes such as
    /// "-lv" or "-pos" are appended to it, so each label's for attribute points at this instance's
    /// input even when a page shows many controls.
    /// </summary>
    private readonly string _uid = "dc" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A send in flight disables everything. A sensitive output stays disabled until access is
    /// resolved, and also whenever it is denied. With _output still null, Sensitive falls back to
    /// false, so only _busy counts.
    /// </summary>
    private bool Disabled => _busy || ((_output?.Sensitive ?? false) && (!_accessKnown || !_canSensitive));

    /// <summary>
    /// Remains null until ApplyOutput runs, and BuildRenderTree draws nothing while it is null.
    /// </summary>
    private ResolvedOutput? _output;
    /// <summary>
    /// Starts as an empty object, so Attr, Setpoint and Assumed give null or false until the first
    /// parse. The JsonObject indexer returns null for a missing key.
    /// </summary>
    private JsonObject _state = new();

    /// <summary>
    /// _canSensitive means something only once _accessKnown is true. Both are set either from the
    /// CanEdit parameter in OnParametersSet or from Access.CanEditAsync in OnInitializedAsync.
    /// </summary>
    private bool _canSensitive;
    private bool _accessKnown;

    private bool _busy;
    /// <summary>
    /// SendAsync refuses to send while this is null or empty, because the actor needs it.
    /// </summary>
    private string? _userId;
    /// <summary>
    /// Taken from the Name claim, falling back to the Email claim. It may stay null, and it is
    /// passed to the actor as it is.
    /// </summary>
    private string? _userName;

    /// <summary>
    /// The newest command row, which drives the status line. It is replaced after each send and on
    /// each matching update event; null means no row exists and the line is hidden.
    /// </summary>
    private DeviceCommand? _last;
    private (string command, CommandArgs args)? _confirm;   // awaiting the dialog

    // The Sound-siren fields start from the first warning type and 30 seconds;
    // a fresh panel starts from those again.
    private string _warnMode = OutputCatalog.WarningModes[0];
    private int _warnSeconds = 30;

    /// <summary>
    /// Sequence numbers here are literals tied to one source position each, and the renderer diffs
    /// by them. When editing, keep them constant and increasing within each branch, and never
    /// compute them. Gaps such as 37 or 58 do no harm.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The pattern binds a local output that the click lambdas below capture, so they use the
        // output resolved at render time.
        if (_output is not { } output) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "device-control");
        // A null attribute value makes Blazor omit the attribute, so aria-busy appears only during
        // a send.
        __builder.AddAttribute(2, "aria-busy", _busy ? "true" : null);

        // The notice appears only once access is known to be denied. Before the answer arrives,
        // sensitive controls are disabled with no explanation.
        if (output.Sensitive && _accessKnown && !_canSensitive)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "field-help mb-2");
            __builder.AddMarkupContent(5, "<i class=\"bi bi-shield-lock me-1\" aria-hidden=\"true\"></i>Only Owners and Admins can operate ");
            __builder.AddContent(6, Sensor.Name);
            __builder.AddContent(7, ".");
            __builder.CloseElement();
        }

        // ----- primary buttons ----------------------------------------------
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "d-flex flex-wrap gap-2 align-items-center mb-2");
        // Only commands accepted by OutputCommands.IsPlain become buttons here, and each sends
        // empty CommandArgs. "pulse" gets its own button below.
        foreach (var command in output.Commands.Where(OutputCommands.IsPlain))
        {
            // IsActive compares the command with the current reading, which sets both the accent
            // style and aria-pressed.
            var active = IsActive(command);
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "class", active ? "btn-accent" : "btn-ghost");
            __builder.AddAttribute(13, "aria-pressed", active ? "true" : "false");
            // A false value drops the disabled attribute entirely, as Blazor does for boolean
            // attributes.
            __builder.AddAttribute(14, "disabled", Disabled);
            __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Request(command, new CommandArgs())));
            __builder.OpenElement(16, "i");
            __builder.AddAttribute(17, "class", "bi " + Icon(command) + " me-1");
            __builder.AddAttribute(18, "aria-hidden", "true");
            __builder.CloseElement();
            __builder.AddContent(19, ButtonLabel(command));
            __builder.CloseElement();
        }
        if (output.Supports("pulse"))
        {
            __builder.OpenElement(20, "button");
            __builder.AddAttribute(21, "type", "button");
            __builder.AddAttribute(22, "class", "btn-accent");
            __builder.AddAttribute(23, "disabled", Disabled);
            __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Request("pulse", new CommandArgs())));
            __builder.AddMarkupContent(25, "<i class=\"bi bi-door-open me-1\" aria-hidden=\"true\"></i>");
            // Only the caption depends on the type: MomentaryRelay reads "Release" and every other
            // type "Pulse", but both send "pulse".
            __builder.AddContent(26, Sensor.Type == SensorType.MomentaryRelay ? "Release" : "Pulse");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Assumed reads the "assumed" flag from the parsed state, not from the sensor reading.
        if (Assumed)
        {
            __builder.AddMarkupContent(27, "<div class=\"field-help mb-2\"><i class=\"bi bi-question-circle me-1\" aria-hidden=\"true\"></i>This state is assumed from the last command: the device does not report it. Add a status address in the output's settings to read it.</div>");
        }

        // ----- level --------------------------------------------------------
        if (output.Supports("set_level"))
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "mb-2");
            __builder.OpenElement(30, "label");
            __builder.AddAttribute(31, "class", "field-label");
            __builder.AddAttribute(32, "for", _uid + "-lv");
            __builder.AddContent(33, "Level ");
            __builder.OpenElement(34, "span");
            __builder.AddAttribute(35, "class", "text-muted fw-normal");
            // Level is set only for Dimmer or Cover, so for another type that supports set_level
            // the caption is empty and the slider sits at 0. Pct rounds half to even, e.g. 42.5
            // shows "42 %".
            __builder.AddContent(36, Pct(Level));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(38, "input");
            __builder.AddAttribute(39, "id", _uid + "-lv");
            __builder.AddAttribute(40, "type", "range");
            __builder.AddAttribute(41, "min", "0");
            __builder.AddAttribute(42, "max", "100");
            __builder.AddAttribute(43, "step", "1");
            __builder.AddAttribute(44, "class", "w-100");
            __builder.AddAttribute(45, "disabled", Disabled);
            __builder.AddAttribute(46, "value", Level ?? 0);
            __builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestNumber("set_level", e, (a, v) => a.Level = v)));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- position -----------------------------------------------------
        if (output.Supports("set_position"))
        {
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "mb-2");
            __builder.OpenElement(50, "label");
            __builder.AddAttribute(51, "class", "field-label");
            __builder.AddAttribute(52, "for", _uid + "-pos");
            __builder.AddContent(53, "Position ");
            __builder.OpenElement(54, "span");
            __builder.AddAttribute(55, "class", "text-muted fw-normal");
            __builder.AddContent(56, Pct(Sensor.CurrentValue));
            __builder.AddContent(57, " open");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(59, "input");
            __builder.AddAttribute(60, "id", _uid + "-pos");
            __builder.AddAttribute(61, "type", "range");
            __builder.AddAttribute(62, "min", "0");
            __builder.AddAttribute(63, "max", "100");
            __builder.AddAttribute(64, "step", "1");
            __builder.AddAttribute(65, "class", "w-100");
            __builder.AddAttribute(66, "disabled", Disabled);
            // With no reading the slider sits at 0. That is only a display value, and nothing is
            // sent until the user moves it.
            __builder.AddAttribute(67, "value", Sensor.CurrentValue ?? 0);
            __builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestNumber("set_position", e, (a, v) => a.Position = v)));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- colour temperature -------------------------------------------
        if (output.Supports("set_color_temp"))
        {
            // The raw text of the state's "kelvin" value, e.g. 2700 gives the caption "2700 K". A
            // missing key leaves the caption empty.
            var kelvin = Attr("kelvin");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "mb-2");
            __builder.OpenElement(71, "label");
            __builder.AddAttribute(72, "class", "field-label");
            __builder.AddAttribute(73, "for", _uid + "-ct");
            __builder.AddContent(74, "Colour temperature ");
            __builder.OpenElement(75, "span");
            __builder.AddAttribute(76, "class", "text-muted fw-normal");
            __builder.AddContent(77, kelvin != null ? kelvin + " K" : "");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(79, "input");
            __builder.AddAttribute(80, "id", _uid + "-ct");
            __builder.AddAttribute(81, "type", "range");
            // The bounds come from the resolved output, and the 100 K step keeps submitted values
            // on whole hundreds within them.
            __builder.AddAttribute(82, "min", output.MinKelvin);
            __builder.AddAttribute(83, "max", output.MaxKelvin);
            __builder.AddAttribute(84, "step", "100");
            __builder.AddAttribute(85, "class", "w-100");
            __builder.AddAttribute(86, "disabled", Disabled);
            // When the state has no kelvin value, the thumb starts at 3000. That position is shown
            // only and is not sent.
            __builder.AddAttribute(87, "value", Attr("kelvin") ?? "3000");
            __builder.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestNumber("set_color_temp", e, (a, v) => a.Kelvin = (int)v)));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- colour -------------------------------------------------------
        if (output.Supports("set_color"))
        {
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "mb-2 d-flex align-items-center gap-2");
            __builder.OpenElement(91, "label");
            __builder.AddAttribute(92, "class", "field-label mb-0");
            __builder.AddAttribute(93, "for", _uid + "-col");
            __builder.AddContent(94, "Colour");
            __builder.CloseElement();
            __builder.OpenElement(96, "input");
            __builder.AddAttribute(97, "id", _uid + "-col");
            __builder.AddAttribute(98, "type", "color");
            __builder.AddAttribute(99, "disabled", Disabled);
            // Falls back to white when the state has no "color" value. The picker's value is
            // whatever text the state holds.
            __builder.AddAttribute(100, "value", Attr("color") ?? "#ffffff");
            __builder.AddAttribute(101, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Request("set_color", new CommandArgs { Color = e.Value?.ToString() })));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- setpoint -----------------------------------------------------
        if (output.Supports("set_setpoint"))
        {
            __builder.OpenElement(102, "div");
            __builder.AddAttribute(103, "class", "mb-2");
            __builder.OpenElement(104, "label");
            __builder.AddAttribute(105, "class", "field-label");
            __builder.AddAttribute(106, "for", _uid + "-sp");
            __builder.AddMarkupContent(107, "Setpoint (°C)");
            __builder.CloseElement();
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "d-flex gap-2 align-items-center");

            __builder.OpenComponent<IconButton>(111);
            __builder.AddComponentParameter(112, "Icon", "bi-dash-lg");
            __builder.AddComponentParameter(113, "Label", "Lower the setpoint");
            __builder.AddComponentParameter(114, "Disabled", Disabled);
            __builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => StepSetpoint(-output.Step)));
            __builder.CloseComponent();

            __builder.OpenElement(117, "input");
            __builder.AddAttribute(118, "id", _uid + "-sp");
            __builder.AddAttribute(119, "type", "number");
            __builder.AddAttribute(120, "inputmode", "decimal");
            __builder.AddAttribute(121, "class", "field-input");
            __builder.AddAttribute(122, "style", "max-width:7rem;");
            __builder.AddAttribute(123, "min", Num(output.Min));
            __builder.AddAttribute(124, "max", Num(output.Max));
            __builder.AddAttribute(125, "step", Num(output.Step));
            __builder.AddAttribute(126, "disabled", Disabled);
            // Shows the requested target from the state's "setpoint", not the measured reading,
            // and is empty when the state has none.
            __builder.AddAttribute(127, "value", Num(Setpoint));
            __builder.AddAttribute(128, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestNumber("set_setpoint", e, (a, v) => a.Setpoint = v)));
            __builder.CloseElement();

            __builder.OpenComponent<IconButton>(130);
            __builder.AddComponentParameter(131, "Icon", "bi-plus-lg");
            __builder.AddComponentParameter(132, "Label", "Raise the setpoint");
            __builder.AddComponentParameter(133, "Disabled", Disabled);
            __builder.AddComponentParameter(134, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => StepSetpoint(output.Step)));
            __builder.CloseComponent();

            // For a setpoint output, CurrentValue is the measured temperature shown next to the
            // target. The label is omitted while there is no reading.
            if (Sensor.CurrentValue is { } measured)
            {
                __builder.OpenElement(135, "span");
                __builder.AddAttribute(136, "class", "text-muted");
                __builder.AddAttribute(137, "style", "font-size:var(--fs-sm);");
                __builder.AddContent(138, "Measured ");
                __builder.AddContent(139, Num(measured));
                __builder.AddMarkupContent(140, " °C");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- mode, speed, option ------------------------------------------
        foreach (var (cmd, label, current) in OptionCommands(output))
        {
            __builder.OpenElement(141, "div");
            __builder.AddAttribute(142, "class", "mb-2");
            __builder.OpenElement(143, "label");
            __builder.AddAttribute(144, "class", "field-label");
            __builder.AddAttribute(145, "for", _uid + "-" + cmd);
            __builder.AddContent(146, label);
            __builder.CloseElement();
            __builder.OpenElement(148, "select");
            __builder.AddAttribute(149, "id", _uid + "-" + cmd);
            __builder.AddAttribute(150, "class", "field-input");
            __builder.AddAttribute(151, "style", "max-width:14rem;");
            __builder.AddAttribute(152, "disabled", Disabled);
            // The current value may be null or absent from Options. In that case the select has no
            // matching option.
            __builder.AddAttribute(153, "value", current);
            __builder.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestOption(cmd, e.Value?.ToString())));
            __builder.OpenElement(155, "option");
            __builder.AddAttribute(156, "value");
            __builder.AddMarkupContent(157, "Choose…");
            __builder.CloseElement();
            // All pickers list the same output.Options, whichever command they send.
            foreach (var option in output.Options)
            {
                __builder.OpenElement(158, "option");
                __builder.AddAttribute(159, "value", option);
                __builder.AddContent(160, option);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- free value ---------------------------------------------------
        if (output.Supports("set_value"))
        {
            __builder.OpenElement(161, "div");
            __builder.AddAttribute(162, "class", "mb-2");
            __builder.OpenElement(163, "label");
            __builder.AddAttribute(164, "class", "field-label");
            __builder.AddAttribute(165, "for", _uid + "-val");
            __builder.AddContent(166, "Value (");
            // Num formats both bounds with at most two decimals, e.g. Min 0 and Max 12.5 give
            // "Value (0–12.5)".
            __builder.AddContent(167, Num(output.Min));
            __builder.AddMarkupContent(168, "–");
            __builder.AddContent(169, Num(output.Max));
            __builder.AddContent(170, ")");
            __builder.CloseElement();
            __builder.OpenElement(172, "input");
            __builder.AddAttribute(173, "id", _uid + "-val");
            __builder.AddAttribute(174, "type", "number");
            __builder.AddAttribute(175, "inputmode", "decimal");
            __builder.AddAttribute(176, "class", "field-input");
            __builder.AddAttribute(177, "style", "max-width:9rem;");
            __builder.AddAttribute(178, "min", Num(output.Min));
            __builder.AddAttribute(179, "max", Num(output.Max));
            __builder.AddAttribute(180, "step", Num(output.Step));
            __builder.AddAttribute(181, "disabled", Disabled);
            // Starts from the current reading. Like the other fields, a change sends at once after
            // RequestNumber parses it.
            __builder.AddAttribute(182, "value", Num(Sensor.CurrentValue));
            __builder.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => RequestNumber("set_value", e, (a, v) => a.Value = v)));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- siren --------------------------------------------------------
        if (output.Supports("warn"))
        {
            __builder.OpenElement(184, "div");
            __builder.AddAttribute(185, "class", "d-flex flex-wrap gap-2 align-items-end mb-2");

            __builder.OpenElement(186, "div");
            __builder.OpenElement(187, "label");
            __builder.AddAttribute(188, "class", "field-label");
            __builder.AddAttribute(189, "for", _uid + "-wm");
            __builder.AddContent(190, "Warning");
            __builder.CloseElement();
            __builder.OpenElement(192, "select");
            __builder.AddAttribute(193, "id", _uid + "-wm");
            __builder.AddAttribute(194, "class", "field-input");
            __builder.AddAttribute(195, "disabled", Disabled);
            // Formatted with a null culture, since it is a plain string.
            __builder.AddAttribute(196, "value", BindConverter.FormatValue(_warnMode, (CultureInfo?)null));
            __builder.AddAttribute(197, "onchange", EventCallback.Factory.CreateBinder(this,
                (string? value) => _warnMode = value!, _warnMode, (CultureInfo?)null));
            __builder.SetUpdatesAttributeName("value");
            foreach (var mode in OutputCatalog.WarningModes)
            {
                __builder.OpenElement(198, "option");
                __builder.AddAttribute(199, "value", mode);
                __builder.AddContent(200, mode);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(202, "div");
            __builder.OpenElement(203, "label");
            __builder.AddAttribute(204, "class", "field-label");
            __builder.AddAttribute(205, "for", _uid + "-wd");
            __builder.AddContent(206, "Seconds");
            __builder.CloseElement();
            __builder.OpenElement(208, "input");
            __builder.AddAttribute(209, "id", _uid + "-wd");
            __builder.AddAttribute(210, "type", "number");
            __builder.AddAttribute(211, "inputmode", "numeric");
            __builder.AddAttribute(212, "class", "field-input");
            __builder.AddAttribute(213, "style", "max-width:6rem;");
            __builder.AddAttribute(214, "min", "1");
            __builder.AddAttribute(215, "max", 600);
            __builder.AddAttribute(216, "disabled", Disabled);
            __builder.AddAttribute(217, "value", BindConverter.FormatValue(_warnSeconds, CultureInfo.InvariantCulture));
            // Converted with the invariant culture. Only the siren button below reads _warnSeconds
            // and _warnMode, and changing them sends nothing.
            __builder.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this,
                (int value) => _warnSeconds = value, _warnSeconds, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(220, "button");
            __builder.AddAttribute(221, "type", "button");
            __builder.AddAttribute(222, "class", "btn-danger");
            __builder.AddAttribute(223, "disabled", Disabled);
            __builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Request("warn", new CommandArgs { Mode = _warnMode, DurationSeconds = _warnSeconds, Strobe = true })));
            __builder.AddMarkupContent(225, "<i class=\"bi bi-megaphone me-1\" aria-hidden=\"true\"></i>Sound siren");
            __builder.CloseElement();

            __builder.CloseElement();
        }

        // ----- last command -------------------------------------------------
        if (_last is { } last)
        {
            // StatusOf maps the row's status to a word, a Bootstrap icon class and a CSS variable
            // name for its colour.
            var (word, icon, colour) = StatusOf(last.Status);
            __builder.OpenElement(226, "div");
            __builder.AddAttribute(227, "class", "d-flex align-items-center gap-2 mt-1");
            __builder.AddAttribute(228, "role", "status");
            __builder.AddAttribute(229, "aria-live", "polite");
            __builder.AddAttribute(230, "style", "font-size:var(--fs-sm); color:var(--text-muted);");

            // Acknowledged counts as open, so an Acknowledged row with CompletedAt already set
            // shows its check icon, while one without CompletedAt keeps the spinner.
            var open = last.Status is DeviceCommandStatus.Pending or DeviceCommandStatus.Sent or DeviceCommandStatus.Acknowledged;
            if (open && last.CompletedAt is null)
            {
                __builder.AddMarkupContent(231, "<span class=\"spinner-border spinner-border-sm\" aria-hidden=\"true\"></span>");
            }
            else
            {
                __builder.OpenElement(232, "i");
                __builder.AddAttribute(233, "class", "bi " + icon);
                __builder.AddAttribute(234, "style", "color:var(" + colour + ");");
                __builder.AddAttribute(235, "aria-hidden", "true");
                __builder.CloseElement();
            }

            __builder.OpenElement(236, "span");
            // The sentence is rebuilt from the stored row and its arguments, so it matches what
            // was actually recorded, not the current field values.
            __builder.AddContent(237, DeviceControlService.Describe(last.Command, DeviceControlService.ArgsOf(last)));
            __builder.AddMarkupContent(238, " — ");
            __builder.AddContent(239, word);
            if (!string.IsNullOrEmpty(last.Error))
            {
                __builder.AddContent(240, ": ");
                __builder.AddContent(241, last.Error);
            }
            __builder.AddMarkupContent(242, " · ");
            __builder.OpenElement(243, "time");
            // The "o" format gives a round-trip ISO 8601 string for the machine-readable
            // attribute, while the visible text uses the tenant clock.
            __builder.AddAttribute(244, "datetime", last.RequestedAt.ToString("o"));
            __builder.AddContent(245, DisplayHelpers.TimestampShort(last.RequestedAt, Clock));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The dialog is rendered after this div closes, outside the control's own container.
        __builder.CloseElement();

        // ----- confirmation -------------------------------------------------
        if (_confirm is { } pending)
        {
            var step = pending.command;
            __builder.OpenComponent<ConfirmDialog>(246);
            __builder.AddComponentParameter(247, "Title", OutputCommands.Label(step) + " " + Sensor.Name + "?");
            __builder.AddComponentParameter(248, "ConfirmText", OutputCommands.Label(step));
            // Unlock, open, pulse and warn get the danger styling; any other confirmed step, such
            // as lock, gets the plain one. The title is the command's label, a space, the sensor
            // name and a question mark.
            __builder.AddComponentParameter(249, "Danger", step is "unlock" or "open" or "pulse" or "warn");
            // Busy follows _busy while ConfirmAsync runs. _confirm is cleared only after the send,
            // so the dialog stays up and shows the progress.
            __builder.AddComponentParameter(250, "Busy", _busy);
            __builder.AddComponentParameter(251, "OnConfirm", EventCallback.Factory.Create(this, ConfirmAsync));
            // Cancelling drops the parked command and arguments, and nothing is sent.
            __builder.AddComponentParameter(252, "OnCancel", EventCallback.Factory.Create(this, () => { _confirm = null; }));
            __builder.AddAttribute(253, "ChildContent", (RenderFragment)(child =>
            {
                child.OpenElement(254, "strong");
                child.AddContent(255, Sensor.Name);
                child.CloseElement();
                child.AddMarkupContent(256, " is a sensitive output. The command is recorded with your name.");
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs before OnInitializedAsync starts awaiting. The first render, which happens at that
    /// first await, therefore already has an output to draw.
    /// </summary>
    protected override void OnInitialized() => ApplyOutput();

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before any await. The handler ignores events for other tenants or sensors.
        CommandUpdates.CommandUpdated += OnCommandUpdated;

        // The history read starts first and is awaited last, so it overlaps the authentication and
        // access checks.
        var history  = LoadLastRowAsync();   // the one DB read, off the render path
        var auth     = await AuthState.GetAuthenticationStateAsync();
        // The NameIdentifier claim is what SendAsync requires. Without it every send stops with a
        // sign-in message.
        _userId      = auth.User.FindFirstValue(ClaimTypes.NameIdentifier);
        _userName    = auth.User.FindFirstValue(ClaimTypes.Name)
                    ?? auth.User.FindFirstValue(ClaimTypes.Email);

        // The control resolves access once; a panel that renders this control for
        // every output passes the answer down instead of costing each a query.
        if (CanEdit is null)
        {
            // Runs only when the parent supplied no CanEdit. Until it returns, _accessKnown is
            // false and sensitive controls stay disabled.
            _canSensitive = await Access.CanEditAsync();
            _accessKnown  = true;
        }

        _last = await history;
    }

    /// <summary>
    /// Runs after initialization and again on every parameter update. It re-resolves the output and
    /// state from the current Sensor, and a supplied CanEdit overrides any answer fetched earlier.
    /// </summary>
    protected override void OnParametersSet()
    {
        ApplyOutput();
        if (CanEdit is { } edit) { _canSensitive = edit; _accessKnown = true; }
    }

    private void ApplyOutput()
    {
        // Both values are rebuilt from the sensor's JSON, so any previous _output and _state are
        // fully replaced.
        _output = OutputCatalog.Resolve(Sensor.Type, Sensor.OutputJson);
        _state  = OutputStateStore.ParseObject(Sensor.StateJson);
    }

    /// <summary>
    /// The newest row for this device, read on a pool thread. The ids are taken
    /// before the hop so the query does not touch the component's parameters.
    /// </summary>
    private Task<DeviceCommand?> LoadLastRowAsync()
    {
        var sensorId = Sensor.Id;
        var tenantId = TenantId;
        return Task.Run(async () =>
        {
            // Asks for a single row, the newest. FirstOrDefault gives null when the device has no
            // history, which hides the status line.
            var rows = await Control.HistoryAsync(sensorId, tenantId, 1);
            return rows.FirstOrDefault();
        });
    }

    private async Task LoadLastAsync() => _last = await LoadLastRowAsync();

    // A row changed where this panel might be looking: redraw with the new status,
    // which is what turns the spinner into the command's verdict.
    private async Task OnCommandUpdated(int tenantId, int sensorId)
    {
        // The event is raised for any tenant and sensor, so the handler returns unless both ids
        // match this control's.
        if (tenantId != TenantId || sensorId != Sensor.Id) return;
        try
        {
            var last = await LoadLastRowAsync();
            // The assignment and the redraw run on the component's dispatcher through InvokeAsync.
            // Load failures go to UiErrors tagged with this handler's name.
            await InvokeAsync(() => { _last = last; StateHasChanged(); });
        }
        catch (Exception ex) { UiErrors.Report(ex, "DeviceControl.OnCommandUpdated"); }
    }

    // ----- sending ----------------------------------------------------------

    private Task Request(string command, CommandArgs args)
    {
        // A non-sensitive output, or no output at all, sends immediately. A sensitive one only
        // records the request, and the following render shows the dialog.
        if (_output?.Sensitive ?? false)
        {
            _confirm = (command, args);   // the dialog names the output and the step
            return Task.CompletedTask;
        }
        return SendAsync(command, args);
    }

    private async Task ConfirmAsync()
    {
        // Returns without sending when nothing is parked.
        if (_confirm is not { } pending) return;
        var (command, args) = pending;
        await SendAsync(command, args);
        _confirm = null;
    }

    private async Task SendAsync(string command, CommandArgs args)
    {
        // Without a user id no actor can be built, so the user is told to sign in and _busy is
        // never set.
        if (string.IsNullOrEmpty(_userId))
        {
            UiErrors.Error("Sign in again to operate devices.");
            return;
        }

        // _busy is set before the first await, so the render at that await shows everything
        // disabled. The finally block clears it even if the service throws.
        _busy = true;
        try
        {
            var outcome = await Control.SendAsync(
                Sensor.Id, command, args, CommandActor.User(TenantId, _userId, _userName));

            // A refusal shows the service's message or a generic one. In both cases the newest row
            // is reloaded, so the status line reflects whatever was recorded.
            if (!outcome.Accepted) UiErrors.Error(outcome.Error ?? "The command was refused.");
            await LoadLastAsync();
        }
        finally { _busy = false; }
    }

    private Task RequestNumber(string command, ChangeEventArgs e, Action<CommandArgs, double> set)
    {
        // Parsing uses the invariant culture and NumberStyles.Float, which has no thousands
        // separator, so "12.5" parses but "12,5" and an empty field are ignored and nothing is
        // sent.
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return Task.CompletedTask;

        var args = new CommandArgs();
        set(args, value);
        // The setter lambda writes the value into the field that belongs to its command, e.g.
        // Level for set_level, and the request then takes the same path as a button.
        return Request(command, args);
    }

    private Task RequestOption(string command, string? value)
    {
        if (string.IsNullOrEmpty(value)) return Task.CompletedTask;

        // set_mode fills Mode, set_speed fills Speed, and anything else, in practice "select",
        // fills Option.
        var args = command switch
        {
            "set_mode"  => new CommandArgs { Mode   = value },
            "set_speed" => new CommandArgs { Speed  = value },
            _           => new CommandArgs { Option = value },
        };
        return Request(command, args);
    }

    /// <summary>Step the requested setpoint; the buttons carry the output's own step.</summary>
    private Task StepSetpoint(double delta)
    {
        // The base is the state's requested setpoint, then the measured reading, then 20. For
        // example, with no setpoint, a reading of 21.5 and a step of 0.5, Raise sends 22. The base
        // moves only when the state's setpoint changes.
        var current = Setpoint ?? Sensor.CurrentValue ?? 20;
        return Request("set_setpoint", new CommandArgs { Setpoint = current + delta });
    }

    private IEnumerable<(string command, string label, string? current)> OptionCommands(ResolvedOutput output)
    {
        // Mode takes its current value from the state's "mode" text.
        if (output.Supports("set_mode"))
            yield return ("set_mode", "Mode", Attr("mode"));

        // Speed and select read the current value as a position in the option list through
        // OptionAt. -1 is passed when there is no reading.
        if (output.Supports("set_speed"))
            yield return ("set_speed", "Speed", output.OptionAt(Sensor.CurrentValue ?? -1));

        if (output.Supports("select"))
            yield return ("select", "Option", output.OptionAt(Sensor.CurrentValue ?? -1));
    }

    // ----- assumed state ----------------------------------------------------

    /// <summary>The dimming level, for the output types whose reading is one.</summary>
    private double? Level => Sensor.Type is SensorType.Dimmer or SensorType.Cover
        ? Sensor.CurrentValue : null;

    /// <summary>
    /// Whether <see cref="Sensor.CurrentValue"/> is an assumed state rather than a
    /// device-reported one, as flagged in the output's state.
    /// </summary>
    private bool Assumed =>
        _state["assumed"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Null unless "setpoint" is a numeric JSON value.
    /// </summary>
    private double? Setpoint =>
        _state["setpoint"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>
    /// Returns the text of any scalar at the key. Objects and arrays are not JsonValue, so they
    /// give null, as a missing key does.
    /// </summary>
    private string? Attr(string key) => _state[key] is JsonValue v ? v.ToString() : null;

    /// <summary>Whether a primary command matches the current reading, for the pressed state.</summary>
    private bool IsActive(string command) => command switch
    {
        "on"     => Sensor.CurrentValue is > 0,
        "off"    => Sensor.CurrentValue is 0,
        "lock"   => Sensor.CurrentValue is 1,
        "unlock" => Sensor.CurrentValue is 0,
        "open"   => Sensor.CurrentValue is { } v && (Sensor.Type == SensorType.Cover ? v >= 100 : v == 1),
        "close"  => Sensor.CurrentValue is 0,
        _        => false,
    };

    /// <summary>
    /// One word the family can act on, for a category that neither switches nor opens:
    /// a siren has no "Off", and what "Stop" does to one is silence it.
    /// </summary>
    private string ButtonLabel(string command) => command switch
    {
        "on"                                         => "On",
        "off"                                        => "Off",
        "stop" when Sensor.Type == SensorType.Siren => "Silence",
        _                                            => OutputCommands.Label(command),
    };

    /// <summary>
    /// Unlisted commands fall back to bi-play. "on" and "off" share one icon, so only their labels
    /// tell them apart.
    /// </summary>
    private static string Icon(string command) => command switch
    {
        "on"     => "bi-power",
        "off"    => "bi-power",
        "toggle" => "bi-toggles",
        "lock"   => "bi-lock",
        "unlock" => "bi-unlock",
        "open"   => "bi-arrow-up-square",
        "close"  => "bi-arrow-down-square",
        "stop"   => "bi-stop-circle",
        "squawk" => "bi-volume-up",
        _        => "bi-play",
    };

    /// <summary>
    /// A row's settlement, in the words the panel speaks: a queued or sent command is
    /// neutral, a confirmed one green, an unconfirmed one the same meaning without the
    /// confirmation, a refused or failed one red. Shared so other surfaces name it the
    /// same way.
    /// </summary>
    internal static (string Word, string Icon, string Colour) StatusOf(DeviceCommandStatus s) => s switch
    {
        DeviceCommandStatus.Pending      => ("queued", "bi-hourglass-split", "--text-muted"),
        DeviceCommandStatus.Sent         => ("sent", "bi-send", "--text-muted"),
        DeviceCommandStatus.Acknowledged => ("done", "bi-check2", "--success"),
        DeviceCommandStatus.Confirmed    => ("confirmed", "bi-check2-all", "--success"),
        DeviceCommandStatus.Unconfirmed  => ("sent, no answer", "bi-question-circle", "--warning"),
        DeviceCommandStatus.Failed       => ("failed", "bi-x-circle", "--danger"),
        DeviceCommandStatus.Expired      => ("not delivered", "bi-clock-history", "--danger"),
        _                                => ("refused", "bi-slash-circle", "--danger"),
    };

    private static string Pct(double? v) =>
        v is { } d ? $"{Math.Round(d).ToString(CultureInfo.InvariantCulture)} %" : "";

    /// <summary>
    /// Formats with the invariant culture and at most two decimals, e.g. 21.456 gives "21.46" and
    /// 20 gives "20". Null gives an empty string, which leaves the number input blank.
    /// </summary>
    private static string Num(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Detaches the handler, so the update service stops calling into this control once it is
    /// removed.
    /// </summary>
    public void Dispose() => CommandUpdates.CommandUpdated -= OnCommandUpdated;
}
