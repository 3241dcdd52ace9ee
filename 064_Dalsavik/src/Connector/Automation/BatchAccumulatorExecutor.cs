/*
 * Collects step inputs per workflow and node into an in-memory batch and releases them together. A
 * batch is released once enough inputs have arrived or the first one has waited long enough. Each
 * call appends its input to the shared state for its key under that state's lock and returns
 * Blocked until a trigger fires. The call that fires returns Ok with the drained items. The static
 * dictionary keeps batches across calls and executor instances for the life of the process.
 */
using System.Collections.Concurrent;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

public sealed class BatchAccumulatorExecutor : CapabilityExecutor {
    // In-process batch state
    private static readonly ConcurrentDictionary<string, BatchState> _batches = new();

    private sealed class BatchState {
        public readonly List<object>   Items   = new();
        public readonly object         Lock    = new();
        public DateTime? FirstAddedAt;
        public DateTime LastAddedAt;
    }

    public override string ConnectorId   => "automation";
    public override string CapabilityId  => "batchAccumulator";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) {

        var s           = node.Settings;
        // A missing, unparsable, zero or negative batchSize falls back to 10. The same inputs for
        // timeoutMs give 0, which turns the time trigger off.
        var batchSize   = int.TryParse(s.GetValueOrDefault("batchSize")?.ToString(), out var bs) && bs > 0 ? bs : 10;
        var timeoutMs   = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var tms) && tms > 0 ? tms : 0;
        var input       = ResolveInput(node, ctx);

        // Simulation reports a one-item triggered batch and leaves the shared state untouched.
        if (ctx.ExecutionMode == ExecutionMode.Simulate)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { batch = new[]  { input }, count = 1, batchSize, triggered = true }));

        var key   = $"{ctx.WorkflowId}:{node.NodeId}";
        var state = _batches.GetOrAdd(key, _ => new BatchState());

        lock (state.Lock) {
            state.Items.Add(input);
            state.LastAddedAt = DateTime.UtcNow;
            state.FirstAddedAt ??= state.LastAddedAt;

            var triggered = state.Items.Count >= batchSize;
            // The timeout is checked only when an item arrives. With timeoutMs 5000, an item at 0s
            // and another at 6s release a two-item batch.
            if (!triggered && timeoutMs > 0 && state.FirstAddedAt.HasValue)
                if ((DateTime.UtcNow - state.FirstAddedAt.Value).TotalMilliseconds >= timeoutMs)
                    triggered = true;

            if (!triggered)
                return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    $"Batch accumulating: {state.Items.Count}/{batchSize}"));

            // Drain and emit
            var batch = state.Items.ToList();
            state.Items.Clear();
            // Clearing the start time lets the next item open a fresh timeout window through the
            // ??= above.
            state.FirstAddedAt = null;

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { batch, count = batch.Count, batchSize, triggeredAt = DateTime.UtcNow }));
        }
    }
}
