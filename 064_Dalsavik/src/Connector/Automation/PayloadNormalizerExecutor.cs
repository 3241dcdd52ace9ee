/*
 * Reshapes a JSON object payload through a fixed pipeline of optional steps: rename fields,
 * convert numeric units, flatten or unflatten dotted keys, keep a chosen subset of fields, and
 * fill in defaults. Each step sees the keys the previous one produced, so conversions and picks
 * must name renamed or flattened keys. The result is returned as a JSON string rather than an
 * object. Malformed conversion or default settings are logged and skipped, while any other
 * failure, including a malformed field map, becomes a user-facing failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class PayloadNormalizerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "payloadNormalizer";

    private sealed class UnitConversion
    {
        public string Field { get; set; } = string.Empty;
        /// <summary>
        /// Factor defaults to 1 and Offset to 0, so an entry that names only a field leaves its
        /// value unchanged apart from rounding.
        /// </summary>
        public double Factor { get; set; } = 1.0;
        public double Offset { get; set; }
    }

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        // Simulation mode
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Simulation)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                normalized = true,
                simulated = true,
                data = input
            }));
        }

        try
        {
            // 1. Parse input JSON
            var inputJson = ToJson(input);
            // A string input is parsed as-is, so it must already be JSON text; an array, scalar or
            // null root is replaced by an empty object rather than failing.
            var root = System.Text.Json.Nodes.JsonNode.Parse(inputJson) as System.Text.Json.Nodes.JsonObject
                       ?? new System.Text.Json.Nodes.JsonObject();

            // 2. Field mapping: rename fields
            var fieldMapJson = s.GetValueOrDefault("fieldMap")?.ToString() ?? "{}";
            if (!string.IsNullOrWhiteSpace(fieldMapJson) && fieldMapJson != "{}")
            {
                var mapping = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(fieldMapJson) ?? new();
                var mapped = new System.Text.Json.Nodes.JsonObject();
                foreach (var kv in root)
                {
                    // Keys absent from the map keep their name; if two keys map to the same name,
                    // the later one in input order overwrites the earlier.
                    var newKey = mapping.TryGetValue(kv.Key, out var mapped_) ? mapped_ : kv.Key;
                    // DeepClone is needed because a System.Text.Json node can belong to only one
                    // parent object.
                    mapped[newKey] = kv.Value?.DeepClone();
                }
                root = mapped;
            }

            // 3. Unit conversion
            var conversionsJson = s.GetValueOrDefault("unitConversions")?.ToString() ?? "[]";
            if (!string.IsNullOrWhiteSpace(conversionsJson) && conversionsJson != "[]")
            {
                try
                {
                    var conversions = System.Text.Json.JsonSerializer.Deserialize<List<UnitConversion>>(
                                          conversionsJson,
                                          new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
                    foreach (var c in conversions)
                    {
                        if (string.IsNullOrWhiteSpace(c.Field)) continue;
                        // Only top-level fields holding a number are converted; missing fields,
                        // strings and nested objects are skipped silently.
                        if (root[c.Field] is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<double>(out var numVal))
                        {
                            // Example: Celsius to Fahrenheit with Factor 1.8 and Offset 32 turns
                            // 25 into 77; the result is rounded to 6 decimal places.
                            var converted = numVal * c.Factor + c.Offset;
                            root[c.Field] = System.Math.Round(converted, 6);
                        }
                    }
                }
                catch (System.Text.Json.JsonException jex)
                {
                    Logger.LogDebug(jex, "[automation.payloadNormalizer] Malformed conversions JSON — skipping.");
                }
            }

            // 4. Flatten nested objects (dot notation)
            if (s.GetValueOrDefault("flatten")?.ToString() == "true")
            {
                // Example: {"a":{"b":1},"c":2} becomes {"a.b":1,"c":2}; arrays stay as single
                // values and an empty nested object yields no key at all.
                root = FlattenObject(root);
            }

            // 5. Unflatten (dot notation → nested)
            if (s.GetValueOrDefault("unflatten")?.ToString() == "true")
            {
                // When flatten is also on, this runs right after it, so nested objects come back
                // in nested form.
                root = UnflattenObject(root);
            }

            // 6. Pick fields (keep only listed)
            var pickFields = s.GetValueOrDefault("pickFields")?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(pickFields))
            {
                // Field names are trimmed and compared ignoring case; a list of only commas and
                // spaces leaves no allowed names and empties the object.
                var allowed = pickFields
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var filtered = new System.Text.Json.Nodes.JsonObject();
                foreach (var kv in root)
                    if (allowed.Contains(kv.Key))
                        filtered[kv.Key] = kv.Value?.DeepClone();
                root = filtered;
            }

            // 7. Add default fields
            var defaultsJson = s.GetValueOrDefault("addDefaults")?.ToString() ?? "{}";
            if (!string.IsNullOrWhiteSpace(defaultsJson) && defaultsJson != "{}")
            {
                try
                {
                    var defaults = System.Text.Json.Nodes.JsonNode.Parse(defaultsJson) as System.Text.Json.Nodes.JsonObject
                                   ?? new System.Text.Json.Nodes.JsonObject();
                    // A key already present keeps its value even when that value is JSON null.
                    foreach (var kv in defaults)
                        if (!root.ContainsKey(kv.Key))
                            root[kv.Key] = kv.Value?.DeepClone();
                }
                catch (System.Text.Json.JsonException jex)
                {
                    Logger.LogDebug(jex, "[automation.payloadNormalizer] Malformed defaults JSON — skipping.");
                }
            }

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                root.ToJsonString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(FailUser(node,
                "Unable to normalize the payload. Check settings and input.",
                ex,
                LogLevel.Warning));
        }
    }

    /// <summary>
    /// Recurses into nested objects, building each key from the parent path joined with a dot.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject FlattenObject(
        System.Text.Json.Nodes.JsonObject source, string prefix = "")
    {
        var result = new System.Text.Json.Nodes.JsonObject();
        foreach (var (key, value) in source)
        {
            var fullKey = string.IsNullOrEmpty(prefix) ? key : $"{prefix}.{key}";
            if (value is System.Text.Json.Nodes.JsonObject child)
            {
                foreach (var (ck, cv) in FlattenObject(child, fullKey))
                    result[ck] = cv?.DeepClone();
            }
            else
            {
                result[fullKey] = value?.DeepClone();
            }
        }
        return result;
    }

    private static System.Text.Json.Nodes.JsonObject UnflattenObject(
        System.Text.Json.Nodes.JsonObject source)
    {
        var result = new System.Text.Json.Nodes.JsonObject();
        foreach (var kv in source)
        {
            var keys = kv.Key.Split('.');
            var current = result;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                // A path segment that already holds a non-object value is replaced by a new
                // object, so "a":1 followed by "a.b":2 ends as {"a":{"b":2}}.
                if (current[keys[i]] is not System.Text.Json.Nodes.JsonObject child)
                {
                    child = new System.Text.Json.Nodes.JsonObject();
                    current[keys[i]] = child;
                }
                current = child;
            }
            current[keys[^1]] = kv.Value?.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// Strings pass through untouched because they are taken to be JSON text already; any other
    /// value is serialized.
    /// </summary>
    private static string ToJson(object? v) => v switch
    {
        null => "null",
        string s => s,
        _ => System.Text.Json.JsonSerializer.Serialize(v)
    };
}
