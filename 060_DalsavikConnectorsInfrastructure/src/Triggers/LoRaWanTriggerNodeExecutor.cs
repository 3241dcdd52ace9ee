/*
 * Resolves the LoRaWAN trigger node of a workflow run by handing the execution context's trigger
 * payload on as a successful outcome for this node's id, type and label.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class LoRaWanTriggerNodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "trigger";
    public override string CapabilityId => "lorawan";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext context,
        CancellationToken ct)
    {
        // Without a trigger payload in the context, the output is the current UTC time tagged
        // "lorawan".
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "lorawan" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
