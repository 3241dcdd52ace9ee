/*
 * Decides whether a guarded step may run by reading the shared record for this workflow's circuit
 * key. Under the record's lock it promotes an Open circuit to HalfOpen once the open duration has
 * passed. It then lets Closed and HalfOpen through and returns Blocked for Open.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CircuitBreaker;

public sealed class CircuitBreakerGuardExecutor : CapabilityExecutor
{
    public override string ConnectorId => "circuitBreaker";
    public override string CapabilityId => "guard";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var key = node.Settings.GetValueOrDefault("key")?.ToString() ?? "";
        // Missing or unparsable values fall back to 30; zero or negative values parse as given, so
        // with 0 an Open circuit turns HalfOpen on the very next check.
        var openDuration = int.TryParse(node.Settings.GetValueOrDefault("openDurationSeconds")?.ToString(), out var durationSeconds)
            ? durationSeconds
            : 30;
        var input = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(key))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Circuit Key is required.");

        // Dry runs return a fixed Closed result and never touch the store, so no record is
        // created.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, allowed = true, state = "Closed", failureCount = 0, dryRun = true });

        var record = CircuitBreakerStore.Get(CircuitBreakerStore.BuildKey(ctx.WorkflowId, key));
        bool allowed;
        CircuitState state;
        int failureCount;

        lock (record)
        {
            // This is the only place Open becomes HalfOpen. Example: a circuit opened 40 seconds
            // ago with a 30-second duration becomes HalfOpen; a null OpenedAt counts as zero
            // elapsed.
            if (record.State == CircuitState.Open && (DateTimeOffset.UtcNow - (record.OpenedAt ?? DateTimeOffset.UtcNow)).TotalSeconds >= openDuration)
                record.State = CircuitState.HalfOpen;

            allowed = record.State != CircuitState.Open;
            state = record.State;
            failureCount = record.FailureCount;
        }

        await Task.CompletedTask;

        if (!allowed)
            return StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, $"Circuit '{key}' is open.");

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, allowed = true, state = state.ToString(), failureCount, input });
    }
}
