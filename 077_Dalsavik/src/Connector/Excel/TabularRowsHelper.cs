/*
 * Converts raw sheet lines and loosely shaped pipeline data into the same row form, a list of
 * dictionaries from column name to value. It also reads the header and content settings.
 * LinesToRows works from cell strings, while NormalizeRows accepts typed lists, JsonElements or
 * any serializable object, and unwraps a wrapper object that has a "rows" array.
 */
using System.Text.Json;

namespace Dalsavik.Connector.Excel;

/// <summary>
/// Shared row/content resolution for the Excel workbook codec.
/// </summary>
internal static class TabularRowsHelper
{
    /// <summary>Maps raw sheet rows to dictionaries, using row 1 as headers when hasHeaderRow is true (else col1..colN).</summary>
    internal static List<Dictionary<string, object?>> LinesToRows(List<List<string>> lines, bool hasHeaderRow)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (lines.Count == 0) return rows;

        string[] headers;
        int start;
        if (hasHeaderRow)
        {
            headers = lines[0].ToArray();
            start = 1;
        }
        else
        {
            // Without a header row, the column count comes from the first line only. For lines
            // [["a","b"],["c","d","e"]] the headers are col1 and col2, so "e" is dropped.
            headers = Enumerable.Range(0, lines[0].Count).Select(i => $"col{i + 1}").ToArray();
            start = 0;
        }

        for (var r = start; r < lines.Count; r++)
        {
            var vals = lines[r];
            var dict = new Dictionary<string, object?>();
            for (var c = 0; c < headers.Length; c++)
                dict[headers[c]] = c < vals.Count ? vals[c] : "";
            rows.Add(dict);
        }

        return rows;
    }

    internal static List<Dictionary<string, object?>> NormalizeRows(object? input)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (input is null) return rows;

        // A list that is already typed is returned as the same instance, so the caller shares it
        // rather than getting a copy.
        if (input is List<Dictionary<string, object?>> typed) return typed;

        // Other input goes through a JSON round trip. A result object such as
        // {"ok":true,"rows":[...]} is unwrapped to its rows array.
        var root = input is JsonElement je ? je : JsonDocument.Parse(JsonSerializer.Serialize(input)).RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("rows", out var rowsEl)
            && rowsEl.ValueKind == JsonValueKind.Array)
        {
            root = rowsEl;
        }

        if (root.ValueKind != JsonValueKind.Array) return rows;

        foreach (var rowEl in root.EnumerateArray())
        {
            // Array elements that are not objects are skipped rather than failing the call.
            if (rowEl.ValueKind != JsonValueKind.Object) continue;
            var dict = new Dictionary<string, object?>();
            foreach (var prop in rowEl.EnumerateObject())
            {
                // Strings stay as they are, booleans become "True" or "False", null becomes "",
                // and numbers or nested values keep their raw JSON text, so 3.50 stays "3.50".
                dict[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.True or JsonValueKind.False => prop.Value.GetBoolean().ToString(),
                    JsonValueKind.Null => "",
                    _ => prop.Value.GetRawText()
                };
            }
            rows.Add(dict);
        }

        return rows;
    }

    internal static string[]? ResolveHeaders(Dictionary<string, object?> settings)
    {
        var headersRaw = settings.GetValueOrDefault("headers")?.ToString();
        // The text "a, b,,c" gives ["a","b","c"]. A missing or empty setting gives null, but " , "
        // gives an empty array.
        return string.IsNullOrEmpty(headersRaw)
            ? null
            : headersRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    internal static bool ResolveHasHeaderRow(Dictionary<string, object?> settings)
    {
        var explicitFlag = settings.GetValueOrDefault("hasHeaderRow")?.ToString();
        // A missing setting, "true" and "False" all give true; only the exact lowercase "false"
        // gives false.
        return explicitFlag != "false";
    }

    internal static string? ResolveContent(Dictionary<string, object?> settings, object? pipelineInput)
    {
        // A non-empty content setting wins. Otherwise the pipeline input's string form is used,
        // and the result is null when neither is present.
        var content = settings.GetValueOrDefault("content")?.ToString();
        if (string.IsNullOrEmpty(content) && pipelineInput is not null)
            content = pipelineInput.ToString();
        return content;
    }
}
