using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Constructs a new JSON object from the upstream value using a declarative
/// field mapping. Each output key is selected from a dot-notation path on the
/// input, a constant value, or a reserved directive (<c>$timestamp</c>,
/// <c>$runId</c>, <c>$workflowId</c>, <c>$workflowName</c>).
/// </summary>
public sealed class JsonComposerExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "automation";
    /// <inheritdoc />
    public override string CapabilityId => "jsonComposer";

    /// <inheritdoc />
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        // A missing map means "{}", so the output holds only the copied input fields, or is empty.
        string fieldMapJson = s.GetValueOrDefault("fieldMap")?.ToString() ?? "{}";
        bool includeRemaining = s.GetValueOrDefault("includeRemaining")?.ToString() == "true";

        object? input = ResolveInput(node, ctx);

        try
        {
            var output = new Dictionary<string, object?>();

            // Seed with existing fields from input if requested
            if (includeRemaining)
            {
                string json = input as string ?? JsonSerializer.Serialize(input);
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                            output[prop.Name] = DeepCloneElement(prop.Value);
                    }
                }
                catch (JsonException ex)
                {
                    Logger.LogDebug(ex, "[automation.jsonComposer] Input is not an object — skipping includeRemaining.");
                }
            }

            // Apply field mappings
            Dictionary<string, string> fieldMap;
            try
            {
                // Every value must be a JSON string; a number or object value throws, and the node
                // fails with the invalid map message.
                fieldMap = JsonSerializer.Deserialize<Dictionary<string, string>>(fieldMapJson) ?? new();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[automation.jsonComposer] Invalid fieldMap JSON for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Invalid fieldMap JSON. Check the JSON syntax.");
            }

            foreach (var (outputKey, valueSpec) in fieldMap)
                output[outputKey] = await ResolveValueSpecAsync(valueSpec, input, ctx, ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.jsonComposer] Composition failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to compose JSON. Check field map and input data.", ex);
        }
    }

    /// <summary>Resolves a single field value from a value spec string.</summary>
    private async Task<object?> ResolveValueSpecAsync(string spec, object? input, ExecutionContext ctx, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(spec)) return null;

        // Constant: prefix "="
        if (spec.StartsWith('=')) return spec[1..];

        // Special directives
        if (spec == "$timestamp")   return DateTime.UtcNow.ToString("O");
        if (spec == "$runId")       return ctx.RunId;
        if (spec == "$workflowId")  return ctx.WorkflowId.ToString();
        if (spec == "$workflowName")return ctx.WorkflowName;

        // Variable directive: "$var:name" resolves ctx.Variables first, then ctx.VariableStore.
        if (spec.StartsWith("$var:"))
        {
            // For example "$var:limit" gives the name "limit".
            var varName = spec[5..];
            if (ctx.Variables.TryGetValue(varName, out var varVal))
                return varVal?.ToString();

            // Not in-memory — fall back to the persistent store so stored global
            // variables are reachable by the "$var:" directive as well as
            // by {{$var.name}} templates.
            if (ctx.VariableStore is not null)
            {
                // Try the shared scope (0) first, then the workflow-scoped value.
                var stored = await ctx.VariableStore.GetAsync(GlobalVariableScope.WorkflowId, varName, ct);
                stored ??= await ctx.VariableStore.GetAsync(ctx.WorkflowId, varName, ct);
                return stored;
            }

            return null;
        }

        // Template: contains {{ }}
        if (spec.Contains("{{"))
            return await ResolveSettingWithGlobalVariablesAsync(spec, input, ctx, ct) ?? string.Empty;

        // Dot-notation path into input
        return ResolveDotPath(input, spec);
    }

    private string? ResolveDotPath(object? input, string path)
    {
        if (input is null) return null;
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            string json = input as string ?? JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            foreach (string seg in path.Split('.'))
            {
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(seg, out var next)) return null;
                el = next;
            }
            // String values come back unquoted; other values come back as raw JSON text.
            return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.jsonComposer] Dot-path resolution failed for '{Path}'.", path);
            return null;
        }
    }

    private static object? DeepCloneElement(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out long l) ? l : el.GetDouble(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.Null   => null,
        _                    => el.GetRawText(),
    };
}
