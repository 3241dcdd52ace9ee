/*
 * Converts between CSV text and rows keyed by column name. Parse splits text into field lists with
 * a character loop that hands quoted runs to ReadQuotedField, then lets
 * TabularRowsHelper.LinesToRows build rows using the header flag. Generate writes a header line
 * and one line per row, each ending in CRLF, and quotes fields through EscapeField.
 */
using System.Text;

namespace Dalsavik.Connector.Csv;

internal static class CsvCodec
{
    internal static List<Dictionary<string, object?>> Parse(string text, char delimiter, bool hasHeaderRow)
    {
        var lines = SplitLines(text, delimiter);
        return TabularRowsHelper.LinesToRows(lines, hasHeaderRow);
    }

    internal static string Generate(List<Dictionary<string, object?>> rows, string[]? headers, char delimiter)
    {
        // Headers take priority, then the first row's keys; with neither, the output is a single
        // empty line.
        var cols = headers ?? (rows.Count > 0 ? rows[0].Keys.ToArray() : []);
        var sb   = new StringBuilder();

        sb.Append(string.Join(delimiter, cols.Select(c => EscapeField(c, delimiter))));
        sb.Append("\r\n");

        foreach (var row in rows)
        {
            // Missing keys and null values both become empty fields.
            var cells = cols.Select(c => EscapeField(row.TryGetValue(c, out var v) ? v?.ToString() ?? "" : "", delimiter));
            sb.Append(string.Join(delimiter, cells));
            sb.Append("\r\n");
        }

        return sb.ToString();
    }

    private static string EscapeField(string field, char delimiter)
    {
        // Quotes a field only when it contains a quote, the delimiter or a line break, and doubles
        // inner quotes, so a"b becomes "a""b".
        if (field.Contains('"') || field.Contains(delimiter) || field.Contains('\n') || field.Contains('\r'))
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }

    private static List<List<string>> SplitLines(string text, char delimiter)
    {
        var lines       = new List<List<string>>();
        var currentLine = new List<string>();
        var field       = new StringBuilder();
        int i = 0;

        while (i < text.Length)
        {
            var ch = text[i];
            if (ch == '"')
            {
                // Quoted text goes into the same field buffer as any text before it, so ab"c,d"
                // reads as the single field abc,d.
                i = ReadQuotedField(text, i + 1, field);
                continue;
            }

            if (ch == delimiter)
                CommitField(currentLine, field);
            else if (ch == '\n')
            {
                CommitField(currentLine, field);
                lines.Add(currentLine);
                currentLine = [];
            }
            else if (ch != '\r')
                field.Append(ch);

            i++;
        }

        // Skipped when the text ends in a newline, so no empty trailing row is added.
        if (field.Length > 0 || currentLine.Count > 0)
        {
            CommitField(currentLine, field);
            lines.Add(currentLine);
        }

        return lines;
    }

    private static void CommitField(List<string> currentLine, StringBuilder field)
    {
        currentLine.Add(field.ToString());
        field.Clear();
    }

    private static int ReadQuotedField(string text, int i, StringBuilder field)
    {
        while (i < text.Length)
        {
            if (text[i] != '"')
            {
                field.Append(text[i]);
                i++;
            }
            else if (i + 1 < text.Length && text[i + 1] == '"')
            {
                field.Append('"');
                i += 2;
            }
            else
            {
                // A lone quote closes the field, and returning i + 1 steps past it; an
                // unterminated quote reads to the end of the text.
                return i + 1;
            }
        }

        return i;
    }
}
