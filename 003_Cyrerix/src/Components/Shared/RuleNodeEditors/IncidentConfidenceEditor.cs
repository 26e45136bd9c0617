/*
 * Edits a condition that matches on an incident's minimum confidence, optionally limited to one
 * event domain. The domain select works like the one in the age editor and maps the empty Any
 * option to null. The confidence select lists every IncidentConfidence level, with a label and a
 * hint taken from DisplayHelpers. Each edit awaits Changed, and Commit is passed only to
 * EditorApply.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class IncidentConfidenceEditor : RuleNodeEditorBase<IncidentConfidenceCondition>
{
    /// <summary>
    /// Null domain shows as the empty option; choosing the empty option stores null, and any other
    /// choice stores the member name.
    /// </summary>
    private string Domain
    {
        get => Node.EventDomain ?? "";
        set => Node.EventDomain = string.IsNullOrEmpty(value) ? null : value;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-d");
        builder.AddContent(5, "Domain");
        builder.CloseElement();
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", Uid + "-d");
        builder.AddAttribute(8, "class", "field-input");
        builder.AddAttribute(9, "disabled", ReadOnly);
        builder.AddAttribute(10, "value", Domain);
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Domain = value;
            await Changed();
        }, Domain));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(12, "option");
        builder.AddAttribute(13, "value");
        builder.AddContent(14, "Any domain");
        builder.CloseElement();
        foreach (var name in Enum.GetNames<EventDomain>())
        {
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", name);
            builder.AddContent(17, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mb-3");
        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "field-label");
        builder.AddAttribute(22, "for", Uid + "-c");
        builder.AddContent(23, "Minimum confidence");
        builder.CloseElement();
        builder.OpenElement(24, "select");
        builder.AddAttribute(25, "id", Uid + "-c");
        builder.AddAttribute(26, "class", "field-input");
        builder.AddAttribute(27, "disabled", ReadOnly);
        // BindConverter formats the current level for display, and the binder below parses the
        // chosen option's value back into an IncidentConfidence.
        builder.AddAttribute(28, "value", BindConverter.FormatValue(Node.MinConfidence));
        // Unlike the domain select there is no empty option, so the binder only ever sees one of
        // the enum's levels.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder<IncidentConfidence>(this, async value =>
        {
            Node.MinConfidence = value;
            await Changed();
        }, Node.MinConfidence));
        builder.SetUpdatesAttributeName("value");
        foreach (var level in Enum.GetValues<IncidentConfidence>())
        {
            // The middle element of the tuple is not used here; the label and the hint are joined
            // inside one option.
            var (label, _, hint) = DisplayHelpers.Confidence(level);
            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", level);
            builder.AddContent(32, label);
            // Added as markup, so the dot separator is emitted as given between the label and the
            // hint.
            builder.AddMarkupContent(33, " · ");
            builder.AddContent(34, hint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<EditorApply>(35);
        builder.AddComponentParameter(36, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(37, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(38, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
