/*
 * Writes or deletes a stored variable in workflow or global scope and reports the value it
 * replaced. The value written comes from a dot-path into the node's resolved input, with a literal
 * setting as fallback. In simulation the previous value is still read from the store and the
 * result is still computed, but the store is not changed.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

public sealed class VariableWriteExecutor(IVariableStore store) : CapabilityExecutor
{
    /// <summary>
    /// PropertyNameCaseInsensitive affects deserialization into typed objects, not the exact-name
    /// property lookups in ResolveField.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "variableWrite";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance   node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        string key            = node.Settings.GetValueOrDefault("key")?.ToString()?.Trim()          ?? string.Empty;
        // Deletion happens only when the setting is exactly "true"; "True" or a missing value
        // means write.
        bool   delFlag        = node.Settings.GetValueOrDefault("deleteKey")?.ToString()           == "true";
        string scope          = node.Settings.GetValueOrDefault("scope")?.ToString()                ?? "workflow";

        int wfId = scope == "global" ? 0 : ctx.WorkflowId;

        if (string.IsNullOrEmpty(key))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "VariableWrite: 'key' setting is required.");
        }

        // Capture previous value for audit trail.
        string? previousValue = await store.GetAsync(wfId, key, ct);

        // Resolve value: field-level extraction from parent buffer, then fall back to literal.
        string? writeValue = null;
        // In delete mode the value is never resolved, so writeValue stays null.
        if (!delFlag)
        {
            string? valueField   = node.Settings.GetValueOrDefault("valueField")?.ToString()?.Trim();
            string  literalValue = node.Settings.GetValueOrDefault("literalValue")?.ToString()  ?? string.Empty;

            if (!string.IsNullOrEmpty(valueField))
            {
                var input    = ResolveInput(node, ctx);
                // A string input is treated as JSON text as it is; any other input is first
                // serialized to JSON. If the path is not found, the literal is written instead.
                string? json = input is string s ? s : JsonSerializer.Serialize(input, _jsonOpts);
                writeValue   = ResolveField(json ?? "", valueField) ?? literalValue;
            }
            else
            {
                writeValue = literalValue;
            }
        }

        // The previous value has already been read, so a simulated step reports real store
        // contents.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            // Simulation does NOT write to the store.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { key, value = delFlag ? null : writeValue, previousValue,
                      deleted = delFlag, wasSimulated = true });
        }

        // On the write path writeValue is never null, because both branches end in literalValue,
        // which defaults to an empty string.
        if (delFlag)
            await store.DeleteAsync(wfId, key, ct);
        else
            await store.SetAsync(wfId, key, writeValue!, ct);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { key, value = delFlag ? null : writeValue, previousValue, deleted = delFlag });
    }

    /// <summary>
    /// Extract a nested field from a JSON object by dot-path, e.g. "data.temperature".
    /// Returns null if the path is not found or the JSON is invalid.
    /// </summary>
    private string? ResolveField(string json, string path)
    {
        // Empty input means there is nothing to search, so the caller falls back to its literal
        // value.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var current = JsonSerializer.Deserialize<JsonElement>(json, _jsonOpts);
            foreach (var segment in path.Split('.'))
            {
                // Only objects are walked. A path that reaches an array or scalar before its last
                // segment returns null, so "items.0" finds nothing.
                if (current.ValueKind != JsonValueKind.Object) return null;
                if (!current.TryGetProperty(segment, out var next)) return null;
                current = next;
            }
            // A string leaf comes back without quotes. Anything else comes back as raw JSON text:
            // with {"data":{"temperature":21.5}}, "data.temperature" gives "21.5", and a JSON null
            // gives "null".
            return current.ValueKind == JsonValueKind.String
                ? current.GetString()
                : current.GetRawText();
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here; other exceptions reach the caller.
            Logger.LogDebug(ex, "[automation.setVariable] Field extraction JSON parse failed.");
            return null;
        }
    }
}
