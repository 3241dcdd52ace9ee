/*
 * Blocks inputs whose key value was already seen by the same node in the same workflow. It keeps
 * one static bucket of key-to-time entries per workflow and node. ExecuteAsync derives the key and
 * skips the check in simulation or when no key is found. Otherwise it purges expired entries when
 * a TTL is set, then tests and records the key. Accepted keys are stamped with the current time,
 * so a key accepted again after expiry restarts its window. Buckets are never removed from the
 * outer table, only trimmed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Blocks repeated-identical payloads within a configurable TTL window.
/// Uses an in-memory ConcurrentDictionary keyed on a field path (or the full payload text).
/// </summary>
public sealed class DeduplicatorExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "deduplicator";

    // Key = workflowId:nodeId  Value = (keyValue -> last-seen UTC timestamp)
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DateTime>>
        _seen = new();

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s       = node.Settings;
        var keyField = s.GetValueOrDefault("keyField")?.ToString() ?? "";
        // Zero, negative or unparsable TTL values all mean keys never expire on their own and
        // leave only through the size trim.
        var ttlMs    = int.TryParse(s.GetValueOrDefault("ttlMs")?.ToString(), out var t) && t > 0
            ? t : 0; // 0 = no expiry
        var behavior = s.GetValueOrDefault("blockBehavior")?.ToString() ?? "skip";

        var input = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { duplicate = false, keyField, simulated = true, input }));
        }

        // Extract key value
        var keyValue = ExtractKeyValue(input, keyField);
        // An empty or missing key passes and is not recorded, so such inputs are never treated as
        // duplicates.
        if (string.IsNullOrEmpty(keyValue))
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { duplicate = false, reason = "No key value found", input }));
        }

        var cacheKey = $"{ctx.WorkflowId}:{node.NodeId}";
        var bucket   = _seen.GetOrAdd(cacheKey, _ => new ConcurrentDictionary<string, DateTime>());
        var now      = DateTime.UtcNow;

        // TTL eviction
        if (ttlMs > 0)
        {
            // Entries strictly older than the TTL are dropped before the lookup; a bucket only
            // shrinks on calls to its own node.
            foreach (var kv in bucket)
            {
                if ((now - kv.Value).TotalMilliseconds > ttlMs)
                {
                    bucket.TryRemove(kv.Key, out _);
                }
            }
        }

        if (bucket.TryGetValue(keyValue, out var lastSeen))
        {
            // Example with ttlMs 1000: a key seen 400 ms ago is a duplicate. A key seen exactly
            // 1000 ms ago survives the purge but fails this test, so it is accepted and
            // re-stamped.
            if (ttlMs == 0 || (now - lastSeen).TotalMilliseconds < ttlMs)
            {
                // Only the exact text "fail" yields a failure; any other value blocks.
                if (behavior == "fail")
                {
                    return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        $"Duplicate detected: key={keyValue}"));
                }
                return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    $"Duplicate suppressed: key={keyValue}"));
            }
        }

        // Record new or expired key
        bucket[keyValue] = now;

        // Periodic cleanup to prevent memory leaks
        if (bucket.Count > 10_000)
        {
            // Evict oldest 25%
            var ordered = bucket.OrderBy(kv => kv.Value).ToList();
            // Once the bucket exceeds 10,000 entries, this drops the quarter with the oldest
            // stamps.
            var toRemove = ordered.Take(bucket.Count / 4);
            foreach (var kv in toRemove)
            {
                bucket.TryRemove(kv.Key, out _);
            }
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { duplicate = false, keyField, keyValue, input }));
    }

    private string? ExtractKeyValue(object? input, string keyField)
    {
        if (input == null) return null;
        // With no key field, the input's ToString text is the key, so string inputs are
        // deduplicated by their full text.
        if (string.IsNullOrEmpty(keyField)) return input.ToString();

        try
        {
            // String inputs are parsed as JSON directly; other objects are serialized first. A
            // dotted path walks nested objects, and an array or a missing name ends in null. The
            // final ToString gives raw text for objects and arrays and the unquoted value for
            // strings.
            var json    = input is string str ? str : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var element = doc.RootElement;
            var parts   = keyField.Split('.');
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
            Logger.LogDebug(ex, "[automation.deduplicator] Field extraction JSON parse failed.");
            return null;
        }
    }
}
