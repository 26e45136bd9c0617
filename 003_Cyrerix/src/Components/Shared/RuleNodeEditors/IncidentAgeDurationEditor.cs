/*
 * Edits a condition on how long an incident has been ongoing, optionally limited to one event
 * domain. The domain select offers an empty Any option followed by every EventDomain name, and the
 * minutes input writes an integer into MinMinutes. Each edit awaits Changed, and Commit reaches
 * only EditorApply.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class IncidentAgeDurationEditor : RuleNodeEditorBase<IncidentAgeDurationCondition>
{
    /// <summary>
    /// Translates between the nullable EventDomain string and the select. Null shows as the empty
    /// Any option, and picking that option stores null rather than an empty string; any other
    /// choice stores the enum member's name as text.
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
        // Option values are the enum's member names in declaration order, so the stored string is
        // exactly one of those names.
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
        builder.AddAttribute(22, "for", Uid + "-m");
        builder.AddContent(23, "Ongoing for at least (minutes)");
        builder.CloseElement();
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "id", Uid + "-m");
        builder.AddAttribute(26, "class", "field-input");
        builder.AddAttribute(27, "type", "number");
        builder.AddAttribute(28, "inputmode", "numeric");
        builder.AddAttribute(29, "min", "1");
        builder.AddAttribute(30, "disabled", ReadOnly);
        // The invariant culture on both formatting and binding keeps the number's text independent
        // of the current culture.
        builder.AddAttribute(31, "value", BindConverter.FormatValue(Node.MinMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.MinMinutes = value;
            await Changed();
        }, Node.MinMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(33,
            "<div class=\"field-help\">Checked every half minute, so escalation rules fire without waiting for another event.</div>");
        builder.CloseElement();

        // Commit is passed only here; the edits above call Changed, and AutoCommit and ReadOnly
        // are forwarded unchanged.
        builder.OpenComponent<EditorApply>(34);
        builder.AddComponentParameter(35, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(36, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(37, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
