using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Maintains a named counter. Supports increment, decrement, reset, and set.
/// The threshold output port is 'blocked' — connect a Condition on 'blocked' to react.
///
/// Settings (DynamicForm key → NodeInstance.Settings key):
///   action        → action      "increment" | "decrement" | "reset" | "set" (default: "increment")
///   amount        → amount      integer delta for increment/decrement (default: 1)
///   setValue      → setValue        integer used when action == "set" (default: 0)
///   threshold     → threshold       integer; blocked port fires when count >= threshold (no cap if omitted)
///   keyMode       → keyMode     "node" | "workflow" | "custom" (default: "node")
///   customKey     → customKey   string, used when keyMode == "custom"
///   allowNegative → allowNegative   boolean (default: false — count cannot go below 0)
///   blockOnThresh → blockOnThreshold "true" to emit blocked=true when threshold is reached (default: false)
/// </summary>
public sealed class CounterExecutor : CapabilityExecutor {
    private readonly IVariableStore _store;

    public CounterExecutor(IVariableStore store) {
        _store = store;
    }
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "counter";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) {

        var s            = node.Settings;
        var action       = s.GetValueOrDefault("action")?.ToString()      ?? "increment";
        // Amount may be negative, which reverses increment and decrement.
        var amount       = long.TryParse(s.GetValueOrDefault("amount")?.ToString(), out var a) ? a : 1L;
        var setValue     = long.TryParse(s.GetValueOrDefault("setValue")?.ToString(), out var sv) ? sv : 0L;
        var allowNegative = s.GetValueOrDefault("allowNegative")?.ToString() == "true";
        var keyMode      = s.GetValueOrDefault("keyMode")?.ToString()     ?? "node";
        var customKey    = s.GetValueOrDefault("customKey")?.ToString()   ?? string.Empty;
        // A zero, negative or unparsable threshold disables threshold checks.
        long? threshold  = long.TryParse(s.GetValueOrDefault("threshold")?.ToString(), out var t) && t > 0 ? t : null;
        var blockOnThresh= s.GetValueOrDefault("blockOnThreshold")?.ToString() == "true";
        // Workflow mode keeps the count in execution variables, so it lasts only for one
        // execution; node and custom modes persist in the store.
        var usePersistentStore = keyMode != "workflow";

        var resolvedKey = keyMode switch {
            "workflow" => $"wf_{ctx.WorkflowId}",
            "custom"   => $"custom_{customKey}",
            _          => $"node_{node.NodeId}"
        };

        var stateKey = $"__counter_{resolvedKey}";
        var current = await ReadLongAsync(usePersistentStore, stateKey, ctx, ct);

        // Simulate computes the preview from the real current value but writes nothing.
        if (ctx.ExecutionMode == ExecutionMode.Simulate) {
            var preview = ComputeNew(action, current, amount, setValue, allowNegative);
            var thrPreview = threshold.HasValue && preview >= threshold.Value;
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { key = resolvedKey, current, newValue = preview, thresholdReached = thrPreview, threshold, action, simulated = true });
        }

        var newValue = ComputeNew(action, current, amount, setValue, allowNegative);
        // The value is written before the threshold check, so a blocked step still counts.
        await WriteLongAsync(usePersistentStore, stateKey, newValue, ctx, ct);

        // The check is at or above, so it keeps firing on every later run until the counter is
        // reset or lowered.
        var thrReached = threshold.HasValue && newValue >= threshold.Value;

        var result = new { key = resolvedKey, previousValue = current, currentValue = newValue,
                           delta = newValue - current, thresholdReached = thrReached, threshold, action };

        // blocked=true when threshold is reached AND blockOnThresh is enabled
        if (thrReached && blockOnThresh)
            return StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                $"Counter '{resolvedKey}' reached threshold {threshold} (current: {newValue}).");

        // Ok outcome carries the previous and new values and delta for downstream nodes.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
    }

    private async Task<long> ReadLongAsync(bool usePersistentStore, string key, ExecutionContext ctx, CancellationToken ct)
    {
        if (usePersistentStore)
        {
            var raw = await _store.GetAsync(ctx.WorkflowId, key, ct);
            // Missing or unparsable stored values start from 0.
            return raw != null && long.TryParse(raw, out var parsed) ? parsed : 0L;
        }

        // Execution variables may hold several types; doubles truncate toward zero and anything
        // else reads as 0.
        if (ctx.Variables.TryGetValue(key, out var val))
            return val switch
            {
                long l                                          => l,
                int i                                           => i,
                double d                                        => (long)d,
                string s when long.TryParse(s, out var p)       => p,
                System.Text.Json.JsonElement je when je.TryGetInt64(out var p)   => p,
                _                                               => 0L
            };
        return 0L;
    }

    private async Task WriteLongAsync(bool usePersistentStore, string key, long value, ExecutionContext ctx, CancellationToken ct)
    {
        if (usePersistentStore)
            await _store.SetAsync(ctx.WorkflowId, key, value.ToString(), ct);
        else
            ctx.Variables[key] = value;
    }

    /// <summary>
    /// Unknown actions increment. Without allowNegative a result below 0 is clamped; for example 2
    /// minus 5 gives 0, not -3.
    /// </summary>
    private static long ComputeNew(string action, long current, long amount,
                                    long setValue, bool allowNegative) {
        var result = action switch {
            "decrement" => current - amount,
            "reset"     => 0L,
            "set"       => setValue,
            _           => current + amount   // increment (default)
        };
        return (!allowNegative && result < 0) ? 0 : result;
    }
}
