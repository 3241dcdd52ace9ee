/*
 * Compares each input's top-level fields with the last snapshot stored for the same workflow, node
 * and device key, and reports what changed. ExecuteAsync trims the shared static cache, builds a
 * snapshot of the tracked fields and stores its JSON as the new state. Only then does it diff the
 * snapshot against the previous JSON. Because the stored state is replaced before the diff, every
 * call, including a blocked one, becomes the baseline for the next. The first observation of a key
 * emits its whole state as the delta. Later ones emit changed, added and removed fields, or block
 * when nothing changed unless emit mode is "always".
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Tracks device state changes by computing deltas between incoming payloads.
/// Emits only state fields that have changed since the last observation.
/// </summary>
public sealed class DeviceStateCacheExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "deviceStateCache";

    // Key = workflowId:nodeId:deviceKey  Value = last-known state JSON string
    private static readonly ConcurrentDictionary<string, string>
        _cache = new();

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        // The device key defaults to the deviceId field; a dotted path reaches nested values.
        var keyField = s.GetValueOrDefault("keyField")?.ToString() ?? "deviceId";
        // A comma list such as "temp, mode" limits the snapshot to those top-level names, with
        // spaces trimmed; an empty value tracks every field.
        var trackFields = s.GetValueOrDefault("trackFields")?.ToString() ?? "";
        var emitMode = s.GetValueOrDefault("emitMode")?.ToString() ?? "delta";

        var input    = ResolveInput(node, ctx);

        // Simulation returns before the cache is touched, so simulated runs leave no baseline.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { changed = true, initial = true, simulated = true, input }));
        }

        // Periodic cleanup to prevent memory leaks
        if (_cache.Count > 10_000)
        {
            // Evict an arbitrary 25% — not ideal but prevents unbounded growth
            var toRemove = _cache.Keys.Take(_cache.Count / 4).ToList();
            foreach (var key in toRemove)
            {
                _cache.TryRemove(key, out _);
            }
        }

        // When the key field is missing or unreadable, every input for this node shares one entry
        // keyed on the node id.
        var deviceKey = ExtractField(input, keyField) ?? node.NodeId;
        var cacheKey  = $"{ctx.WorkflowId}:{node.NodeId}:{deviceKey}";

        var currentState = BuildStateSnapshot(input, trackFields);
        var currentJson  = JsonSerializer.Serialize(currentState);

        // Check previous state
        var hasPrevious = _cache.TryGetValue(cacheKey, out var previousJson);
        // Written before the comparison; the earlier text is already held in previousJson.
        _cache[cacheKey] = currentJson;

        if (!hasPrevious)
        {
            // First observation — emit everything
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    initial    = true,
                    deviceKey,
                    state      = currentState,
                    delta      = currentState,
                    changed    = true,
                    observedAt = DateTime.UtcNow,
                    input
                }));
        }

        // The previous state is rebuilt from its stored JSON, so both sides are compared as JSON
        // elements.
        var deltaDict = ComputeDelta(
            JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(previousJson!) ?? new(),
            currentState);

        // Two empty snapshots, as from non-object or unparsable inputs, also land here.
        if (deltaDict.Count == 0)
        {
            // Only the exact text "always" emits an unchanged state; any other mode blocks.
            if (emitMode == "always")
            {
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new
                    {
                        initial    = false,
                        deviceKey,
                        state      = currentState,
                        delta      = new Dictionary<string, object>(),
                        changed    = false,
                        observedAt = DateTime.UtcNow,
                        input
                    }));
            }
            return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                $"DeviceStateCache: No changes detected for {deviceKey}"));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new
            {
                initial      = false,
                deviceKey,
                state        = currentState,
                delta        = deltaDict,
                changed      = true,
                changedFields = deltaDict.Keys.ToList(),
                observedAt   = DateTime.UtcNow,
                input
            }));
    }

    private Dictionary<string, JsonElement> BuildStateSnapshot(object? input, string trackFields)
    {
        if (input == null) return new Dictionary<string, JsonElement>();

        try
        {
            var json = input is string str ? str : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            // Arrays, strings and numbers at the root give an empty snapshot rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, JsonElement>();
            }

            var snapshot = new Dictionary<string, JsonElement>();
            var fields   = string.IsNullOrEmpty(trackFields)
                ? null
                : trackFields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (fields == null || fields.Contains(prop.Name))
                {
                    // Clone detaches the value from the document, which is disposed when this
                    // method returns.
                    snapshot[prop.Name] = prop.Value.Clone();
                }
            }
            return snapshot;
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.deviceStateCache] State fields parse failed — returning empty dictionary.");
            return new Dictionary<string, JsonElement>();
        }
    }

    private static Dictionary<string, object?> ComputeDelta(
        Dictionary<string, JsonElement> previous,
        Dictionary<string, JsonElement> current)
    {
        var delta = new Dictionary<string, object?>();

        // Fields that changed or are new
        foreach (var (key, value) in current)
        {
            // The comparison is on raw JSON text, so 1 and 1.0, or the same object with its
            // properties in another order, count as changes.
            if (previous.TryGetValue(key, out var oldValue))
            {
                var oldRaw = oldValue.GetRawText();
                var newRaw = value.GetRawText();
                if (oldRaw == newRaw) continue;
            }

            // Example: previous {"temp":20} and current {"temp":21} give temp with previous "20"
            // and current "21". A field new in current gets a null previous.
            delta[key] = new
            {
                previous = previous.TryGetValue(key, out var old) ? old.ToString() : (string?)null,
                current  = value.ToString()
            };
        }

        // Deleted fields
        foreach (var (key, value) in previous)
        {
            // Example: previous {"mode":"eco"} and current {} give mode with previous "eco" and
            // current null.
            if (!current.ContainsKey(key))
            {
                delta[key] = new { previous = value.ToString(), current = (string?)null };
            }
        }

        return delta;
    }

    private string? ExtractField(object? input, string fieldPath)
    {
        // A null input or an empty path gives null, so the caller falls back to the node id.
        if (input == null || string.IsNullOrEmpty(fieldPath)) return null;
        try
        {
            var json    = input is string str ? str : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var element = doc.RootElement;
            var parts   = fieldPath.Split('.');
            foreach (var part in parts)
            {
                if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(part, out var prop))
                {
                    element = prop;
                }
                else
                {
                    return null;
                }
            }
            return element.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.deviceStateCache] Field extraction JSON parse failed.");
            return null;
        }
    }
}
