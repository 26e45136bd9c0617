/*
 * Edits an email action's recipient list, optional subject and optional body template, writing
 * each field straight into Node and then calling the base Changed. Recipient text is kept raw in
 * _text, while the parsed, de-duplicated addresses go to Node.To and unparseable pieces go to
 * _rejected, which the render reads back to show errors. OnInitialized seeds the textarea from the
 * stored recipients, and Apply commits through the base Commit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class EmailActionEditor : RuleNodeEditorBase<EmailActionConfig>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Recipients
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-to");
        builder.AddContent(5, "Recipients ");
        builder.AddMarkupContent(6, "<span class=\"text-muted fw-normal\">(one per line or comma-separated)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.OpenElement(8, "textarea");
        builder.AddAttribute(9, "id", Uid + "-to");
        builder.AddAttribute(10, "class", "field-input");
        builder.AddAttribute(11, "rows", "3");
        builder.AddAttribute(12, "disabled", ReadOnly);
        builder.AddAttribute(13, "style", "resize:vertical; font-family:var(--font-mono); font-size:var(--fs-sm);");
        builder.AddAttribute(14, "placeholder", "alerts@example.com&#10;ops@example.com");
        // A null value drops the attribute, so the field is flagged invalid only while no usable
        // address has been parsed.
        builder.AddAttribute(15, "aria-invalid", Node.To.Count == 0 ? "true" : null);
        builder.AddAttribute(16, "value", BindConverter.FormatValue(Recipients));
        // Bound to oninput rather than onchange, so recipients are re-parsed and the error
        // messages update on every keystroke, unlike the subject and body fields.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Recipients = value;
            return Changed();
        }, Recipients));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The empty-list error takes priority: when nothing parsed, the ignored fragments are not
        // listed even if there are some.
        if (Node.To.Count == 0)
        {
            builder.AddMarkupContent(18, "<div class=\"field-error\" role=\"alert\">At least one valid email address is required.</div>");
        }
        else if (_rejected.Count > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "field-error");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, "Ignored (not an address): ");
            builder.AddContent(23, string.Join(", ", _rejected));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n");

        // Subject
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mb-3");
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "field-label");
        builder.AddAttribute(29, "for", Uid + "-subj");
        builder.AddContent(30, "Subject ");
        builder.AddMarkupContent(31, "<span class=\"text-muted fw-normal\">(optional)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n    ");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "id", Uid + "-subj");
        builder.AddAttribute(35, "class", "field-input");
        builder.AddAttribute(36, "disabled", ReadOnly);
        builder.AddAttribute(37, "placeholder", "Leave empty for the default subject");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(Subject));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Subject = value;
            return Changed();
        }, Subject));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n");

        // Body
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "mb-3");
        builder.OpenElement(43, "label");
        builder.AddAttribute(44, "class", "field-label");
        builder.AddAttribute(45, "for", Uid + "-body");
        builder.AddContent(46, "Body ");
        builder.AddMarkupContent(47, "<span class=\"text-muted fw-normal\">(optional)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n    ");
        builder.OpenElement(49, "textarea");
        builder.AddAttribute(50, "id", Uid + "-body");
        builder.AddAttribute(51, "class", "field-input");
        builder.AddAttribute(52, "rows", "4");
        builder.AddAttribute(53, "disabled", ReadOnly);
        builder.AddAttribute(54, "style", "resize:vertical;");
        builder.AddAttribute(55, "placeholder", "Leave empty for the default incident summary");
        builder.AddAttribute(56, "aria-describedby", Uid + "-help");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(Body));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Body = value;
            return Changed();
        }, Body));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n    ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "field-help");
        builder.AddAttribute(62, "id", Uid + "-help");
        builder.AddContent(63, "Placeholders: {{incident.id}}, {{incident.rule}}, {{incident.sensor}}, {{incident.domain}}, {{incident.severity}}, {{incident.value}}");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n");

        builder.OpenComponent<EditorApply>(65);
        builder.AddComponentParameter(66, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(67, "ReadOnly", ReadOnly);
        // Apply calls the base Commit, and EditorApply itself decides whether the button appears.
        builder.AddComponentParameter(68, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// <summary>
    /// Seeds the raw text from the stored addresses, one per line, so an existing config shows each
    /// recipient on its own row; Node.To is not rewritten until the user edits.
    /// </summary>
    protected override void OnInitialized() => _text = string.Join("\n", Node.To);

    /// One address per line or comma-separated; only syntactically valid addresses are applied.
    private string Recipients
    {
        get => _text;
        set
        {
            // The raw text is kept verbatim so the textarea does not reformat while the user
            // types; only Node.To receives the cleaned list.
            _text = value;
            _rejected.Clear();
            var seen = new List<string>();
            // Splitting on the newline also handles Windows line endings, because TrimEntries
            // strips the trailing carriage return; empty pieces from doubled separators are
            // dropped.
            foreach (var part in value.Split(new[] { '\n', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                // A piece counts only if it both parses as a MailAddress and contains an @;
                // anything else is reported as ignored.
                if (MailAddress.TryCreate(part, out var address) && part.Contains('@'))
                {
                    if (!seen.Contains(address.Address, System.StringComparer.OrdinalIgnoreCase))
                        seen.Add(address.Address);
                }
                else
                {
                    _rejected.Add(part);
                }
            }
            // Node.To is replaced with a new list on every parse and may end up empty, which the
            // render reports as an error.
            Node.To = seen;
        }
    }

    /// <summary>
    /// Whitespace-only input clears the subject to null; otherwise it is stored trimmed, and a null
    /// subject shows as an empty box.
    /// </summary>
    private string Subject { get => Node.Subject ?? ""; set => Node.Subject = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }
    /// <summary>
    /// Unlike the subject, a non-blank body is stored untrimmed so its leading spaces and line
    /// breaks survive.
    /// </summary>
    private string Body { get => Node.BodyTemplate ?? ""; set => Node.BodyTemplate = string.IsNullOrWhiteSpace(value) ? null : value; }

    private string _text = "";
    /// <summary>
    /// Refilled from scratch by the Recipients setter and only read by the render.
    /// </summary>
    private readonly List<string> _rejected = new();
}
