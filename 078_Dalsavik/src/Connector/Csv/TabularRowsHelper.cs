/*
 * Turns tabular data from CSV field lists or from upstream output into rows keyed by column name,
 * and reads the CSV settings that control that mapping. LinesToRows names columns from a header
 * line or generates names, while NormalizeRows accepts a row list, a JsonElement or any
 * serializable object and converts each JSON object to a row of strings. The Resolve methods read
 * the headers, hasHeaderRow and content settings.
 */
using System.Text.Json;

namespace Dalsavik.Connector.Csv;

/// <summary>Helpers for mapping CSV token lines and upstream rows into <c>List&lt;Dictionary&lt;string, object&gt;&gt;</c>.</summary>
internal static class TabularRowsHelper
{
    /// <summary>
    /// The first line fixes the column set: with three headers, the fields ["a"] become {h1:"a",
    /// h2:"", h3:""}, and fields beyond the header count are dropped. A repeated header name keeps
    /// the later column's value.
    /// </summary>
    internal static List<Dictionary<string, object>> LinesToRows(
        List<List<string>> lines,
        bool hasHeaderRow)
    {
        var rows = new List<Dictionary<string, object>>();
        if (lines.Count == 0)
        {
            return rows;
        }

        string[] headers;
        int start;
        if (hasHeaderRow)
        {
            headers = lines[0].ToArray();
            start = 1;
        }
        else
        {
            // Names are generated from the first line's field count, and that line is kept as
            // data.
            headers = Enumerable.Range(0, lines[0].Count)
                .Select(i => $"col{i + 1}")
                .ToArray();
            start = 0;
        }

        for (int i = start; i < lines.Count; i++)
        {
            var fields = lines[i];
            var row = new Dictionary<string, object>();
            for (int j = 0; j < headers.Length; j++)
            {
                row[headers[j]] = j < fields.Count ? fields[j] : "";
            }

            rows.Add(row);
        }

        return rows;
    }

    internal static List<Dictionary<string, object>> NormalizeRows(object? input)
    {
        var rows = new List<Dictionary<string, object>>();
        if (input is null)
        {
            return rows;
        }

        if (input is List<Dictionary<string, object>> listOfDicts)
        {
            // An existing row list is returned as the same instance, not copied.
            return listOfDicts;
        }

        JsonElement root;
        if (input is JsonElement je)
        {
            root = je;
        }
        else
        {
            var json = JsonSerializer.Serialize(input);
            root = JsonDocument.Parse(json).RootElement;
        }

        // An object wrapping its rows in a "rows" array is unwrapped; any other non-array input
        // yields an empty list.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("rows", out var rowsEl)
            && rowsEl.ValueKind == JsonValueKind.Array)
        {
            root = rowsEl;
        }

        if (root.ValueKind != JsonValueKind.Array)
        {
            return rows;
        }

        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var row = new Dictionary<string, object>();
            foreach (var prop in item.EnumerateObject())
            {
                // Numbers keep their raw JSON text, booleans become "True" or "False", null
                // becomes "", and nested objects or arrays stay as raw JSON.
                row[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.True or JsonValueKind.False => prop.Value.GetBoolean().ToString(),
                    JsonValueKind.Null => "",
                    _ => prop.Value.GetRawText()
                };
            }

            rows.Add(row);
        }

        return rows;
    }

    internal static string[]? ResolveHeaders(Dictionary<string, object> settings)
    {
        var headersStr = settings.GetValueOrDefault("headers")?.ToString();
        // "a, ,b" splits to ["a","b"]; a missing or empty setting yields null.
        return headersStr?.Length > 0
            ? headersStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : null;
    }

    internal static bool ResolveHasHeaderRow(Dictionary<string, object> settings)
    {
        // Only the exact string "false" turns the header row off, so a missing setting means true.
        return settings.GetValueOrDefault("hasHeaderRow")?.ToString() != "false";
    }

    internal static string? ResolveContent(Dictionary<string, object> settings, object? pipelineInput)
    {
        var content = settings.GetValueOrDefault("content")?.ToString();
        // An empty content setting falls back to the pipeline input's text.
        if (string.IsNullOrEmpty(content))
        {
            content = pipelineInput?.ToString();
        }

        return content;
    }
}
