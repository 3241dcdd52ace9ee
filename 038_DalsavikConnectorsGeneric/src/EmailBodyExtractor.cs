/*
 * Pulls plain-text and HTML bodies out of a MIME message. When the message has no usable text part
 * but does have HTML, it makes the text by crudely stripping tags from the HTML.
 */
using MimeKit;

namespace Dalsavik.Connectors.Generic;

public static class EmailBodyExtractor
{
    public static (string Text, string Html) Extract(MimeMessage message)
    {
        var text = message.TextBody ?? string.Empty;
        var html = message.HtmlBody ?? string.Empty;

        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(html))
        {
            text = StripHtml(html);
        }

        return (text, html);
    }

    /// <summary>
    /// Each tag becomes a space so adjacent words stay apart, and `&amp;nbsp;` is the only entity
    /// decoded.
    /// </summary>
    private static string StripHtml(string html)
        => System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ")
            .Replace("&nbsp;", " ", StringComparison.OrdinalIgnoreCase)
            .Trim();
}
