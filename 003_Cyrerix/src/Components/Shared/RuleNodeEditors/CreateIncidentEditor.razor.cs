/*
 * Renders the settings form for an incident-creating action node, with a severity select, an
 * initial-confidence select and an optional title, each bound through a string-typed private
 * property that converts to and from the node's fields. Every edit writes straight into Node and
 * then awaits Changed. The EditorApply child at the end receives AutoCommit and ReadOnly, and it
 * calls Commit when it raises OnApply. Both selects start with an empty-valued option, so an empty
 * string is how the form shows an unset value.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
///     Configures the <c>CreateIncident</c> terminal action. The severity can
///     be left on "from the event"; the initial confidence defaults to C1.
/// </summary>
public class CreateIncidentEditor : RuleNodeEditorBase<CreateIncidentConfig>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Severity
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-s");
        builder.AddContent(5, "Severity");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "id", Uid + "-s");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "disabled", ReadOnly);
        // The select's value comes from the Severity property, so a node with no severity yields
        // "" and matches the first, empty-valued option.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Severity, (CultureInfo?)null));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Severity = value;
            await Changed();
        }, Severity, (CultureInfo?)null));
        // SetUpdatesAttributeName tells the renderer that the onchange handler updates "value",
        // which keeps the render tree in step with what the browser already shows after a pick.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "From the event (recommended)");
        builder.CloseElement();
        // Members whose underlying value is 0 are left out, so the empty option above is the only
        // way to choose no severity. Sequence numbers 16 to 18 repeat on every iteration because
        // they identify the position in the source, not the item, and this is how Blazor expects
        // loops to be built.
        foreach (var severity in Enum.GetValues<IncidentSeverity>().Where(s => (int)s != 0))
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", severity);
            builder.AddContent(18, severity);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n");

        // Initial confidence
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "field-label");
        builder.AddAttribute(24, "for", Uid + "-c");
        builder.AddContent(25, "Initial confidence");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n    ");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "id", Uid + "-c");
        builder.AddAttribute(29, "class", "field-input");
        builder.AddAttribute(30, "disabled", ReadOnly);
        builder.AddAttribute(31, "value", BindConverter.FormatValue(Confidence, (CultureInfo?)null));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Confidence = value;
            await Changed();
        }, Confidence, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "C1 Unconfirmed (default)");
        builder.CloseElement();
        // Unlike the severity list, this list shows every confidence member, including any whose
        // value is 0.
        foreach (var confidence in Enum.GetValues<IncidentConfidence>())
        {
            // Of the returned tuple, only the code and the label are shown, joined as "code ·
            // label". The middle element is discarded.
            var (code, _, label) = DisplayHelpers.Confidence(confidence);
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", confidence);
            builder.AddContent(38, code);
            builder.AddMarkupContent(39, " · ");
            builder.AddContent(40, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n    ");
        builder.AddMarkupContent(42, "<div class=\"field-help\">Verified alarm codes always start at C5; corroborating sensors raise confidence automatically.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n");

        // Title
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "mb-3");
        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "field-label");
        builder.AddAttribute(48, "for", Uid + "-t");
        builder.AddContent(49, "Title ");
        builder.AddMarkupContent(50, "<span class=\"text-muted fw-normal\">(optional)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    ");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "id", Uid + "-t");
        builder.AddAttribute(54, "class", "field-input");
        builder.AddAttribute(55, "disabled", ReadOnly);
        builder.AddAttribute(56, "placeholder", "Defaults to the rule name");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(Title, (CultureInfo?)null));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Title = value;
            await Changed();
        }, Title, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n");
        builder.AddMarkupContent(60, "<div class=\"field-help mb-3\">Events of the same source and domain are added to the ongoing incident instead of opening a new one.</div>\r\n");

        // The per-field handlers only call Changed. Commit runs only through this child's OnApply
        // callback.
        builder.OpenComponent<EditorApply>(61);
        builder.AddComponentParameter(62, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(63, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(64, "OnApply", EventCallback.Factory.Create(this, new Func<Task>(Commit)));
        builder.CloseComponent();
    }

    private string Severity
    {
        // Str yields a nullable string, and null becomes "" so the select falls back to the empty
        // "from the event" option.
        get => Str(Node.Severity) ?? "";
        // The raw option value goes through ParseEnum before it reaches the node, and this
        // includes the "" from the first option.
        set => Node.Severity = ParseEnum<IncidentSeverity>(value);
    }

    private string Confidence
    {
        // Same pattern as Severity. An unset InitialConfidence shows as "", which selects the "C1
        // Unconfirmed (default)" option.
        get => Str(Node.InitialConfidence) ?? "";
        set => Node.InitialConfidence = ParseEnum<IncidentConfidence>(value);
    }

    private string Title
    {
        get => Node.TitleTemplate ?? "";
        // Blank or whitespace-only input clears the template to null, and any other input is
        // trimmed. For example, "  Door forced " is stored as "Door forced", while "   " becomes
        // null. The getter then returns "", so the placeholder shows again.
        set => Node.TitleTemplate = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
