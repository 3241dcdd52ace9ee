using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Blocks step execution if the configured cooldown window has not elapsed since
/// the last time execution with this cooldown key successfully passed through this node.
///
/// Settings (DynamicForm key → NodeInstance.Settings key):
///   cooldownMs    → cooldownMs     integer milliseconds (default: 60000)
///   keyMode       → keyMode        "node" | "workflow" | "custom" (default: "node")
///   customKey     → customKey      string, used when keyMode == "custom"
///   blockBehavior → blockBehavior      "block" | "fail" (default: "block")
/// </summary>
public sealed class CooldownTimerExecutor : CapabilityExecutor {
    private readonly IVariableStore _store;

    public CooldownTimerExecutor(IVariableStore store) => _store = store;

    public override string ConnectorId  => "automation";
    public override string CapabilityId => "cooldownTimer";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) {

        var s             = node.Settings;
        // A missing, unparsable, zero or negative cooldownMs falls back to 60000.
        var cooldownMs    = long.TryParse(s.GetValueOrDefault("cooldownMs")?.ToString(), out var cm) && cm > 0 ? cm : 60_000L;
        var keyMode       = s.GetValueOrDefault("keyMode")?.ToString()       ?? "node";
        var customKey     = s.GetValueOrDefault("customKey")?.ToString()     ?? string.Empty;
        var blockBehavior = s.GetValueOrDefault("blockBehavior")?.ToString() ?? "block";

        // Node, workflow and custom keys use different prefixes, so their stored timestamps never
        // collide.
        var resolvedKey = keyMode switch {
            "workflow" => $"wf_{ctx.WorkflowId}",
            "custom"   => $"custom_{customKey}",
            _          => $"node_{node.NodeId}"
        };

        // The stored value lives under the workflow id, so even a custom key is shared only within
        // one workflow.
        var stateKey = $"__cooldown_{resolvedKey}_lastPassedAt";

        if (ctx.ExecutionMode == ExecutionMode.Simulate) {
            // In simulate mode, never record — only report the remaining cooldown
            var storedLastPassed = await _store.GetAsync(ctx.WorkflowId, stateKey, ct);
            long simulatedRemaining = 0;
            // Unreadable stored timestamps count as no previous pass.
            if (storedLastPassed != null && DateTime.TryParse(storedLastPassed, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var lp)) {
                var elapsed = (long)(DateTime.UtcNow - lp).TotalMilliseconds;
                // For example a 60000 ms cooldown last passed 45000 ms ago leaves 15000 ms.
                simulatedRemaining = Math.Max(0, cooldownMs - elapsed);
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { passed = simulatedRemaining == 0, cooldownMs, simulatedRemaining, key = resolvedKey, simulated = true });
        }

        var now = DateTime.UtcNow;

        // Read last-passed timestamp from store
        DateTime? lastPassedAt = null;
        var storedTs = await _store.GetAsync(ctx.WorkflowId, stateKey, ct);
        if (storedTs != null && DateTime.TryParse(storedTs, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) {
            lastPassedAt = parsed;
        }

        if (lastPassedAt.HasValue) {
            var elapsed = (long)(now - lastPassedAt.Value).TotalMilliseconds;
            // Elapsed equal to the cooldown passes; for example 60000 ms elapsed with a 60000 ms
            // cooldown is clear.
            if (elapsed < cooldownMs) {
                var remaining = cooldownMs - elapsed;
                var endsAt    = lastPassedAt.Value.AddMilliseconds(cooldownMs).ToString("O");
                var blockMsg  = $"Cooldown active: {remaining:N0}ms remaining (key: {resolvedKey}, ends {endsAt}).";
                // Only exactly "fail" fails the step; any other value blocks. A blocked run does
                // not restart the window.
                return blockBehavior == "fail"
                    ? StepOutcome.Fail   (node.NodeId, node.NodeType, node.Label, blockMsg)
                    : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, blockMsg);
            }
        }

        // Cooldown clear — record new last-passed time
        await _store.SetAsync(ctx.WorkflowId, stateKey, now.ToString("O"), ct);
        // The read and write are separate store calls, so two runs at once can both pass.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { passed = true, cooldownMs, lastPassedAt = now.ToString("O"), key = resolvedKey });
    }
}
