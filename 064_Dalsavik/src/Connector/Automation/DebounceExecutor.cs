/*
 * Passes or suppresses events per node and key, using a process-wide table of when each key last
 * got through. ExecuteAsync reads the settings and returns early in simulation without touching
 * the table. It then evicts stale entries and atomically compares the stored time with now to
 * decide. A suppressed event leaves the stored time unchanged, so the window runs from the last
 * accepted event. The table and the largest-window value are static, so every node and workflow in
 * the process shares them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Suppresses rapid repeated events within a configurable time window (in milliseconds).
/// Optionally filters by a specific field so only events with the same key are debounced.
/// </summary>
public sealed class DebounceExecutor : CapabilityExecutor
{
    private const int MaxEntries = 10_000;
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "debounce";

    // Key = workflowId:nodeId:fieldValue  Value = last accepted UTC time
    private static readonly ConcurrentDictionary<string,DateTime> _lastPassed = new();

    // Largest window seen by any node sharing the table; expiry eviction never goes below it.
    private static int _maxWindowMs;

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s         = node.Settings;
        // Missing, unparsable, zero or negative values fall back to 5000 ms.
        var windowMs  = int.TryParse(s.GetValueOrDefault("windowMs")?.ToString(), out var wm) && wm > 0
            ? wm : 5000;
        // With no key field, every event for this node shares one entry whose key ends in an empty
        // field value.
        var keyField  = s.GetValueOrDefault("keyField")?.ToString() ?? "";
        var behavior  = s.GetValueOrDefault("blockBehavior")?.ToString() ?? "skip";

        var input = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { suppressed = false, windowMs, simulated = true, input }));
        }

        // Periodic eviction to prevent unbounded growth
        EvictExpiredEntries(windowMs);

        // Build debounce key
        var fieldValue = "";
        if (!string.IsNullOrEmpty(keyField))
        {
            // A missing path, a non-object step or unparsable JSON yields null, which falls into
            // the same empty-key entry as events without the field.
            fieldValue = ExtractFieldValue(input, keyField) ?? "";
        }

        var cacheKey = $"{ctx.WorkflowId}:{node.NodeId}:{fieldValue}";
        var now      = DateTime.UtcNow;
        var allowed  = true;

        // Example with a 5000 ms window: an event at 0 ms passes and 0 is stored. At 3000 ms the
        // gap is under the window, so it is suppressed and 0 stays stored. At 6000 ms the gap is
        // 6000, so it passes and 6000 is stored. A brand new key always passes.
        _lastPassed.AddOrUpdate(
            cacheKey,
            _ => now,
            (_, last) =>
            {
                if ((now - last).TotalMilliseconds < windowMs)
                {
                    allowed = false;
                    return last; // keep old
                }
                return now; // update to now
            });

        if (!allowed)
        {
            // Only the exact text "fail" turns suppression into a failure; any other value gives a
            // blocked outcome.
            if (behavior == "fail")
            {
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Debounce: event suppressed (window={windowMs}ms)"));
            }
            return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                $"Debounce: event suppressed (window={windowMs}ms)"));
        }

        // Periodic cleanup
        if (_lastPassed.Count > MaxEntries)
        {
            EvictOldest();
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { suppressed = false, windowMs, input }));
    }

    private string? ExtractFieldValue(object? input, string fieldPath)
    {
        if (input == null) return null;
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
            Logger.LogDebug(ex, "[automation.debounce] Field extraction JSON parse failed.");
            return null;
        }
    }

    /// <summary>
    /// Runs on every non-simulated call and scans the whole shared table.
    /// </summary>
    private static void EvictExpiredEntries(int windowMs)
    {
        int seen;
        // Lock-free raise: retries the compare-and-swap until the shared maximum is at least this
        // window, and never lowers it.
        while (windowMs > (seen = Volatile.Read(ref _maxWindowMs))
            && Interlocked.CompareExchange(ref _maxWindowMs, windowMs, seen) != seen) { }
        // Example: a largest window of 5000 ms gives a cutoff 10 s before now.
        var cutoff = DateTime.UtcNow.AddMilliseconds(-2.0 * Volatile.Read(ref _maxWindowMs));
        // Removing entries while enumerating a ConcurrentDictionary does not throw.
        foreach (var kv in _lastPassed)
        {
            if (kv.Value < cutoff)
            {
                _lastPassed.TryRemove(kv.Key, out _);
            }
        }
    }

    private static void EvictOldest()
    {
        // Remove oldest 25% of entries
        var ordered = _lastPassed.OrderBy(kv => kv.Value).ToList();
        // With 10,001 entries this removes the 2,500 with the oldest accept times.
        var toRemove = ordered.Take(_lastPassed.Count / 4);
        foreach (var kv in toRemove)
        {
            _lastPassed.TryRemove(kv.Key, out _);
        }
    }
}
