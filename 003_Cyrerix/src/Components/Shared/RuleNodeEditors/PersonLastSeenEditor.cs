/*
 * Renders the form for a person-last-seen condition: a person picker fed by a list loaded once at
 * initialisation, and a minutes field. Both write straight into Node and then await Changed from
 * the base class. EditorApply receives the base class's AutoCommit, ReadOnly and Commit.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// The person-last-seen condition node editor: a person, and how long they may go without a
/// report before the rule is true.
/// </summary>
public class PersonLastSeenEditor : RuleNodeEditorBase<PersonLastSeenCondition>
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = default!;

    /// <summary>
    /// Id and name pairs for IdSelect; empty until OnInitializedAsync loads them, so the picker
    /// first renders with no people.
    /// </summary>
    private List<(int Id, string Name)> _persons = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddComponentParameter(1, "Id", Uid + "-p");
        builder.AddComponentParameter(2, "Label", "Person");
        builder.AddComponentParameter(3, "Items", (IEnumerable<(int, string)>)_persons);
        builder.AddComponentParameter(4, "AnyLabel", "Any person");
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        // Node.PersonId is a nullable int; the handler writes IdSelect's choice back as given,
        // null included, before awaiting Changed.
        builder.AddComponentParameter(6, "Value", Node.PersonId);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) =>
        {
            Node.PersonId = v;
            return Changed();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mb-3");
        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "field-label");
        builder.AddAttribute(13, "for", Uid + "-m");
        builder.AddContent(14, "No report for at least (minutes)");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n    ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "id", Uid + "-m");
        builder.AddAttribute(18, "class", "field-input");
        builder.AddAttribute(19, "type", "number");
        builder.AddAttribute(20, "inputmode", "numeric");
        builder.AddAttribute(21, "min", "1");
        builder.AddAttribute(22, "disabled", ReadOnly);
        // Bound directly to Node.OlderThanMinutes, with no default or clamping applied in this
        // editor.
        builder.AddAttribute(23, "value", BindConverter.FormatValue(Node.OlderThanMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this,
            async (int v) => { Node.OlderThanMinutes = v; await Changed(); }, Node.OlderThanMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");
        builder.AddMarkupContent(26, "<div class=\"field-help\">Checked every half minute, so a missed check-in raises the rule on its own.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n");

        builder.OpenComponent<EditorApply>(28);
        builder.AddComponentParameter(29, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(30, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(31, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Only each person's Id and Name are kept, as the tuples IdSelect receives.
        var persons = await Lookups.PersonsAsync();
        _persons = persons.Select(p => (p.Id, p.Name)).ToList();
    }
}
