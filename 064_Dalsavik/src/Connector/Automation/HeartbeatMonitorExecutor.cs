/*
 * Records when each device last reported and classifies the current report as first seen, on time
 * or late against a timeout. Each run reads the previous timestamp for a key built from workflow,
 * node and a field of the input. It then overwrites that timestamp with the current time before
 * comparing, so the stored value is the latest check-in. The timestamps live in one static
 * dictionary shared by every instance in the process, pruned only once it holds more than 10,000
 * entries. Dry runs return before the dictionary is read or written.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Tracks per-device heartbeat timestamps and signals whether a device has
/// checked in within the configured timeout window. Persists state across
/// runs via a process-wide concurrent dictionary;
/// the key is built from <c>workflowId:nodeId:deviceKey</c> so multiple
/// monitors across workflows do not collide.
/// </summary>
public sealed class HeartbeatMonitorExecutor : CapabilityExecutor
{
    private static readonly ConcurrentDictionary<string, DateTime> _lastSeen = new();

    /// <inheritdoc />
    public override string ConnectorId => "automation";
    /// <inheritdoc />
    public override string CapabilityId => "heartbeatMonitor";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var s           = node.Settings;
        string keyField = s.GetValueOrDefault("keyField")?.ToString() ?? "deviceId";
        // Missing, unparseable, zero or negative values fall back to 60,000 ms.
        int timeoutMs   = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out int tv) && tv > 0 ? tv : 60_000;
        // Any value other than the exact string "false" keeps alerting on.
        bool alertOnMiss = s.GetValueOrDefault("alertOnMiss")?.ToString() != "false";

        object? data = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                status = "online", isMissing = false, dryRun = true, input = data,
            }));

        // Prune entries older than 24 h to prevent unbounded growth
        if (_lastSeen.Count > 10_000)
        {
            var cutoff = DateTime.UtcNow.AddHours(-24);
            // Only entries last seen more than 24 hours ago are removed, and a
            // ConcurrentDictionary may be enumerated while entries are removed without throwing.
            foreach (var kvp in _lastSeen)
                if (kvp.Value < cutoff) _lastSeen.TryRemove(kvp.Key, out _);
        }

        // Inputs lacking the key field all share the node id as their key, so they are tracked as
        // one device.
        string deviceKey = ExtractField(data, keyField) ?? node.NodeId;
        string cacheKey  = $"{ctx.WorkflowId}:{node.NodeId}:{deviceKey}";
        var now = DateTime.UtcNow;

        // A missing key yields default(DateTime), which the first-seen check below detects.
        var lastSeen = _lastSeen.GetValueOrDefault(cacheKey);
        // The new time is stored before the comparison, so a late report still resets the clock
        // for the next one.
        _lastSeen[cacheKey] = now;

        if (lastSeen == default)
        {
            // First heartbeat — device is new / came online
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                deviceKey,
                status       = "online",
                isFirstSeen  = true,
                lastSeen     = now,
                timeoutMs,
                input        = data,
            }));
        }

        double elapsedMs  = (now - lastSeen).TotalMilliseconds;
        // For example, with timeoutMs at 60,000 and the previous report 90,000 ms ago, overdue is
        // true and the late outcome follows.
        bool   overdue    = elapsedMs > timeoutMs;

        // When alertOnMiss is false, an overdue device falls through to the online outcome with
        // isMissing false.
        if (overdue && alertOnMiss)
        {
            Logger?.LogWarning(
                "[HeartbeatMonitor] Device '{Key}' missed heartbeat. Last seen {Elapsed}ms ago (timeout={Timeout}ms)",
                deviceKey, (int)elapsedMs, timeoutMs);

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                deviceKey,
                status     = "late",
                isMissing  = true,
                elapsedMs  = (int)elapsedMs,
                timeoutMs,
                lastSeen,
                lastChecked = now,
                input      = data,
            }));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            deviceKey,
            status     = "online",
            isMissing  = false,
            elapsedMs  = (int)elapsedMs,
            timeoutMs,
            lastSeen,
            lastChecked = now,
            input      = data,
        }));
    }

    /// <summary>Extracts a nested field value from an arbitrary input object using dot-notation.</summary>
    private string? ExtractField(object? input, string fieldPath)
    {
        if (input is null || string.IsNullOrEmpty(fieldPath)) return null;
        try
        {
            // Default serializer options keep declared property casing, and TryGetProperty matches
            // case-sensitively, so path segments must match exactly.
            string json = input as string ?? JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            foreach (string seg in fieldPath.Split('.'))
            {
                if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(seg, out var next))
                    el = next;
                else
                    return null;
            }
            // Strings return their value and other kinds return raw JSON text, so the number 42
            // becomes "42".
            return el.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.heartbeatMonitor] Field extraction JSON parse failed.");
            return null;
        }
    }
}
