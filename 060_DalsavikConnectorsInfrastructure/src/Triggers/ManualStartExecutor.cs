/*
 * Completes the manual start node of a workflow immediately, emitting the run's trigger payload as
 * the node's successful output with its id, type and label.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class ManualStartExecutor : CapabilityExecutor
{
    public override string ConnectorId => "trigger";
    public override string CapabilityId => "manual";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext context,
        CancellationToken ct)
    {
        // Unlike the other trigger executors, the fallback output carries only a UTC timestamp,
        // with no source tag.
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
