/*
 * Three hand-built Blazor editors for rule condition nodes, each editing the typed Node it gets
 * from RuleNodeEditorBase. Each one loads its dropdown entries once in OnInitializedAsync through
 * the injected RuleEditorLookups. It then renders an IdSelect, one field of its own and an
 * EditorApply, passing AutoCommit and ReadOnly through and wiring OnApply to Commit. Every edit is
 * written straight into Node and then returns Changed(), and each control id is Uid plus a suffix,
 * so every label's for attribute points at its own control.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// Edits which person a PersonStateCondition targets and which state from PersonStates that person
/// must be in.
/// </summary>
public class PersonStateEditor : RuleNodeEditorBase<PersonStateCondition>
{
    /// <summary>
    /// Starts empty because Blazor can render before the awaited lookup completes, so the first
    /// render shows only the any-person entry.
    /// </summary>
    private List<(int Value, string Label)> _persons = new();

    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        var persons = await Lookups.PersonsAsync();
        // Each person's Id becomes the option value and Name its visible label.
        _persons = persons.Select(p => (p.Id, p.Name)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals per code position; the diffing relies on them
        // staying stable between renders.
        builder.OpenComponent<IdSelect>(0);
        builder.AddAttribute(1, "Id", Uid + "-p");
        builder.AddAttribute(2, "Label", "Person");
        builder.AddAttribute(3, "Items", _persons);
        builder.AddAttribute(4, "AnyLabel", "Any person");
        builder.AddAttribute(5, "ReadOnly", ReadOnly);
        builder.AddAttribute(6, "Value", Node.PersonId);
        // PersonId is assigned before Changed() runs, so Changed() sees the new value.
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { Node.PersonId = v; return Changed(); }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mb-3");
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "field-label");
        builder.AddAttribute(13, "for", Uid + "-st");
        builder.AddContent(14, "Status");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n    ");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "id", Uid + "-st");
        builder.AddAttribute(18, "class", "field-input");
        builder.AddAttribute(19, "disabled", ReadOnly);
        // This pairs FormatValue with CreateBinder and SetUpdatesAttributeName("value"), which is
        // what @bind would generate; it keeps the rendered value in step with what the browser
        // already shows.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(Node.State));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder<string?>(
            this, value => { Node.State = value; return Changed(); }, Node.State));
        builder.SetUpdatesAttributeName("value");
        // Reusing sequence numbers 22 to 24 on every loop pass is expected, because they identify
        // the code position and not the item.
        foreach (var s in PersonStates.All)
        {
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", s);
            builder.AddContent(24, PersonStates.Label(s));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n");

        builder.OpenComponent<EditorApply>(26);
        builder.AddAttribute(27, "AutoCommit", AutoCommit);
        builder.AddAttribute(28, "ReadOnly", ReadOnly);
        builder.AddAttribute(29, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}

/// <summary>Not moved for a minimum time.</summary>
public class PersonStationaryEditor : RuleNodeEditorBase<PersonStationaryCondition>
{
    /// <summary>
    /// Filled the same way as in PersonStateEditor, so it is empty until the lookup completes.
    /// </summary>
    private List<(int Value, string Label)> _persons = new();

    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        var persons = await Lookups.PersonsAsync();
        _persons = persons.Select(p => (p.Id, p.Name)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddAttribute(1, "Id", Uid + "-p");
        builder.AddAttribute(2, "Label", "Person");
        builder.AddAttribute(3, "Items", _persons);
        builder.AddAttribute(4, "AnyLabel", "Any person");
        builder.AddAttribute(5, "ReadOnly", ReadOnly);
        builder.AddAttribute(6, "Value", Node.PersonId);
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { Node.PersonId = v; return Changed(); }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mb-3");
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "field-label");
        builder.AddAttribute(13, "for", Uid + "-m");
        builder.AddContent(14, "Not moved for at least (minutes)");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n    ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "id", Uid + "-m");
        builder.AddAttribute(18, "class", "field-input");
        builder.AddAttribute(19, "type", "number");
        builder.AddAttribute(20, "inputmode", "numeric");
        // The min attribute only guides the browser's number input; nothing in this component
        // checks MinMinutes.
        builder.AddAttribute(21, "min", "1");
        builder.AddAttribute(22, "disabled", ReadOnly);
        // InvariantCulture is used both to format and to parse, so the number does not depend on
        // the user's locale, for example on a comma as decimal separator.
        builder.AddAttribute(23, "value", BindConverter.FormatValue(Node.MinMinutes, System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder<int>(
            this, value => { Node.MinMinutes = value; return Changed(); }, Node.MinMinutes, System.Globalization.CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");
        builder.AddMarkupContent(26, "<div class=\"field-help\">\"Not moved\" means all positions in the window are within 25 m of the latest one. Checked every half minute.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n");

        builder.OpenComponent<EditorApply>(28);
        builder.AddAttribute(29, "AutoCommit", AutoCommit);
        builder.AddAttribute(30, "ReadOnly", ReadOnly);
        builder.AddAttribute(31, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}

/// <summary>
/// True when the chosen profile, or else the fired sensor's profile or the place, is (not) armed.
/// </summary>
public class ProfileArmedEditor : RuleNodeEditorBase<ProfileArmedCondition>
{
    private List<(int Value, string Label)> _profiles = new();
    /// <summary>
    /// Tells "not fetched yet" apart from "fetched and empty", so the empty-list hint and the
    /// missing-profile alert wait until the lookup has returned.
    /// </summary>
    private bool _loaded;

    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>
    /// Maps the boolean MustBeArmed onto the select's two option strings; any other string, null
    /// included, sets it to false.
    /// </summary>
    private string? Mode
    {
        get => Node.MustBeArmed ? "armed" : "disarmed";
        set => Node.MustBeArmed = value == "armed";
    }

    /// <summary>
    /// With no profile chosen it explains the fallback. With a profile chosen, once the list has
    /// loaded and is empty, it gives the creation hint. Otherwise it is null. Example: ProfileId 5,
    /// loaded, zero profiles gives the "No profiles yet" text.
    /// </summary>
    private string? Help => Node.ProfileId == null
        ? "Without a profile: when the sensor that fired is in a profile, that profile must be armed and must not have bypassed the sensor; otherwise (a camera, a schedule switch) any profile of the place."
        : _loaded && _profiles.Count == 0
            ? "No profiles yet. Create them on the Arming tab of a place."
        : null;

    protected override async Task OnInitializedAsync()
    {
        var profiles = await Lookups.ProfilesAsync();
        // Each profile's Id becomes the option value and its Label the visible text.
        _profiles = profiles.Select(p => (p.Id, p.Label)).ToList();
        _loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddAttribute(1, "Id", Uid + "-p");
        builder.AddAttribute(2, "Label", "Profile");
        builder.AddAttribute(3, "Items", _profiles);
        builder.AddAttribute(4, "AnyLabel", "The sensor’s profile, else the place");
        builder.AddAttribute(5, "ReadOnly", ReadOnly);
        builder.AddAttribute(6, "Value", Node.ProfileId);
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { Node.ProfileId = v; return Changed(); }));
        builder.AddAttribute(8, "Help", Help);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "field-label");
        builder.AddAttribute(14, "for", Uid + "-m");
        builder.AddContent(15, "It must be");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "id", Uid + "-m");
        builder.AddAttribute(19, "class", "field-input");
        builder.AddAttribute(20, "disabled", ReadOnly);
        builder.AddAttribute(21, "value", BindConverter.FormatValue(Mode));
        // Binding goes through Mode rather than MustBeArmed, so the select works with strings
        // while the node keeps its bool.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder<string?>(this, v => { Mode = v; return Changed(); }, Mode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(23, "option");
        builder.AddAttribute(24, "value", "armed");
        builder.AddContent(25, "Armed");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");
        builder.OpenElement(27, "option");
        builder.AddAttribute(28, "value", "disarmed");
        builder.AddContent(29, "Not armed");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Shown only once the list has loaded and contains no entry with the chosen id. Example:
        // ProfileId 7 with loaded ids {3, 4} shows the alert. An empty loaded list also shows it,
        // because All is true on an empty sequence.
        if (Node.ProfileId is int chosen && _loaded && _profiles.All(p => p.Value != chosen))
        {
            builder.AddMarkupContent(30, "<div class=\"field-error mb-3\" role=\"alert\">This profile no longer exists; the condition never matches. Choose another.</div>");
        }

        // Sequence 31 follows the conditional block's 30, so the EditorApply keeps the same
        // sequence number whether or not the alert renders.
        builder.OpenComponent<EditorApply>(31);
        builder.AddAttribute(32, "AutoCommit", AutoCommit);
        builder.AddAttribute(33, "ReadOnly", ReadOnly);
        builder.AddAttribute(34, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
