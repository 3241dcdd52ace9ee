/*
 * Reads an .eml stream as UTF-8 text and splits it at the first blank line into headers and body.
 * It adds From, Date and a "documentKind" of "email" to the caller's metadata dictionary, changing
 * that dictionary in place. The body goes through PreferPlainBody and then DecodeQuotedPrintable.
 * The output is the subject, an optional From line, a blank line and the body, returned as one
 * page.
 */
using System.Text;
using System.Text.RegularExpressions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Minimal RFC 822 / EML text extraction (plain text and simple quoted-printable bodies).
/// </summary>
public static class EmlDocumentExtractor
{
    public static DocumentExtraction Extract(Stream content, string fileName, Dictionary<string, string> metadata)
    {
        // leaveOpen keeps the caller's stream usable after the reader is disposed.
        using var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var raw = reader.ReadToEnd();
        var (headers, body) = SplitHeaders(raw);
        // With no Subject header, the title is the file name without its extension.
        var subject = GetHeader(headers, "Subject") ?? Path.GetFileNameWithoutExtension(fileName);
        var from = GetHeader(headers, "From");
        var date = GetHeader(headers, "Date");
        if (!string.IsNullOrWhiteSpace(from))
        {
            metadata["from"] = from!;
        }

        if (!string.IsNullOrWhiteSpace(date))
        {
            metadata["emailDate"] = date!;
        }

        metadata["documentKind"] = "email";

        var normalized = PreferPlainBody(body);
        normalized = DecodeQuotedPrintable(normalized);
        var text = new StringBuilder();
        text.AppendLine(subject);
        if (!string.IsNullOrWhiteSpace(from))
        {
            text.AppendLine($"From: {from}");
        }

        text.AppendLine();
        text.Append(normalized.Trim());

        return new DocumentExtraction
        {
            Title = subject.Trim(),
            Text = text.ToString().Trim(),
            Metadata = metadata,
            Pages = new[] { new DocumentPage { Number = 1, Text = text.ToString().Trim() } }
        };
    }

    private static (Dictionary<string, string> Headers, string Body) SplitHeaders(string raw)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A CRLF blank line is looked for first and a bare LF blank line second.
        var split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (split < 0)
        {
            split = raw.IndexOf("\n\n", StringComparison.Ordinal);
        }

        // Without any blank line the whole input is treated as body, with no headers.
        if (split < 0)
        {
            return (headers, raw);
        }

        var headerBlock = raw[..split];
        // Skips 4 chars after a CRLF separator and 2 after an LF one.
        var body = raw[(split + (raw[split] == '\r' ? 4 : 2))..];
        string? currentKey = null;
        foreach (var line in headerBlock.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            // A folded line, one starting with a space or tab, is joined to the previous header
            // with a single space.
            if (trimmed.Length > 0 && (trimmed[0] == ' ' || trimmed[0] == '\t') && currentKey != null)
            {
                headers[currentKey] = headers[currentKey] + " " + trimmed.Trim();
                continue;
            }

            var colon = trimmed.IndexOf(':');
            // Lines with no colon, or a colon at position 0, are ignored.
            if (colon <= 0)
            {
                continue;
            }

            currentKey = trimmed[..colon].Trim();
            // A repeated header name overwrites the earlier value, so the last occurrence wins.
            headers[currentKey] = trimmed[(colon + 1)..].Trim();
        }

        return (headers, body);
    }

    private static string? GetHeader(Dictionary<string, string> headers, string name)
    {
        return headers.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>
    /// A body with no Content-Type line is returned untouched. Otherwise the first text/plain part
    /// is taken, up to the next line starting with "--" or the end.
    /// </summary>
    private static string PreferPlainBody(string body)
    {
        if (!body.Contains("Content-Type:", StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        var plain = Regex.Match(
            body,
            @"Content-Type:\s*text/plain.*?\r?\n\r?\n(?<b>.*?)(?=\r?\n------|\r?\n--|\z)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (plain.Success)
        {
            return plain.Groups["b"].Value;
        }

        // With no text/plain part, tags are replaced by spaces and entities are left as they are.
        return Regex.Replace(body, "<[^>]+>", " ");
    }

    private static string DecodeQuotedPrintable(string text)
    {
        // Soft line breaks, an "=" at the end of a line, are removed so split lines rejoin.
        text = Regex.Replace(text, "=\\r?\\n", "");
        // A run of consecutive =XX tokens is decoded as one byte array so multi-byte UTF-8
        // characters stay intact; "=41=42" becomes "AB".
        return Regex.Replace(
            text,
            "(?:=[0-9A-Fa-f]{2})+",
            m =>
            {
                // Each token is exactly three chars, so the byte count is the run length divided
                // by 3.
                var bytes = new byte[m.Value.Length / 3];
                for (var i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(m.Value.Substring(i * 3 + 1, 2), 16);
                }

                return Encoding.UTF8.GetString(bytes);
            });
    }
}
