/*
 * Renders an editor form for a webhook action node: a URL input, an HTTP method dropdown, a
 * headers textarea and, unless the method is GET, a body template textarea, followed by an
 * EditorApply control wired to Commit. Each field's change handler writes straight into Node and
 * then returns Changed(). The UrlError, Headers and Body properties translate between the node's
 * stored values and what the form shows. Headers converts a header dictionary to and from editable
 * text, and UrlError checks the URL on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class WebhookActionEditor : RuleNodeEditorBase<WebhookActionConfig>
{
    /// <summary>
    /// Both textareas share this style, so headers and body text look alike and can only be resized
    /// vertically.
    /// </summary>
    private const string MonoTextareaStyle = "resize:vertical; font-family:var(--font-mono); font-size:var(--fs-sm);";

    /// <summary>
    /// Sequence numbers are fixed literals so that Blazor's diffing can match elements between
    /// renders; every branch uses its own range of numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // URL
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-url");
        builder.AddContent(5, "URL");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", Uid + "-url");
        builder.AddAttribute(9, "type", "url");
        builder.AddAttribute(10, "class", "field-input");
        // A bool attribute set to false leaves out "disabled", so the field is editable whenever
        // ReadOnly is false.
        builder.AddAttribute(11, "disabled", ReadOnly);
        builder.AddAttribute(12, "placeholder", "https://example.com/webhook");
        // A null value omits aria-invalid, so the attribute only appears while UrlError reports a
        // problem.
        builder.AddAttribute(13, "aria-invalid", UrlError != null ? "true" : null);
        builder.AddAttribute(14, "value", BindConverter.FormatValue(Node.Url));
        // The binder runs on the change event rather than on each keystroke; Node.Url is the value
        // currently shown.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            Node.Url = value;
            return Changed();
        }, Node.Url));
        // Marks "value" as the attribute this event updates, so the input keeps in sync with what
        // the user typed between renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The error and the help text occupy the same slot; they use separate sequence numbers
        // (16–19 and 20) so the diff can tell them apart.
        if (UrlError != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "field-error");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, UrlError);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(20, "<div class=\"field-help\">Public http/https hosts only; private and loopback addresses are refused unless allowed in server settings.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n");

        // Method
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-3");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "field-label");
        builder.AddAttribute(26, "for", Uid + "-m");
        builder.AddContent(27, "Method");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n    ");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "id", Uid + "-m");
        builder.AddAttribute(31, "class", "field-input");
        builder.AddAttribute(32, "disabled", ReadOnly);
        // A stored method that matches none of the three options below is kept in Node but does
        // not match any entry in the list.
        builder.AddAttribute(33, "value", BindConverter.FormatValue(Node.Method));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            Node.Method = value;
            return Changed();
        }, Node.Method));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(35, "option");
        builder.AddContent(36, "POST");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n        ");
        builder.OpenElement(38, "option");
        builder.AddContent(39, "PUT");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n        ");
        builder.OpenElement(41, "option");
        builder.AddContent(42, "GET");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n");

        // Headers
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "mb-3");
        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "field-label");
        builder.AddAttribute(48, "for", Uid + "-h");
        builder.AddContent(49, "Headers ");
        builder.AddMarkupContent(50, "<span class=\"text-muted fw-normal\">(one per line, Name: value)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    ");
        builder.OpenElement(52, "textarea");
        builder.AddAttribute(53, "id", Uid + "-h");
        builder.AddAttribute(54, "class", "field-input");
        builder.AddAttribute(55, "rows", "2");
        builder.AddAttribute(56, "disabled", ReadOnly);
        builder.AddAttribute(57, "style", MonoTextareaStyle);
        builder.AddAttribute(58, "placeholder", "Authorization: Bearer …");
        builder.AddAttribute(59, "value", BindConverter.FormatValue(Headers));
        // Each edit re-parses the whole text through the Headers setter, which replaces
        // Node.Headers.
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            Headers = value!;
            return Changed();
        }, Headers));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Body template, not used for GET
        if (Node.Method != "GET")
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "mb-3");
            builder.OpenElement(63, "label");
            builder.AddAttribute(64, "class", "field-label");
            builder.AddAttribute(65, "for", Uid + "-b");
            builder.AddContent(66, "Body template ");
            builder.AddMarkupContent(67, "<span class=\"text-muted fw-normal\">(optional JSON)</span>");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n        ");
            builder.OpenElement(69, "textarea");
            builder.AddAttribute(70, "id", Uid + "-b");
            builder.AddAttribute(71, "class", "field-input");
            builder.AddAttribute(72, "rows", "4");
            builder.AddAttribute(73, "disabled", ReadOnly);
            builder.AddAttribute(74, "style", MonoTextareaStyle);
            builder.AddAttribute(75, "placeholder", "{\"rule\":\"{{incident.rule}}\",\"id\":\"{{incident.id}}\"}");
            // Points screen readers at the placeholder help text, whose id is set to Uid + "-bh"
            // further down.
            builder.AddAttribute(76, "aria-describedby", Uid + "-bh");
            builder.AddAttribute(77, "value", BindConverter.FormatValue(Body));
            builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
            {
                Body = value!;
                return Changed();
            }, Body));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n        ");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "field-help");
            builder.AddAttribute(82, "id", Uid + "-bh");
            builder.AddContent(83, "Placeholders: {{incident.id}}, {{incident.rule}}, {{incident.sensor}}, {{incident.domain}}, {{incident.severity}}, {{incident.confidence}}, {{incident.value}}, {{incident.unit}}, {{incident.person}}");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<EditorApply>(84);
        builder.AddComponentParameter(85, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(86, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(87, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// <summary>
    /// This is computed on every read, so it always reflects the current Node.Url. A null result
    /// means the URL passed every check.
    /// </summary>
    private string? UrlError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Node.Url)) return "A URL is required.";
            // The value is trimmed before parsing. "example.com/hook" has no scheme, so it fails
            // here.
            if (!Uri.TryCreate(Node.Url.Trim(), UriKind.Absolute, out var uri)) return "Not an absolute URL.";
            if (uri.Scheme != "http" && uri.Scheme != "https") return "Only http and https are allowed.";
            if (!string.IsNullOrEmpty(uri.UserInfo)) return "Credentials in the URL are not allowed; use a header.";
            return null;
        }
    }

    /// <summary>
    /// Renders one "Key: Value" line per entry, joined with "\n". Text typed as "A:1" therefore
    /// comes back as "A: 1" after a round trip.
    /// </summary>
    private string Headers
    {
        get => string.Join("\n", Node.Headers.Select(kv => $"{kv.Key}: {kv.Value}"));
        set
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // TrimEntries strips a trailing "\r", so pasted CRLF text parses the same as LF text.
            // Blank lines are skipped.
            foreach (var line in value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var i = line.IndexOf(':');
                // The line is split at its first colon, so "Authorization: Bearer a:b" keeps the
                // value "Bearer a:b". A line with no colon, or one starting with a colon, is
                // dropped. Keys are compared case-insensitively, so with "X-A: 1" and "x-a: 2"
                // only one entry remains, holding "2".
                if (i > 0) dict[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
            Node.Headers = dict;
        }
    }

    private string Body
    {
        get => Node.BodyTemplate ?? "";
        // Empty or whitespace-only text is stored as null, and the getter turns null back into ""
        // for the textarea.
        set => Node.BodyTemplate = string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
