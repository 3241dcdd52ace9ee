/*
 * Applies a step's reported outcome to the shared circuit record for this workflow and key. A
 * success closes the circuit and clears its count and open time from any state. A failure adds to
 * the count and opens the circuit when the threshold is reached or when the circuit was HalfOpen.
 * Key and outcome are validated before the dry-run check, so dry runs still fail on bad settings.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CircuitBreaker;

public sealed class CircuitBreakerRecordResultExecutor : CapabilityExecutor
{
    public override string ConnectorId => "circuitBreaker";
    public override string CapabilityId => "recordResult";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var key = node.Settings.GetValueOrDefault("key")?.ToString() ?? "";
        var outcome = node.Settings.GetValueOrDefault("outcome")?.ToString() ?? "";
        var failureThreshold = int.TryParse(node.Settings.GetValueOrDefault("failureThreshold")?.ToString(), out var threshold)
            ? threshold
            : 5;
        var input = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(key))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Circuit Key is required.");

        // This is an exact, case-sensitive match, so 'Success' is rejected.
        if (outcome != "success" && outcome != "failure")
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Outcome must be 'success' or 'failure'.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, state = "Closed", failureCount = 0, dryRun = true });

        var record = CircuitBreakerStore.Get(CircuitBreakerStore.BuildKey(ctx.WorkflowId, key));
        CircuitState state;
        int failureCount;

        lock (record)
        {
            if (outcome == "success")
            {
                record.State = CircuitState.Closed;
                record.FailureCount = 0;
                record.OpenedAt = null;
            }
            else
            {
                record.FailureCount++;

                // With the default threshold of 5, failures one to four leave a Closed circuit
                // Closed and the fifth opens it; in HalfOpen a single failure reopens it. Failures
                // while already Open restamp OpenedAt, restarting the open period the guard
                // measures.
                if (record.State == CircuitState.HalfOpen || record.FailureCount >= failureThreshold)
                {
                    record.State = CircuitState.Open;
                    record.OpenedAt = DateTimeOffset.UtcNow;
                }
            }

            state = record.State;
            failureCount = record.FailureCount;
        }

        await Task.CompletedTask;

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, state = state.ToString(), failureCount, input });
    }
}
