/*
 * Builds the HTML body of outgoing mails as one string. Render nests a full-width outer table that
 * centres a 560px card holding the brand bar, heading, body, optional button and footer, all
 * styled inline. DetailsTable makes a label/value table whose output can be passed to Render as
 * its body. Heading, button text, button URL and table cells are HTML-encoded here, but the body
 * is inserted as given.
 */
using System.Net;
using System.Text;

namespace Cyrerix.Services;

/// <summary>
/// The HTML frame of the mails Cyrerix sends: a dark card with the brand, a heading, the body
/// and an optional button. The body is HTML the caller has already encoded.
/// </summary>
public static class EmailTemplate
{
    public static string Render(string heading, string bodyHtml, string? buttonText = null, string? buttonUrl = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head>");
        sb.Append("<body style=\"margin:0;padding:24px 0;background:#0F1115;font-family:Segoe UI,Helvetica,Arial,sans-serif;\">");
        // The outer table spans the page and centres the cell; the inner table caps the card at
        // 560px.
        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr><td align=\"center\">");
        sb.Append("<table role=\"presentation\" width=\"560\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:560px;background:#1A1D23;border:1px solid #2A2E36;border-radius:8px;\">");
        sb.Append("<tr><td style=\"padding:20px 28px;border-bottom:1px solid #2A2E36;font-size:16px;font-weight:700;color:#FFFFFF;\">Cyrerix</td></tr>");
        sb.Append("<tr><td style=\"padding:28px;font-size:14px;line-height:1.5;color:#C9CDD4;\">");
        sb.Append("<h1 style=\"margin:0 0 16px 0;font-size:20px;color:#FFFFFF;\">").Append(WebUtility.HtmlEncode(heading)).Append("</h1>");
        // Inserted verbatim, unlike the heading, so any user text in it must already be encoded,
        // for example by building it with DetailsTable.
        sb.Append(bodyHtml);
        // The button needs both text and URL; if either is null or empty, no button is written.
        if (!string.IsNullOrEmpty(buttonText) && !string.IsNullOrEmpty(buttonUrl))
        {
            // Encoding keeps quotes in the URL from ending the href attribute, and "a&b" is
            // written as "a&amp;b", which the client reads back as "a&b".
            sb.Append("<p style=\"margin:24px 0 0 0;\"><a href=\"").Append(WebUtility.HtmlEncode(buttonUrl))
              .Append("\" style=\"display:inline-block;padding:10px 20px;background:#3B82F6;color:#FFFFFF;text-decoration:none;border-radius:6px;font-weight:600;\">")
              .Append(WebUtility.HtmlEncode(buttonText)).Append("</a></p>");
        }
        sb.Append("</td></tr>");
        sb.Append("<tr><td style=\"padding:16px 28px;border-top:1px solid #2A2E36;font-size:12px;color:#8A8F98;\">This message was sent by your Cyrerix installation.</td></tr>");
        sb.Append("</table></td></tr></table></body></html>");
        return sb.ToString();
    }

    /// <summary>A two-column table of label and value; both are encoded here.</summary>
    public static string DetailsTable(params (string Label, string Value)[] rows)
    {
        var sb = new StringBuilder("<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:100%;border-collapse:collapse;font-size:14px;\">");
        // Rows keep the caller's order; with no rows the result is an empty table element.
        foreach (var (label, value) in rows)
        {
            sb.Append("<tr><td style=\"padding:6px 12px 6px 0;color:#8A8F98;white-space:nowrap;vertical-align:top;\">")
              .Append(WebUtility.HtmlEncode(label))
              .Append("</td><td style=\"padding:6px 0;color:#FFFFFF;\">")
              .Append(WebUtility.HtmlEncode(value))
              .Append("</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }
}
