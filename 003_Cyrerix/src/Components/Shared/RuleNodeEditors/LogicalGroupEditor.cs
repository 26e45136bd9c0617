/*
 * Renders the form for a logical group node: an operator dropdown with a help line, an N input
 * shown only when LogicalOperators.NeedsN accepts the current operator, a window input shown only
 * when NeedsWindow does, and the shared EditorApply control. Each input writes into Node through a
 * binder and then awaits Changed from the base class. Because the handlers are created with this
 * component as receiver, Blazor re-renders it after each change. That is how picking another
 * operator makes the N and window fields appear or vanish.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// The group node editor: the operator, plus N for the quorum and K-of-M operators, plus the
/// window for SEQUENCE and DEBOUNCE.
/// </summary>
public class LogicalGroupEditor : RuleNodeEditorBase<LogicalGroup>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-op");
        builder.AddContent(5, "Operator");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "id", Uid + "-op");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "disabled", ReadOnly);
        // The select displays Node.Operator, and the binder writes the chosen option's raw string
        // back into Node.Operator before awaiting Changed.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Node.Operator, culture: null));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this,
            async (string v) => { Node.Operator = v; await Changed(); }, Node.Operator, culture: null));
        // Tells the renderer that onchange updates the value attribute, so diffing treats the
        // browser's current selection as the value it last rendered.
        builder.SetUpdatesAttributeName("value");
        // Each operator becomes one option whose value is the raw operator and whose text is its
        // label followed by the operator in parentheses. Sequence numbers 13 to 18 repeat per
        // option, which Blazor accepts because they mark code positions, not items.
        foreach (var op in LogicalOperators.All)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", op);
            builder.AddContent(15, LogicalOperators.Label(op));
            builder.AddContent(16, " (");
            builder.AddContent(17, op);
            builder.AddContent(18, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n    ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "field-help");
        builder.AddContent(22, Help);
        builder.CloseElement();
        builder.CloseElement();

        // Decided afresh on every render; hiding the field does not clear a stored Node.N.
        if (LogicalOperators.NeedsN(Node.Operator))
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "mb-3");
            builder.OpenElement(25, "label");
            builder.AddAttribute(26, "class", "field-label");
            builder.AddAttribute(27, "for", Uid + "-n");
            builder.AddContent(28, "N ");
            builder.AddMarkupContent(29, "<span class=\"text-muted fw-normal\">(how many conditions)</span>");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n        ");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "id", Uid + "-n");
            builder.AddAttribute(33, "class", "field-input");
            builder.AddAttribute(34, "type", "number");
            builder.AddAttribute(35, "inputmode", "numeric");
            builder.AddAttribute(36, "min", "1");
            builder.AddAttribute(37, "disabled", ReadOnly);
            // Shows the N property, so a node with no N appears as 1; the setter stores the parsed
            // integer with no clamping of its own.
            builder.AddAttribute(38, "value", BindConverter.FormatValue(N, CultureInfo.InvariantCulture));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this,
                async (int v) => { N = v; await Changed(); }, N, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // As with N, hiding this field leaves any stored WindowSeconds in place.
        if (LogicalOperators.NeedsWindow(Node.Operator))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "mb-3");
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "field-label");
            builder.AddAttribute(44, "for", Uid + "-w");
            builder.AddContent(45, "Window (seconds)");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n        ");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "id", Uid + "-w");
            builder.AddAttribute(49, "class", "field-input");
            builder.AddAttribute(50, "type", "number");
            builder.AddAttribute(51, "inputmode", "numeric");
            builder.AddAttribute(52, "min", "1");
            builder.AddAttribute(53, "disabled", ReadOnly);
            builder.AddAttribute(54, "value", BindConverter.FormatValue(Window, CultureInfo.InvariantCulture));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this,
                async (int v) => { Window = v; await Changed(); }, Window, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // EditorApply gets the base class's AutoCommit and ReadOnly flags, with Commit as its
        // OnApply callback.
        builder.OpenComponent<EditorApply>(56);
        builder.AddComponentParameter(57, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(58, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(59, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    private int N
    {
        // The fallback of 1 is only displayed: reading never writes it, so Node.N stays null until
        // the input is changed.
        get => Node.N ?? 1;
        set => Node.N = value;
    }

    private int Window
    {
        // Default when WindowSeconds is unset: 30 if Node.Operator equals the string DEBOUNCE,
        // otherwise 60, so an unset SEQUENCE window shows 60. Like N, the default is not written
        // to the node until the user edits the field.
        get => Node.WindowSeconds ?? (Node.Operator == "DEBOUNCE" ? 30 : 60);
        set => Node.WindowSeconds = value;
    }

    /// <summary>What the chosen operator means, so the drawing can be read out of loud.</summary>
    private string Help => LogicalOperators.Normalize(Node.Operator) switch
    {
        "AND"      => "True when every connected condition is true.",
        "OR"       => "True when at least one connected condition is true.",
        "NOT"      => "Inverts exactly one connected condition.",
        "NAND"     => "True unless every connected condition is true.",
        "NOR"      => "True when no connected condition is true.",
        "XOR"      => "True when exactly one connected condition is true.",
        "SEQUENCE" => "The connected conditions' events must occur top to bottom within the window.",
        "DEBOUNCE" => "The single connected condition must have held for the whole window.",
        _          => "Counts how many connected conditions are true.",
    };
}
