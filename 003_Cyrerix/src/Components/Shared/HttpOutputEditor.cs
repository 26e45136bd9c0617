/*
 * Renders a form, built by hand with a render tree, that edits the HTTP output profile passed in
 * as a parameter. Most fields are written straight onto that profile through two-way binders.
 * Headers and per-command overrides are edited in working copies (_headers, _commands), which
 * OnParametersSet builds when a new profile object arrives. SyncHeaders and SyncCommands write
 * those copies back after each change, dropping blank entries and setting the property to null
 * when nothing is left. Choosing a preset copies a serialised clone of its request and state into
 * the profile, then forces the working copies to be rebuilt. The state section can be switched on
 * with a status URL suggested from the call URL, and its check button sends the current, unsaved
 * profile to the injected poller's probe and shows what comes back.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The configuration of an HTTP output: where to call, how, with what, and how
/// to read the device's state. It edits <see cref="Profile"/> in place, so the
/// caller persists it with everything else.
///
/// Choosing a preset (HttpOutputPresets) fills the form in. The URL carries
/// <c>{{command}}</c> and the other placeholders of OutputHttpTemplate. Where a
/// device needs a different request per command, the per-command disclosure
/// takes one for that command. <see cref="Relays"/> are the agents this tenant
/// could relay through, as (id, display label) pairs. The check button ("Check
/// status now") runs the poller's probe from this form's values, saved or not.
/// </summary>
public class HttpOutputEditor : ComponentBase
{
    /// <summary>
    /// Receives the exceptions that CheckAsync catches, so a failed probe is reported instead of
    /// escaping the click handler.
    /// </summary>
    [Inject] private UiErrors UiErrors { get; set; } = default!;

    /// <summary>
    /// Runs the status probe behind the check button; the editor only stores its result in _probe
    /// and renders it.
    /// </summary>
    [Inject] private OutputStatePoller Poller { get; set; } = default!;

    /// <summary>Changed in place; the caller saves it.</summary>
    [Parameter, EditorRequired] public HttpOutputProfile Profile { get; set; } = default!;

    /// <summary>Whose catalogue the commands list comes from.</summary>
    [Parameter, EditorRequired] public SensorType Type { get; set; }

    /// <summary>For the check button.</summary>
    [Parameter, EditorRequired] public int SensorId { get; set; }

    /// <summary>
    /// Passed to the probe together with the sensor id, type and tenant id; it is not rendered in
    /// the form.
    /// </summary>
    [Parameter, EditorRequired] public string SensorName { get; set; } = "";

    /// <summary>This tenant's relays: (id; label).</summary>
    [Parameter] public IReadOnlyList<(int Id, string Name)> Relays { get; set; } = [];

    /// <summary>For the check button.</summary>
    [Parameter, EditorRequired] public int TenantId { get; set; }

    /// <summary>
    /// Prefix of every element id made by Id, so two editors on one page keep distinct ids and each
    /// label's "for" points at its own input.
    /// </summary>
    [Parameter] public string IdPrefix { get; set; } = "http";

    /// <summary>
    /// When true, the header value inputs render as plain text instead of password fields; it is
    /// view state only and never reaches the profile.
    /// </summary>
    private bool _showSecrets;

    /// <summary>Editing rows, which are easier to hold separately.</summary>
    private List<HeaderRow> _headers = [];

    /// <summary>
    /// A mutable row held by reference, so each lambda in the render tree writes into the exact row
    /// it was created for, even after other rows are added.
    /// </summary>
    private sealed class HeaderRow
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    // Mirrors the profile's `Commands`, so the per-command overrides stay in
    // place while the fields are edited: binding into a dictionary does not, so
    // each change is written back after the bind.
    private Dictionary<string, HttpCommandProfile> _commands = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: with the default prefix, Id("url") gives "http-url".
    /// </summary>
    private string Id(string name) => IdPrefix + "-" + name;

    /// <summary>
    /// The command rows come from the catalogue for the sensor type, not from the profile, so an
    /// override stored for a command outside the catalogue stays in _commands and is written back,
    /// but gets no row.
    /// </summary>
    private IReadOnlyList<string> Commands => OutputCatalog.DefaultCommands(Type);

    /// <summary>
    /// The profile object last loaded into the working copies, compared by reference so that a
    /// re-render with the same object does not throw away rows that are not synced yet.
    /// </summary>
    private HttpOutputProfile? _loaded;

    /// <summary>
    /// The result of the last check; it is cleared when a new profile loads or the state is
    /// toggled, so an old answer is not shown against changed settings.
    /// </summary>
    private OutputStatePoller.StateProbe? _probe;
    /// <summary>
    /// True while a probe is running; it disables the check button so that probes do not overlap.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// Each section opens its elements with fixed sequence numbers, and elements inside loops reuse
    /// the same numbers on every pass, because Blazor's diffing uses sequence numbers to mark a
    /// position in the source, not an item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Preset picker
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Id("preset"));
        builder.AddContent(5, "Start from");
        builder.CloseElement();
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", Id("preset"));
        builder.AddAttribute(8, "class", "field-input");
        // The preset select is bound to no field; ApplyPreset reads the chosen key from the event,
        // and the empty first option or an unknown key changes nothing.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ApplyPreset));
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "");
        builder.AddContent(12, "Choose a device to fill in the form…");
        builder.CloseElement();
        // Each option uses the preset key as its value, which is what HttpOutputPresets.Find later
        // looks up, and shows the preset name as its text.
        foreach (var preset in HttpOutputPresets.All)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", preset.Key);
            builder.AddContent(15, preset.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        // AddMarkupContent inserts raw HTML, so this help text is static markup and is not escaped
        // like AddContent text.
        builder.AddMarkupContent(16, "<div class=\"field-help\">Fills in the addresses and the status path for a common device (192.168.1.50 is an example: use your device's address). Nothing is saved until you save.</div>");
        builder.CloseElement();

        // Address and method
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row g-2 mb-3");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-9 col-md-10");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "field-label");
        builder.AddAttribute(26, "for", Id("url"));
        builder.AddContent(27, "Address to call ");
        builder.AddMarkupContent(28, "<span class=\"text-accent\" aria-hidden=\"true\">*</span>");
        builder.CloseElement();
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "id", Id("url"));
        builder.AddAttribute(31, "class", "field-input");
        builder.AddAttribute(32, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
        builder.AddAttribute(33, "placeholder", "http://192.168.1.50/relay/0?turn={{command}}");
        builder.AddAttribute(34, "autocomplete", "off");
        builder.AddAttribute(35, "aria-describedby", Id("url-help"));
        // The formatted value and the binder give two-way binding: the input shows Profile.Url,
        // and every keystroke (oninput) writes it back.
        builder.AddAttribute(36, "value", BindConverter.FormatValue(Profile.Url));
        builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value => Profile.Url = value, Profile.Url));
        // Tells the renderer that the binder owns the value attribute, so the diff does not
        // overwrite what the user is typing in the browser.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-3 col-md-2");
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "field-label");
        builder.AddAttribute(42, "for", Id("method"));
        builder.AddContent(43, "Method");
        builder.CloseElement();
        builder.OpenElement(44, "select");
        builder.AddAttribute(45, "id", Id("method"));
        builder.AddAttribute(46, "class", "field-input");
        // The method options carry no value attribute, so the browser reports the option text,
        // GET, POST or PUT, as the selected value.
        builder.AddAttribute(47, "value", BindConverter.FormatValue(Profile.Method));
        // Changing the method re-renders the form, which shows or hides the body section below.
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => Profile.Method = value, Profile.Method));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(49, "option");
        builder.AddContent(50, "GET");
        builder.CloseElement();
        builder.OpenElement(51, "option");
        builder.AddContent(52, "POST");
        builder.CloseElement();
        builder.OpenElement(53, "option");
        builder.AddContent(54, "PUT");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-12 field-help");
        builder.AddAttribute(57, "id", Id("url-help"));
        builder.AddMarkupContent(58, "<code>{{command}}</code> is replaced by the command (on, off, toggle …). Other placeholders are listed below.\r\n        An operator must allow the device's address on the server (<code>Outputs:AllowedHosts</code>) unless a relay on its network makes the call.\r\n    ");
        builder.CloseElement();
        builder.CloseElement();

        // Body, for methods that carry one
        if (Profile.Method != "GET")
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "mb-3");
            builder.OpenElement(62, "label");
            builder.AddAttribute(63, "class", "field-label");
            builder.AddAttribute(64, "for", Id("body"));
            builder.AddContent(65, "Body ");
            builder.AddMarkupContent(66, "<span class=\"text-muted fw-normal\">(optional)</span>");
            builder.CloseElement();
            builder.OpenElement(67, "textarea");
            builder.AddAttribute(68, "id", Id("body"));
            builder.AddAttribute(69, "class", "field-input");
            builder.AddAttribute(70, "rows", "3");
            builder.AddAttribute(71, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
            builder.AddAttribute(72, "placeholder", "{\"on\": {{on}}}");
            // The body is not cleared when the method is set back to GET; it only stops being
            // shown and stays on the profile.
            builder.AddAttribute(73, "value", BindConverter.FormatValue(Profile.Body));
            builder.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder(this, value => Profile.Body = value, Profile.Body));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "mb-3");
            builder.OpenElement(77, "label");
            builder.AddAttribute(78, "class", "field-label");
            builder.AddAttribute(79, "for", Id("ctype"));
            builder.AddContent(80, "Content type ");
            builder.AddMarkupContent(81, "<span class=\"text-muted fw-normal\">(default application/json)</span>");
            builder.CloseElement();
            builder.OpenElement(82, "input");
            builder.AddAttribute(83, "id", Id("ctype"));
            builder.AddAttribute(84, "class", "field-input");
            builder.AddAttribute(85, "placeholder", "application/json");
            builder.AddAttribute(86, "autocomplete", "off");
            // An empty content type stays empty on the profile; application/json appears here only
            // as hint text.
            builder.AddAttribute(87, "value", BindConverter.FormatValue(Profile.ContentType));
            builder.AddAttribute(88, "oninput", EventCallback.Factory.CreateBinder(this, value => Profile.ContentType = value, Profile.ContentType));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Headers
        builder.OpenElement(90, "fieldset");
        builder.AddAttribute(91, "class", "mb-3");
        builder.AddMarkupContent(92, "<legend class=\"field-label\">Headers <span class=\"text-muted fw-normal\">(for example Authorization — kept secret)</span></legend>");
        // The loop runs by index; n copies i because the for variable is shared across iterations,
        // and a lambda capturing i would see its final value.
        for (var i = 0; i < _headers.Count; i++)
        {
            var row = _headers[i];
            var n = i;
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "d-flex gap-2 mb-2 align-items-center");
            builder.OpenElement(95, "input");
            builder.AddAttribute(96, "class", "field-input");
            builder.AddAttribute(97, "style", "max-width:12rem;");
            builder.AddAttribute(98, "aria-label", $"Header {n + 1} name");
            builder.AddAttribute(99, "placeholder", "Authorization");
            builder.AddAttribute(100, "autocomplete", "off");
            builder.AddAttribute(101, "value", BindConverter.FormatValue(row.Name));
            // Header inputs bind on change rather than on every keystroke, because each change
            // runs SyncHeaders and rebuilds the profile's whole header dictionary.
            builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, value => { row.Name = value; SyncHeaders(); }, row.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(103, "input");
            builder.AddAttribute(104, "class", "field-input");
            // The input type follows _showSecrets; autocomplete "new-password" asks the browser
            // not to fill in a saved password.
            builder.AddAttribute(105, "type", _showSecrets ? "text" : "password");
            builder.AddAttribute(106, "aria-label", $"Header {n + 1} value");
            builder.AddAttribute(107, "placeholder", "Bearer …");
            builder.AddAttribute(108, "autocomplete", "new-password");
            builder.AddAttribute(109, "value", BindConverter.FormatValue(row.Value));
            builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, value => { row.Value = value; SyncHeaders(); }, row.Value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenComponent<IconButton>(111);
            builder.AddComponentParameter(112, "Icon", "bi-x-lg");
            // The label uses the header name when it is set and the 1-based position otherwise,
            // for example "Remove header 2".
            builder.AddComponentParameter(113, "Label", $"Remove header {(string.IsNullOrWhiteSpace(row.Name) ? n + 1 : row.Name)}");
            builder.AddComponentParameter(114, "Danger", true);
            // Removes the row by its captured index; RemoveHeader ignores an index that is past
            // the end of the list.
            builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveHeader(n)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "d-flex flex-wrap align-items-center gap-3");
        builder.OpenElement(118, "button");
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "class", "btn-ghost");
        builder.AddAttribute(121, "style", "font-size:var(--fs-sm);");
        // The add button is disabled once there are HttpOutputProfile.MaxHeaders rows; blank rows
        // count toward that limit even though SyncHeaders skips them.
        builder.AddAttribute(122, "disabled", _headers.Count >= HttpOutputProfile.MaxHeaders);
        // AddHeader only appends a blank row, so nothing reaches the profile until a name is
        // entered.
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddHeader));
        builder.AddMarkupContent(124, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add header\r\n        ");
        builder.CloseElement();
        // The "Show values" toggle appears only once at least one header row exists.
        if (_headers.Count > 0)
        {
            builder.OpenElement(125, "label");
            builder.AddAttribute(126, "class", "d-flex align-items-center gap-2 mb-0 small");
            builder.AddAttribute(127, "for", Id("show"));
            builder.OpenElement(128, "input");
            builder.AddAttribute(129, "id", Id("show"));
            builder.AddAttribute(130, "type", "checkbox");
            builder.AddAttribute(131, "checked", BindConverter.FormatValue(_showSecrets));
            builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, value => _showSecrets = value, _showSecrets));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(133, "Show values\r\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // A different request per command
        builder.OpenElement(140, "details");
        builder.AddAttribute(141, "class", "mb-3");
        builder.AddMarkupContent(142, "<summary class=\"field-label\" style=\"cursor:pointer; display:list-item;\">A different request per command <span class=\"text-muted fw-normal\">(optional)</span></summary>");
        builder.AddMarkupContent(143, "<div class=\"field-help mb-2\">For devices with an address per action. Leave a field empty to use the one above.</div>");
        // Over creates an empty override for each catalogue command on first render; SyncCommands
        // leaves these out of the profile for as long as they stay empty.
        foreach (var command in Commands)
        {
            var over = Over(command);
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "mb-3");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "field-label");
            builder.AddContent(148, OutputCommands.Label(command));
            builder.CloseElement();
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "d-flex flex-wrap gap-2");
            builder.OpenElement(151, "input");
            builder.AddAttribute(152, "class", "field-input flex-grow-1");
            builder.AddAttribute(153, "style", "font-family:var(--font-mono); font-size:var(--fs-sm); min-width:14rem;");
            builder.AddAttribute(154, "aria-label", OutputCommands.Label(command) + ": address");
            // The placeholder shows the shared URL, so an empty field reads as using the address
            // above.
            builder.AddAttribute(155, "placeholder", Profile.Url ?? "Address");
            builder.AddAttribute(156, "autocomplete", "off");
            builder.AddAttribute(157, "value", BindConverter.FormatValue(over.Url));
            // Writes into the override object held in _commands, then SyncCommands publishes the
            // non-empty overrides to the profile.
            builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, value => { over.Url = value; SyncCommands(); }, over.Url));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(159, "select");
            builder.AddAttribute(160, "class", "field-input");
            builder.AddAttribute(161, "style", "max-width:6rem;");
            builder.AddAttribute(162, "aria-label", OutputCommands.Label(command) + ": method");
            builder.AddAttribute(163, "value", BindConverter.FormatValue(over.Method));
            // The first option has an empty value and shows the shared method as its text, so
            // choosing it means "use the profile's method"; SyncCommands treats that empty method
            // as blank.
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, value => { over.Method = value; SyncCommands(); }, over.Method));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(165, "option");
            builder.AddAttribute(166, "value", "");
            builder.AddContent(167, Profile.Method);
            builder.CloseElement();
            builder.OpenElement(168, "option");
            builder.AddContent(169, "GET");
            builder.CloseElement();
            builder.OpenElement(170, "option");
            builder.AddContent(171, "POST");
            builder.CloseElement();
            builder.OpenElement(172, "option");
            builder.AddContent(173, "PUT");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Timeout and relay
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "row g-2 mb-3");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "col-6 col-md-4");
        builder.OpenComponent<NumberField>(184);
        builder.AddComponentParameter(185, "Id", Id("timeout"));
        builder.AddComponentParameter(186, "Label", "Give up after (s)");
        builder.AddComponentParameter(187, "Min", (double)HttpOutputProfile.MinTimeoutSeconds);
        builder.AddComponentParameter(188, "Max", (double)HttpOutputProfile.MaxTimeoutSeconds);
        builder.AddComponentParameter(189, "Step", 1d);
        builder.AddComponentParameter(190, "Compact", true);
        builder.AddComponentParameter(191, "Value", (double?)Profile.TimeoutSeconds);
        // The field supplies a double?. Clearing it stores DefaultTimeoutSeconds, and the int cast
        // truncates a fraction: 7.9 becomes 7.
        builder.AddComponentParameter(192, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => Profile.TimeoutSeconds = (int)(v ?? HttpOutputProfile.DefaultTimeoutSeconds)));
        builder.CloseComponent();
        builder.CloseElement();
        // The relay picker appears when the tenant has relays or the profile already names one, so
        // a saved relay stays visible even when the list is empty.
        if (Relays.Count > 0 || Profile.RelayId is not null)
        {
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "col-12 col-md-8");
            builder.OpenElement(195, "label");
            builder.AddAttribute(196, "class", "field-label");
            builder.AddAttribute(197, "for", Id("relay"));
            builder.AddContent(198, "Called from");
            builder.CloseElement();
            builder.OpenElement(199, "select");
            builder.AddAttribute(200, "id", Id("relay"));
            builder.AddAttribute(201, "class", "field-input");
            builder.AddAttribute(202, "value", BindConverter.FormatValue(RelayValue));
            // Binds through RelayValue, which maps 0 to "no relay"; the binder parses the option
            // value as an int.
            builder.AddAttribute(203, "onchange", EventCallback.Factory.CreateBinder(this, value => RelayValue = value, RelayValue));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(204, "option");
            builder.AddAttribute(205, "value", "0");
            builder.AddContent(206, "This server");
            builder.CloseElement();
            foreach (var (id, name) in Relays)
            {
                builder.OpenElement(207, "option");
                builder.AddAttribute(208, "value", id);
                builder.AddContent(209, "Relay: ");
                builder.AddContent(210, name);
                builder.CloseElement();
            }
            // A saved relay id that is not in Relays gets its own "(not found)" option, so the
            // select can still show it instead of falling back to another choice.
            if (Profile.RelayId is { } missing &&
                Relays.All(r => r.Id != missing))
            {
                builder.OpenElement(211, "option");
                builder.AddAttribute(212, "value", missing);
                builder.AddContent(213, "Relay #");
                builder.AddContent(214, missing);
                builder.AddContent(215, " (not found)");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(216, "<div class=\"field-help\">A relay is a Cyrerix Edge on the device's network; it makes the call, so a server in the cloud can reach a local device.</div>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // State
        builder.OpenElement(220, "fieldset");
        builder.AddAttribute(221, "class", "mb-3");
        builder.AddMarkupContent(222, "<legend class=\"field-label\">State</legend>");
        builder.OpenElement(223, "label");
        builder.AddAttribute(224, "class", "d-flex align-items-center gap-2 mb-2");
        builder.AddAttribute(225, "for", Id("state-on"));
        builder.OpenElement(226, "input");
        builder.AddAttribute(227, "id", Id("state-on"));
        builder.AddAttribute(228, "type", "checkbox");
        // The checked state comes from whether a state block exists; the checkbox is not bound and
        // changes go through ToggleState.
        builder.AddAttribute(229, "checked", Profile.State is not null);
        // For a checkbox, ChangeEventArgs.Value is a bool; any other value is treated as
        // unchecked.
        builder.AddAttribute(230, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleState(e.Value is bool b && b)));
        builder.CloseElement();
        builder.AddMarkupContent(231, "\r\n        Read the state from the device\r\n    ");
        builder.CloseElement();
        // The fields below bind into this object, which is Profile.State itself, so edits land on
        // the profile with no sync step.
        if (Profile.State is { } state)
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "row g-2 mb-2");
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "col-9 col-md-10");
            builder.OpenElement(236, "label");
            builder.AddAttribute(237, "class", "field-label");
            builder.AddAttribute(238, "for", Id("state-url"));
            builder.AddContent(239, "Status address");
            builder.CloseElement();
            builder.OpenElement(240, "input");
            builder.AddAttribute(241, "id", Id("state-url"));
            builder.AddAttribute(242, "class", "field-input");
            builder.AddAttribute(243, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
            builder.AddAttribute(244, "placeholder", "http://192.168.1.50/relay/0");
            builder.AddAttribute(245, "autocomplete", "off");
            builder.AddAttribute(246, "value", BindConverter.FormatValue(state.Url));
            builder.AddAttribute(247, "oninput", EventCallback.Factory.CreateBinder(this, value => state.Url = value, state.Url));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "col-3 col-md-2");
            builder.OpenElement(250, "label");
            builder.AddAttribute(251, "class", "field-label");
            builder.AddAttribute(252, "for", Id("state-method"));
            builder.AddContent(253, "Method");
            builder.CloseElement();
            builder.OpenElement(254, "select");
            builder.AddAttribute(255, "id", Id("state-method"));
            builder.AddAttribute(256, "class", "field-input");
            builder.AddAttribute(257, "value", BindConverter.FormatValue(state.Method));
            builder.AddAttribute(258, "onchange", EventCallback.Factory.CreateBinder(this, value => state.Method = value, state.Method));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(259, "option");
            builder.AddContent(260, "GET");
            builder.CloseElement();
            builder.OpenElement(261, "option");
            builder.AddContent(262, "POST");
            builder.CloseElement();
            builder.OpenElement(263, "option");
            builder.AddContent(264, "PUT");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "col-7 col-md-8");
            builder.OpenElement(267, "label");
            builder.AddAttribute(268, "class", "field-label");
            builder.AddAttribute(269, "for", Id("state-path"));
            builder.AddContent(270, "Where the state is in the answer ");
            builder.AddMarkupContent(271, "<span class=\"text-muted fw-normal\">(JSON path, optional)</span>");
            builder.CloseElement();
            builder.OpenElement(272, "input");
            builder.AddAttribute(273, "id", Id("state-path"));
            builder.AddAttribute(274, "class", "field-input");
            builder.AddAttribute(275, "style", "font-family:var(--font-mono); font-size:var(--fs-sm);");
            builder.AddAttribute(276, "placeholder", "ison");
            builder.AddAttribute(277, "autocomplete", "off");
            builder.AddAttribute(278, "value", BindConverter.FormatValue(state.JsonPath));
            builder.AddAttribute(279, "oninput", EventCallback.Factory.CreateBinder(this, value => state.JsonPath = value, state.JsonPath));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "col-5 col-md-4");
            builder.OpenComponent<NumberField>(282);
            builder.AddComponentParameter(283, "Id", Id("state-every"));
            builder.AddComponentParameter(284, "Label", "Every (s)");
            builder.AddComponentParameter(285, "Min", (double)HttpStateProfile.MinIntervalSeconds);
            builder.AddComponentParameter(286, "Max", (double)HttpStateProfile.MaxIntervalSeconds);
            builder.AddComponentParameter(287, "Step", 1d);
            builder.AddComponentParameter(288, "Compact", true);
            builder.AddComponentParameter(289, "Value", (double?)state.IntervalSeconds);
            // Works like the timeout field: clearing it stores DefaultIntervalSeconds, and a
            // fraction is truncated by the int cast.
            builder.AddComponentParameter(290, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => state.IntervalSeconds = (int)(v ?? HttpStateProfile.DefaultIntervalSeconds)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "d-flex flex-wrap align-items-center gap-3");
            builder.OpenElement(293, "button");
            builder.AddAttribute(294, "type", "button");
            builder.AddAttribute(295, "class", "btn-ghost");
            builder.AddAttribute(296, "style", "font-size:var(--fs-sm);");
            // The button stays disabled while _checking is set; CheckAsync sets the flag on click
            // and clears it in its finally block.
            builder.AddAttribute(297, "disabled", _checking);
            builder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            builder.AddMarkupContent(299, "<i class=\"bi bi-arrow-repeat me-1\" aria-hidden=\"true\"></i>Check status now\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(300, "<span class=\"text-muted x-small\">Uses the settings as shown here, saved or not. Nothing is recorded.</span>");
            builder.CloseElement();
            // The probe result renders only while the state section is open, because it sits
            // inside the state branch.
            if (_probe is { } probe)
            {
                builder.OpenElement(301, "div");
                builder.AddAttribute(302, "class", "mt-2 small");
                builder.AddAttribute(303, "role", "status");
                builder.AddAttribute(304, "aria-live", "polite");
                // An error takes the place of the success line; the raw answer and the picked-out
                // value are still shown below when present.
                if (probe.Error is { } error)
                {
                    builder.OpenElement(305, "div");
                    builder.AddAttribute(306, "class", "field-error");
                    builder.AddContent(307, error);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(308, "div");
                    builder.AddMarkupContent(309, "<i class=\"bi bi-check-circle me-1\" style=\"color:var(--success);\" aria-hidden=\"true\"></i>Cyrerix reads: ");
                    builder.OpenElement(310, "strong");
                    builder.AddContent(311, probe.Reading);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (probe.Answer is { Length: > 0 } answer)
                {
                    builder.OpenElement(312, "div");
                    builder.AddAttribute(313, "class", "text-muted x-small mt-1");
                    builder.AddContent(314, "Answer");
                    // The HTTP status is added in brackets only when the probe returned one, for
                    // example "Answer (HTTP 200): …".
                    builder.AddContent(315, probe.Status is { } code ? $" (HTTP {code})" : "");
                    builder.AddContent(316, ": ");
                    builder.OpenElement(317, "code");
                    builder.AddContent(318, answer);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (probe.Found is { Length: > 0 } found)
                {
                    builder.OpenElement(319, "div");
                    builder.AddAttribute(320, "class", "text-muted x-small");
                    builder.AddContent(321, "Picked out: ");
                    builder.OpenElement(322, "code");
                    builder.AddContent(323, found);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(324, "<div class=\"field-help\">Without it the state is assumed from the commands that were accepted, and marked as assumed. A device that is switched by hand will drift.</div>");
        }
        builder.CloseElement();

        // Placeholders
        builder.OpenElement(330, "details");
        builder.AddAttribute(331, "class", "mb-3");
        builder.AddMarkupContent(332, "<summary class=\"field-label\" style=\"cursor:pointer; display:list-item;\">Placeholders</summary>");
        builder.OpenElement(333, "dl");
        builder.AddAttribute(334, "class", "small mb-0");
        builder.AddAttribute(335, "style", "display:grid; grid-template-columns:max-content 1fr; gap:0.25rem 1rem;");
        // Lists each placeholder name wrapped in double braces, the form the URL and body use,
        // beside its description.
        foreach (var (label, description) in OutputHttpTemplate.Placeholders)
        {
            builder.OpenElement(336, "dt");
            builder.OpenElement(337, "code");
            builder.AddContent(338, "{{" + label + "}}");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(339, "dd");
            builder.AddAttribute(340, "class", "mb-0 text-muted");
            builder.AddContent(341, description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Rebuilds the working copies only when Profile is a different object; when the parent passes
    /// the same object again, blank rows and unsynced edits are kept.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_loaded, Profile)) return;
        _loaded = Profile;
        // Null headers give no rows; otherwise there is one row per entry, in the dictionary's
        // enumeration order.
        _headers = (Profile.Headers ?? new Dictionary<string, string>())
            .Select(h => new HeaderRow { Name = h.Key, Value = h.Value }).ToList();
        // Copies only Url, Method and Body of each override into new objects with ordinal keys, so
        // editing rows does not touch the profile's old dictionary until SyncCommands replaces it.
        _commands = (Profile.Commands ?? new Dictionary<string, HttpCommandProfile>())
            .ToDictionary(c => c.Key, c => new HttpCommandProfile { Url = c.Value.Url, Method = c.Value.Method, Body = c.Value.Body }, StringComparer.Ordinal);
        _probe = null;
    }

    /// <summary>
    /// Returns the stored override or creates, stores and returns an empty one, so every rendered
    /// command has an object to bind to.
    /// </summary>
    private HttpCommandProfile Over(string command) =>
        _commands.TryGetValue(command, out var exists) ? exists : _commands[command] = new();

    private void SyncCommands()
    {
        // Keeps the overrides that have any non-blank field. For example, one with only Method
        // "POST" survives, one with all three fields blank is dropped, and if none survive
        // Profile.Commands becomes null. The kept entries are the same objects held in _commands.
        Profile.Commands = _commands.Where(c => !string.IsNullOrWhiteSpace(c.Value.Url) || !string.IsNullOrWhiteSpace(c.Value.Method) || !string.IsNullOrWhiteSpace(c.Value.Body))
            .ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal) is { Count: > 0 } commands ? commands : null;
    }

    private void SyncHeaders()
    {
        // Skips rows with blank names, trims the names and groups them ignoring case. For example,
        // rows "Auth"="a" and " auth "="b" become a single key "Auth" (the first trimmed name)
        // with value "b". Values are not trimmed, and an empty result sets Headers to null.
        Profile.Headers = _headers.Where(h => !string.IsNullOrWhiteSpace(h.Name))
            .GroupBy(h => h.Name.Trim(), StringComparer.OrdinalIgnoreCase) // the last of a duplicate wins
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase) is { Count: > 0 } headers ? headers : null;
    }

    /// <summary>
    /// The new row is not synced, because a row without a name would be dropped anyway.
    /// </summary>
    private void AddHeader() => _headers.Add(new HeaderRow());

    private void RemoveHeader(int index)
    {
        // An index past the end removes nothing, but the headers are still resynced.
        if (index < _headers.Count) _headers.RemoveAt(index);
        SyncHeaders();
    }

    private int RelayValue
    {
        // A null RelayId reads as 0, the value of the "This server" option.
        get => Profile.RelayId ?? 0;
        // Storing 0 clears the relay, so 0 is reserved for "This server" and is never kept as a
        // relay id.
        set => Profile.RelayId = value == 0 ? null : value;
    }

    private void ToggleState(bool on)
    {
        // Switching on keeps an existing state block or creates one with a suggested URL;
        // switching off discards the block, so switching on again starts from a fresh suggestion.
        Profile.State = on ? Profile.State ?? new HttpStateProfile { Url = SuggestStateUrl() } : null;
        _probe = null;
    }

    /// <summary>
    /// The call URL with its query and placeholder braces taken off and its path dropped:
    /// http://relay.local/relay/0?turn={{command}} -> http://relay.local/.
    /// Ticking the state on suggests it as the URL to ask. A URL that is not one is left to the operator.
    /// </summary>
    private string? SuggestStateUrl()
    {
        if (!Uri.TryCreate(Profile.Url?.Split('?')[0].Replace("{{", "", StringComparison.Ordinal).Replace("}}", "", StringComparison.Ordinal), UriKind.Absolute, out var uri)) return null;
        return uri.GetLeftPart(UriPartial.Authority) + "/";
    }

    /// <summary>Overwrites the whole request, but not the headers, timeout or relay: adopting a preset never destroys a half-made entry there.</summary>
    private void ApplyPreset(ChangeEventArgs e)
    {
        // When Find gives null, for example for the empty "Choose a device" option, the profile is
        // left unchanged.
        var preset = HttpOutputPresets.Find(e.Value?.ToString());
        if (preset is null) return;

        // The JSON round-trip with RuleJson.Options makes a deep copy, so later edits in the form
        // cannot change the preset's own Commands or State objects.
        var copy = JsonSerializer.Deserialize<HttpOutputProfile>(JsonSerializer.Serialize(preset.Profile, RuleJson.Options), RuleJson.Options)!;
        Profile.Url = copy.Url;
        Profile.Method = copy.Method;
        Profile.Body = copy.Body;
        Profile.ContentType = copy.ContentType;
        Profile.Commands = copy.Commands;
        Profile.State = copy.State;
        // Clearing _loaded defeats the reference check, so OnParametersSet rebuilds _commands from
        // the new Commands, rebuilds the header rows from Profile.Headers (dropping unsynced blank
        // rows) and clears _probe.
        _loaded = null; // rebuild the header and command rows from the new values
        OnParametersSet();
    }

    private async Task CheckAsync()
    {
        _checking = true;
        try
        {
            // Sends the live profile as it is on screen, saved or not, with no cancellation token,
            // so how long it takes is up to the poller.
            _probe = await Poller.ProbeAsync(Profile, Type, SensorId, SensorName, TenantId, CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // Only these three exception types are caught and reported; any other exception
            // propagates, and _probe keeps its previous result.
            UiErrors.Report(ex, "HttpOutputEditor.Check");
        }
        finally
        {
            // Clearing the flag in finally re-enables the button on every path, and Blazor
            // re-renders once the handler's task completes.
            _checking = false;
        }
    }
}
