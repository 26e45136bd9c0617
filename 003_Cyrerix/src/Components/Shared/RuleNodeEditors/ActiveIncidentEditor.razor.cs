/*
 * Edits an active-incident condition through two selects, one for the event domain and one for the
 * minimum severity, and each offers a blank "any" option. The selects read and write Node through
 * the private Domain and Severity properties. These turn the node's nullable values into option
 * strings and back, with the empty string standing for null. Each change calls Changed, which
 * commits at once only when AutoCommit is set; otherwise the EditorApply button at the end commits
 * through Commit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class ActiveIncidentEditor : RuleNodeEditorBase<ActiveIncidentCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-d");
        builder.AddContent(5, "Domain");
        builder.CloseElement();
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "id", Uid + "-d");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "disabled", ReadOnly);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Domain));
        // The binder receives the chosen option's value. Storing it through Domain turns the blank
        // option into a null EventDomain, and Changed then decides whether to commit now.
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Domain = value;
            await Changed();
        }, Domain));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "Any domain");
        builder.CloseElement();
        // Options carry the enum member names, so EventDomain is stored as a name string.
        foreach (var name in Enum.GetNames<EventDomain>())
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", name);
            builder.AddContent(18, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "field-label");
        builder.AddAttribute(24, "for", Uid + "-s");
        builder.AddContent(25, "Minimum severity");
        builder.CloseElement();
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "id", Uid + "-s");
        builder.AddAttribute(29, "class", "field-input");
        builder.AddAttribute(30, "disabled", ReadOnly);
        builder.AddAttribute(31, "value", BindConverter.FormatValue(Severity));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Severity = value;
            await Changed();
        }, Severity));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "Any severity");
        builder.CloseElement();
        // The enum's zero value gets no option, so leaving the minimum unset is done only through
        // the blank option. Each option's value renders as the member name, the same text Str
        // produces, which lets the select find the stored severity.
        foreach (var severity in Enum.GetValues<IncidentSeverity>().Where(s => s != default))
        {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", severity);
            builder.AddContent(38, severity);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(40, "<div class=\"field-help\">True while an incident of this organisation (and this place, when the event has one) is ongoing.</div>");
        builder.CloseElement();

        builder.OpenComponent<EditorApply>(42);
        builder.AddComponentParameter(43, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(44, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(45, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    // Blazor strips a select's value attribute when it has no matching <option>, so point
    // each select at an existing option ("" = any) instead of leaning on DefaultValue.
    private string Domain
    {
        // Example: a null EventDomain shows as "" and selects "Any domain"; picking that option
        // stores null again, not an empty string.
        get => Node.EventDomain ?? "";
        set { Node.EventDomain = string.IsNullOrEmpty(value) ? null : value; }
    }

    private string Severity
    {
        // Picking "Any severity" sends "", which Enum.TryParse rejects, so ParseEnum yields null
        // and this getter returns "" again.
        get => Str(Node.MinSeverity) ?? "";
        set { Node.MinSeverity = ParseEnum<IncidentSeverity>(value); }
    }
}
