using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

// Transforms or reshapes data passing through the pipeline.
public sealed class TransformExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "transform";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        Dictionary<string, object?> s = node.Settings;
        var operation = s.GetValueOrDefault("operation")?.ToString() ?? "extract";

        object? input = ResolveInput(node, ctx);

        try
        {
            object? result = operation switch
            {
                "extract"  => TransformExtract(input, s),
                "rename"   => TransformRename(input, s),
                "scale"    => TransformScale(input, s),
                "template" => TransformTemplate(input, s),
                "wrap"     => TransformWrap(input, s),
                "pick"     => TransformPick(input, s),
                "merge"    => TransformMerge(input, s),
                _          => input,
            };

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.transform] Transform failed for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(FailUser(node,
                "Unable to apply the transform. Check operation settings and input data.",
                ex));
        }
    }

    // All transforms accept either a JSON string or a serialisable object as input.

    private static string ToJson(object? v) =>
        v is string str ? str : JsonSerializer.Serialize(v);

    // Extract: navigate by dot-separated field path and return the leaf value.
    private static object? TransformExtract(object? input, Dictionary<string, object?> s)
    {
        var path = s.GetValueOrDefault("fieldPath")?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path)) { return input; }

        // The parsed document is never disposed; the returned string copies the leaf, so no
        // element outlives this method.
        var element = JsonDocument.Parse(ToJson(input)).RootElement;
        foreach (var part in path.Split('.'))
        {
            // Path segments match property names case-sensitively and only through objects; a
            // missing segment yields null, not the input.
            if (!element.TryGetProperty(part, out element)) { return null; }
        }
        // ToString gives raw JSON for objects and arrays but unquoted text for strings, so
        // {"a":{"b":"x"}} with path a.b returns x.
        return element.ToString();
    }

    // Rename: re-map keys of a JSON object according to the rename map.
    private static object? TransformRename(object? input, Dictionary<string, object?> s)
    {
        var renameMapJson = s.GetValueOrDefault("renameMap")?.ToString() ?? "{}";
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(renameMapJson) ?? new Dictionary<string, string>();

        // Input that is not a JSON object (array, number) becomes an empty object rather than
        // failing; unparsable text still throws.
        var node = JsonNode.Parse(ToJson(input)) as JsonObject ?? new JsonObject();
        var rebuilt = new JsonObject();
        foreach (var (key, val) in node)
        {
            // Two source keys mapped to the same new key collapse; the later one in document order
            // wins.
            var newKey = map.TryGetValue(key, out var renamed) ? renamed : key;
            rebuilt[newKey] = val?.DeepClone();
        }
        return rebuilt.ToJsonString();
    }

    // Scale: multiply a numeric field (bare number or named JSON property) by scaleFactor and add scaleOffset.
    private static object? TransformScale(object? input, Dictionary<string, object?> s)
    {
        // Unparsable or missing settings fall back to identity (factor 1, offset 0).
        var factor = double.TryParse(s.GetValueOrDefault("scaleFactor")?.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var f) ? f : 1.0;
        var offset = double.TryParse(s.GetValueOrDefault("scaleOffset")?.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var o) ? o : 0.0;

        // Try treating input as a bare number first.
        if (double.TryParse(input?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var bare))
        {
            // A bare number ignores fieldPath; with scaleFactor 2 and scaleOffset 5, input "10"
            // gives 25 as a double, not a JSON string.
            return bare * factor + offset;
        }

        // Otherwise look for the numeric field named in fieldPath.
        var fieldPath = s.GetValueOrDefault("fieldPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(fieldPath))
        {
            var node = JsonNode.Parse(ToJson(input)) as JsonObject;
            // fieldPath is a single top-level key here, not a dotted path; a string value such as
            // "10" makes GetValue throw and the step fails.
            var val = node?[fieldPath]?.GetValue<double>();
            if (val.HasValue && node is not null)
            {
                node[fieldPath] = val.Value * factor + offset;
                return node.ToJsonString();
            }
        }

        // Non-numeric input without a usable field is passed through unchanged.
        return input;
    }

    // Template: substitute {{field.path}} tokens with values from a JSON object input.
    private static object? TransformTemplate(object? input, Dictionary<string, object?> s)
    {
        var template = s.GetValueOrDefault("template")?.ToString() ?? string.Empty;
        var root = JsonDocument.Parse(ToJson(input)).RootElement;

        // Only word characters and dots are accepted inside braces, so "{{ a }}" with spaces is
        // left as literal text.
        return Regex.Replace(template, @"\{\{(\w+(?:\.\w+)*)\}\}", m =>
        {
            var element = root;
            foreach (var part in m.Groups[1].Value.Split('.'))
            {
                // An unresolved token is kept verbatim so missing data is visible in the output.
                if (!element.TryGetProperty(part, out element)) { return m.Value; }
            }
            return element.ToString();
        });
    }

    // Wrap: wrap the input value inside a JSON envelope under a configurable key.
    private static object? TransformWrap(object? input, Dictionary<string, object?> s)
    {
        var key = s.GetValueOrDefault("wrapKey")?.ToString() ?? "value";
        // Returns a dictionary, not a JSON string, unlike the other transforms; a null input is
        // wrapped as null.
        return new Dictionary<string, object?> { [key] = input };
    }

    // Pick: keep only the named top-level fields from a JSON object (comma-separated list).
    private static object? TransformPick(object? input, Dictionary<string, object?> s)
    {
        // Names are trimmed and matched case-insensitively; an empty list keeps nothing and
        // returns {}.
        var pickFields = (s.GetValueOrDefault("pickFields")?.ToString() ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var node = JsonNode.Parse(ToJson(input)) as JsonObject ?? new JsonObject();
        var kept = new JsonObject();
        foreach (var (key, val) in node)
        {
            if (pickFields.Contains(key)) { kept[key] = val?.DeepClone(); }
        }
        return kept.ToJsonString();
    }

    // Merge: shallow-merge a static JSON patch over the input (patch keys win on conflict).
    private static object? TransformMerge(object? input, Dictionary<string, object?> s)
    {
        var target = JsonNode.Parse(ToJson(input)) as JsonObject ?? new JsonObject();
        var patchJson = s.GetValueOrDefault("mergeJson")?.ToString() ?? "{}";
        var patch = JsonNode.Parse(patchJson) as JsonObject ?? new JsonObject();

        foreach (var (key, val) in patch)
        {
            // Replaces whole values, so a nested object in the patch overwrites rather than merges
            // with the input's object.
            target[key] = val?.DeepClone();
        }
        return target.ToJsonString();
    }
}
