/*
 * Checks incoming JSON data against a map of field paths to rules such as "number|required",
 * collecting one error per failing field. ExecuteAsync reads the settings and parses both the rule
 * map and the input. It resolves each path through ExtractField and applies presence and type
 * checks to the field's text form. The step passes with the data wrapped, or joins every error
 * into one message and fails or blocks. Truncate keeps offending values short in those messages.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using EngineExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

/// <summary>
/// Validates structured data against a field schema.
///
/// The schema is a JSON object mapping each field (dot-path) to its type and requirement:
///   {
///     "email":         "string|required",
///     "quantity":      "number",
///     "vip":           "boolean|optional",
///     "customer.name": "string|required"
///   }
///   Supported types: string, number, boolean. Other types only check presence.
///
/// Settings:
///   schema       — JSON rule map
///   failBehavior — fail | block (anything other than "fail" blocks)
///   failMessage  — custom error message
/// </summary>
public sealed class SchemaValidatorExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "schemaValidator";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance        node,
        DeviceInstance?     device,
        EngineExecutionContext ctx,
        CancellationToken   ct)
    {
        var s            = node.Settings;
        // The default "{}" gives an empty rule map, so the input passes through unchanged.
        var schemaStr    = s.GetValueOrDefault("schema")?.ToString()       ?? "{}";
        var failBehavior = s.GetValueOrDefault("failBehavior")?.ToString() ?? "block";
        var failMessage  = s.GetValueOrDefault("failMessage")?.ToString()  ?? "Schema validation failed";
        var input        = ResolveInput(node, ctx);

        // Testing mode reports success before either the schema or the input is parsed, so a
        // malformed schema shows up only outside testing.
        if (ctx.ExecutionMode == ExecutionMode.Testing)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { valid = true, errors = Array.Empty<string>(), dryRun = true }));

        // Parse the rule map: { "fieldPath": "type|required", ... }
        Dictionary<string, string> rules;
        try
        {
            // Every rule value must be a JSON string; a number or object value throws
            // JsonException and is reported the same way as malformed JSON.
            rules = JsonSerializer.Deserialize<Dictionary<string, string>>(schemaStr)
                    ?? new Dictionary<string, string>();
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] 'schema' setting is not valid JSON.", ConnectorId, CapabilityId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "SchemaValidator: 'schema' setting is not valid JSON."));
        }

        // No rules → pass through
        if (rules.Count == 0)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, input));

        // Parse the incoming data
        JsonElement root;
        try
        {
            // Text input is parsed as JSON as it stands, so a plain non-JSON string fails here;
            // any other object is serialized first.
            var raw = input as string
                      ?? JsonSerializer.Serialize(input);
            root = JsonDocument.Parse(raw).RootElement;
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Input is not valid JSON.", ConnectorId, CapabilityId);
            var msg = failMessage + ": input is not valid JSON.";
            // The comparison is case-sensitive, so "Fail" also blocks.
            return Task.FromResult(failBehavior == "fail"
                ? StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, msg)
                : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, msg));
        }

        // Validate each field
        var errors = new List<string>();

        foreach (var (fieldPath, ruleStr) in rules)
        {
            // ruleStr format: "type|required" or "type|optional" or just "type"
            var parts    = ruleStr.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var required = parts.Any(p => p.Equals("required", StringComparison.OrdinalIgnoreCase));
            var type     = parts.FirstOrDefault(p =>
                !p.Equals("required", StringComparison.OrdinalIgnoreCase) &&
                !p.Equals("optional", StringComparison.OrdinalIgnoreCase));

            var value = ExtractField(root, fieldPath);

            // Null/missing check
            if (value == null || value == "null" || value == "")
            {
                if (required)
                    errors.Add($"'{fieldPath}' is required but missing or null");
                continue; // optional + missing → skip
            }

            // Type check
            if (!string.IsNullOrEmpty(type))
            {
                var typeLower = type.ToLowerInvariant();
                switch (typeLower)
                {
                    case "number":
                        // The check runs on the text form, so both 42 and the JSON string "42"
                        // pass; NumberStyles.Any also accepts group separators, as in "1,000".
                        if (!double.TryParse(value, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out _))
                            errors.Add($"'{fieldPath}' must be a number, got: {Truncate(value)}");
                        break;

                    case "boolean":
                        // JsonElement renders JSON true and false as "True" and "False", which is
                        // why both casings are accepted; the string "true" passes too.
                        if (value != "true" && value != "false" && value != "True" && value != "False")
                            errors.Add($"'{fieldPath}' must be a boolean (true/false), got: {Truncate(value)}");
                        break;

                    case "string":
                        // Empty values were already handled, so this catches whitespace-only text;
                        // a number value still passes as a string.
                        if (string.IsNullOrWhiteSpace(value))
                            errors.Add($"'{fieldPath}' must be a non-empty string");
                        break;
                }
            }
        }

        // On success the original input is returned under data, next to an empty error list.
        if (errors.Count == 0)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { valid = true, errors = Array.Empty<string>(), data = input }));

        var errMsg = failMessage + ": " + string.Join("; ", errors);
        return Task.FromResult(failBehavior == "fail"
            ? StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, errMsg)
            : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, errMsg));
    }

    // Extract a value by dot-path from a JsonElement
    private string? ExtractField(JsonElement root, string fieldPath)
    {
        try
        {
            // A blank path validates the whole document's text.
            if (string.IsNullOrWhiteSpace(fieldPath))
                return root.ToString();

            var current = root;
            foreach (var key in fieldPath.Split('.'))
            {
                // A path that steps into an array, a scalar or a missing key yields null, which
                // the caller treats as missing.
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current))
                    return null;
            }
            // String values come back unquoted, and objects or arrays come back as their raw JSON.
            return current.ValueKind == JsonValueKind.Null ? null : current.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.schemaValidator] Field extraction JSON parse failed.");
            return null;
        }
    }

    /// <summary>
    /// A 50-character value becomes its first 40 characters followed by "…".
    /// </summary>
    private static string Truncate(string s) =>
        s.Length > 40 ? s[..40] + "…" : s;
}
