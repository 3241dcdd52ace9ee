/*
 * Pulls named values out of free text by running one regex per configured field and converting
 * each match to a string, a number or an ISO date; misses fall back to defaults. The settings and
 * the field list are parsed before the input is read. ExtractTextField supplies the text to
 * search. With pass-through on, MergeIntoDict first copies the input's top-level properties into
 * the result, and extracted fields then overwrite them. A required field left without a converted
 * value turns the whole step into a failure or a block.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Extracts structured fields from an unstructured text input using regex patterns.
/// Receives text (e.g. OCR output from ImageAnalyzer) and produces a JSON object
/// with the fields described in this node's settings.
/// </summary>
public sealed class FieldExtractorExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "fieldExtractor";

    /// <summary>
    /// Shared by field-list parsing and input serialization, so setting keys match regardless of
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed class FieldDef
    {
        public string? Name         { get; init; }
        public string? Pattern      { get; init; }   // regex pattern; first capture group is used when present
        public string  Type         { get; init; } = "string"; // string | number | date
        /// <summary>
        /// Nullable, so only an explicit true makes a field required; null and false both count as
        /// optional.
        /// </summary>
        public bool?   Required     { get; init; } = false;
        public string? DefaultValue { get; init; }
    }

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s             = node.Settings;
        var inputField    = s.GetValueOrDefault("inputField")?.ToString()?.Trim() is { Length: > 0 } f ? f : "text";
        var fieldsJson    = s.GetValueOrDefault("fields")?.ToString()?.Trim() ?? "[]";
        // These three flags are on unless set to exactly "false", while blockOnMissing is on only
        // for exactly "true".
        var caseInsensitive = s.GetValueOrDefault("caseInsensitive")?.ToString() != "false";
        var multiLine     = s.GetValueOrDefault("multiLine")?.ToString() != "false";
        var passThrough   = s.GetValueOrDefault("passThrough")?.ToString() != "false";
        var blockOnMissing = s.GetValueOrDefault("blockOnMissing")?.ToString() == "true";

        FieldDef[] fields;
        // A JSON null list becomes empty, so the output holds only any passed-through data and an
        // empty _extractionMeta.
        try   { fields = JsonSerializer.Deserialize<FieldDef[]>(fieldsJson, _jsonOpts) ?? Array.Empty<FieldDef>(); }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[automation.fieldExtractor] Invalid fields JSON for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Fields JSON is invalid. Check the JSON syntax."));
        }

        var input = ResolveInput(node, ctx);
        var text  = ExtractTextField(input, inputField);

        // Test runs skip matching and report each field's default, or an empty string, under its
        // name; unnamed fields appear as "field".
        if (ctx.ExecutionMode == ExecutionMode.TestRun)
        {
            var dry = fields.ToDictionary(f => f.Name ?? "field", f => (object?)(f.DefaultValue ?? string.Empty));
            dry["__dryRun"] = true;
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, dry));
        }

        var opts = System.Text.RegularExpressions.RegexOptions.None
            | (caseInsensitive ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : 0)
            | (multiLine ? System.Text.RegularExpressions.RegexOptions.Multiline : 0)
            | System.Text.RegularExpressions.RegexOptions.Compiled;

        var extracted  = new Dictionary<string, object?>();
        var extMeta    = new Dictionary<string, object?>();

        // Carry through unrelated fields from input
        if (passThrough && input is not null)
            MergeIntoDict(input, extracted, _jsonOpts);

        var missing = new List<string>();

        foreach (var fieldDef in fields)
        {
            if (string.IsNullOrWhiteSpace(fieldDef.Name) || string.IsNullOrWhiteSpace(fieldDef.Pattern))
                continue;

            string? rawMatch = null;
            bool patternMatched = false;

            try
            {
                // Each match is limited to two seconds; a timeout is logged and treated as a miss,
                // so the field takes its default.
                var m = System.Text.RegularExpressions.Regex.Match(
                    text,
                    fieldDef.Pattern!,
                    opts,
                    TimeSpan.FromSeconds(2));
                if (m.Success)
                {
                    patternMatched = true;
                    // With a capture group, only group 1 is kept: Total:\s*(\S+) on "Total: 12,50"
                    // yields "12,50".
                    rawMatch = m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
                }
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                Logger.LogWarning("FieldExtractor: pattern for '{Field}' timed out.", fieldDef.Name);
            }

            object? value = null;
            if (patternMatched && rawMatch is not null)
            {
                // A null or unknown Type falls to the last arm. "12,50" becomes "12.50" and parses
                // to 12.5. A number that fails to parse becomes null and takes the default below;
                // a date that fails keeps the raw text.
                value = fieldDef.Type?.ToLowerInvariant() switch
                {
                    // A lone comma is a decimal comma ("12,50"); beside a point or another comma
                    // it groups thousands ("1,234.50", "1,000,000").
                    "number" => double.TryParse(rawMatch.Contains('.') || rawMatch.IndexOf(',') != rawMatch.LastIndexOf(',') ? rawMatch : rawMatch.Replace(',', '.'),
                                             System.Globalization.NumberStyles.Any,
                                             System.Globalization.CultureInfo.InvariantCulture, out var num) ? (object)num
                              : (object?)null,
                    "date"   => DateTime.TryParse(rawMatch, out var dt) ? (object)dt.ToString("O") : rawMatch,
                    _        => (object)rawMatch.Trim(),
                };
            }

            // Fallback to default if pattern missed or type cast failed
            if (value is null)
            {
                // A required field counts as missing even when it has a default; the default is
                // written anyway, but the failure below discards this output.
                if (fieldDef.Required == true)
                {
                    missing.Add(fieldDef.Name!);
                    value = fieldDef.DefaultValue ?? string.Empty;
                }
                else
                    value = fieldDef.DefaultValue ?? string.Empty;
            }

            // Replaces any same-named property copied from the input; a later definition with the
            // same name replaces an earlier one.
            extracted[fieldDef.Name!] = value;
            extMeta[fieldDef.Name!]   = new { matched = patternMatched, raw = rawMatch };
        }

        // Written last, so it replaces any _extractionMeta property carried over from the input.
        extracted["_extractionMeta"] = extMeta;

        if (missing.Count > 0)
        {
            var msg = $"FieldExtractor: required fields not found in text: {string.Join(", ", missing)}";
            // Either outcome drops the partly extracted data; blockOnMissing only chooses a block
            // over a failure.
            return Task.FromResult(blockOnMissing
                ? StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, msg)
                : StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, msg));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, extracted));
    }

    /// <summary>
    /// A string input is searched as-is. For an object, the named property is used. Without that
    /// property, the top-level string values are joined with spaces, so {a:"x",b:1,c:"y"} gives "x
    /// y".
    /// </summary>
    private string ExtractTextField(object? input, string fieldName)
    {
        if (input is null) return string.Empty;
        if (input is string str) return str;
        try
        {
            using var doc = JsonDocument.Parse(input is string ? (string)input : JsonSerializer.Serialize(input, _jsonOpts));
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(fieldName, out var prop))
                return prop.ValueKind == JsonValueKind.String ? prop.GetString()! : prop.GetRawText();
            // Fallback: join all string properties
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var parts = doc.RootElement.EnumerateObject()
                    .Where(p => p.Value.ValueKind == JsonValueKind.String)
                    .Select(p => p.Value.GetString() ?? string.Empty);
                return string.Join(" ", parts);
            }
        }
        catch (JsonException ex) { Logger.LogDebug(ex, "[automation.fieldExtractor] String extraction JSON parse failed."); }
        // Reached for non-object roots or parse failures, returning the input's own ToString text.
        return input.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Copies top-level properties into target, unwrapping strings and storing every other kind as
    /// JSON text, so 5 becomes "5". A non-object root, or text that is not JSON, adds nothing.
    /// </summary>
    private void MergeIntoDict(object? input, Dictionary<string, object?> target, JsonSerializerOptions opts)
    {
        try
        {
            using var doc = JsonDocument.Parse(input is string ? (string)input : JsonSerializer.Serialize(input, opts));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var prop in doc.RootElement.EnumerateObject())
                target[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() : (object?)prop.Value.GetRawText();
        }
        catch (JsonException ex) { Logger.LogDebug(ex, "[automation.fieldExtractor] Pass-through merge JSON parse failed."); }
    }
}
