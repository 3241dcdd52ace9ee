/*
 * Maps one value from the input to another through a JSON lookup table read from the node
 * settings. The value comes from a dot-separated path into the input, or from the whole input when
 * no path is set. A missed lookup falls back to defaultValue, then to blocking the step, then to
 * the source value itself. The result is either merged into a copy of the input object or returned
 * alone under outputField. Settings errors and runtime exceptions become failed outcomes, and a
 * warning is logged through the base class's Logger.
 */
using System.Text.Json;
using Dalsavik.Connector.Automation;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Automation;

public sealed class ValueMapperExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "valueMapper";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var inputField = node.Settings.GetValueOrDefault("inputField")?.ToString() ?? "";
        var mappingJson = node.Settings.GetValueOrDefault("mappingJson")?.ToString() ?? "{}";
        var defaultValue = node.Settings.GetValueOrDefault("defaultValue")?.ToString();
        var outputField = node.Settings.GetValueOrDefault("outputField")?.ToString();
        if (string.IsNullOrWhiteSpace(outputField)) outputField = "mappedValue";
        // The flags are exact, case-sensitive string checks. passThrough stays on unless the
        // setting is exactly "false", so "False" leaves it on. caseSensitive and blockOnMiss stay
        // off unless the setting is exactly "true".
        var passThrough = node.Settings.GetValueOrDefault("passThrough")?.ToString() != "false";
        var caseSensitive = node.Settings.GetValueOrDefault("caseSensitive")?.ToString() == "true";
        var blockOnMiss = node.Settings.GetValueOrDefault("blockOnMiss")?.ToString() == "true";

        var input = ResolveInput(node, ctx);

        try
        {
            var sourceValue = ExtractFieldString(input, inputField);

            Dictionary<string, string> mapping;
            try
            {
                mapping = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(mappingJson)
                          ?? new Dictionary<string, string>();

                // If two keys differ only by case, copying them into the case-insensitive
                // dictionary throws ArgumentException rather than JsonException. That exception
                // skips the catch below and reaches the outer catch.
                if (!caseSensitive)
                    mapping = new Dictionary<string, string>(mapping, StringComparer.OrdinalIgnoreCase);
            }
            catch (JsonException jex)
            {
                Logger.LogWarning(jex, "[automation.valueMapper] Invalid mappingJson for node '{NodeId}'.", node.NodeId);
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "Invalid mappingJson. Check the JSON syntax."));
            }

            string result;
            // A missing field (null) is looked up as "", so a mapping entry with an empty key can
            // catch it. An empty-string defaultValue still counts as set and wins over
            // blockOnMiss. If nothing matches and no fallback applies, result can be null.
            if (mapping.TryGetValue(sourceValue ?? "", out var mapped))
                result = mapped;
            else if (defaultValue is not null)
                result = defaultValue;
            else if (blockOnMiss)
                return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    $"ValueMapper: no mapping found for '{sourceValue}' and blockOnMiss is enabled."));
            else
                result = sourceValue!;

            // Example: input {"code":"A"}, mapping {"A":"Alpha"}, outputField "mappedValue". With
            // passThrough the output is {"code":"A","mappedValue":"Alpha"}. Without it the output
            // is {"mappedValue":"Alpha"}.
            object? output = passThrough
                ? MergeResult(input, outputField, result)
                : new Dictionary<string, object?> { [outputField] = result };

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.valueMapper] Mapping failed for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(FailUser(node,
                "Unable to map values. Check mapping JSON and input.",
                ex));
        }
    }

    private string? ExtractFieldString(object? input, string fieldPath)
    {
        // With no path, the whole input is used. A string JsonElement is unwrapped. Other
        // JsonElements give their raw text, and other objects are serialised to JSON.
        if (string.IsNullOrWhiteSpace(fieldPath))
            return input is null ? null : (input is string s ? s : (input is JsonElement el ? el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString() : System.Text.Json.JsonSerializer.Serialize(input)));

        var jsonStr  = (input as string) ?? System.Text.Json.JsonSerializer.Serialize(input);
        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var el = doc.RootElement;
            foreach (var part in fieldPath.Split('.'))
            {
                // TryGetProperty throws InvalidOperationException when the current element is not
                // an object, for example a path through an array or number. That exception escapes
                // this catch.
                if (!el.TryGetProperty(part, out var child)) return null;
                el = child;
            }
            // String leaves come back unquoted. Numbers, booleans, arrays and objects come back as
            // JSON text, so 42 becomes "42".
            return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.valueMapper] Field path resolution failed.");
            return null;
        }
    }

    /// <summary>
    /// Input that is not a JSON object, or that fails to parse, yields a dictionary holding only
    /// outputField. An existing key with the same name is overwritten.
    /// </summary>
    private object MergeResult(object? input, string outputField, string resultValue)
    {
        var jsonStr = (input as string) ?? System.Text.Json.JsonSerializer.Serialize(input);
        var dict    = new Dictionary<string, object?>();
        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = JsonElementToObject(prop.Value);
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.valueMapper] Merge input JSON parse failed.");
        }
        dict[outputField] = resultValue;
        return dict;
    }

    /// <summary>
    /// Rebuilds plain CLR values so the merged dictionary no longer refers to the disposed
    /// JsonDocument. Integral numbers become long and others become double, so 3 becomes 3L and 3.5
    /// becomes 3.5d.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Object => el.EnumerateObject().ToDictionary(p => p.Name, p => JsonElementToObject(p.Value)),
        JsonValueKind.Array  => el.EnumerateArray().Select(JsonElementToObject).ToList(),
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out var i) ? (object)i : el.GetDouble(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.Null   => null,
        _                    => el.ToString()
    };
}
