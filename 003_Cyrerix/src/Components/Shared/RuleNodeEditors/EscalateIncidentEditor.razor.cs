/*
 * Edits an escalation action that can raise an incident's severity, its confidence, or both. Each
 * select is bound through a string property that maps an empty choice to null in the config. Every
 * change writes into Node and calls Changed, and Apply goes through the base Commit. A warning is
 * rendered while both values are null, since the action would then have no effect.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class EscalateIncidentEditor : RuleNodeEditorBase<EscalateIncidentConfig>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Severity
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-s");
        builder.AddContent(5, "Raise severity to at least");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "id", Uid + "-s");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "disabled", ReadOnly);
        // When Str gives null, the empty string makes the Leave unchanged option the selected one.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Severity));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Severity = value;
            return Changed();
        }, Severity));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        // A valueless attribute gives this option an empty value, which the Severity setter
        // receives when the option is picked.
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "Leave unchanged");
        builder.CloseElement();
        // The enum's default value is left out of the list, so it can never be chosen here; the
        // confidence select below lists every value.
        foreach (var severity in Enum.GetValues<IncidentSeverity>().Where(s => s != default))
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", severity);
            builder.AddContent(18, severity);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n");

        // Confidence
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "field-label");
        builder.AddAttribute(24, "for", Uid + "-c");
        builder.AddContent(25, "Raise confidence to at least");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n    ");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "id", Uid + "-c");
        builder.AddAttribute(29, "class", "field-input");
        builder.AddAttribute(30, "disabled", ReadOnly);
        builder.AddAttribute(31, "value", BindConverter.FormatValue(Confidence));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Confidence = value;
            return Changed();
        }, Confidence));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "Leave unchanged");
        builder.CloseElement();
        foreach (var confidence in Enum.GetValues<IncidentConfidence>())
        {
            // Each confidence option shows its label and description from
            // DisplayHelpers.Confidence, joined by a middle dot; the second tuple item is not
            // used.
            var (label, _, description) = DisplayHelpers.Confidence(confidence);
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", confidence);
            builder.AddContent(38, label);
            builder.AddMarkupContent(39, " · ");
            builder.AddContent(40, description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Read from Node, so the warning tracks the stored config and disappears once either value
        // is set.
        if (Node.Severity is null && Node.Confidence is null)
        {
            builder.AddMarkupContent(41, "<div class=\"field-error mb-3\" role=\"alert\">Choose a severity or a confidence; otherwise the action does nothing.</div>");
        }
        builder.AddMarkupContent(42, "<div class=\"field-help mb-3\">Applies to the incident this rule created or joined. Never lowers a level.</div>\r\n");

        // Same Apply wiring as the sibling editors: hidden when auto-committing or read-only,
        // otherwise calling Commit.
        builder.OpenComponent<EditorApply>(43);
        builder.AddComponentParameter(44, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(45, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(46, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// Empty string = leave that dimension unchanged (null in the config).
    private string Severity { get => Str(Node.Severity) ?? ""; set => Node.Severity = ParseEnum<IncidentSeverity>(value); }
    private string Confidence { get => Str(Node.Confidence) ?? ""; set => Node.Confidence = ParseEnum<IncidentConfidence>(value); }
}
