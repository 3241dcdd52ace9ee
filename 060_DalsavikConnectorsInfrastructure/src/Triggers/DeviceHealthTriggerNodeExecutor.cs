/*
 * Completes the device-health trigger node of a workflow by copying the run's trigger payload into
 * a successful step outcome under this node's id, type and label.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class DeviceHealthTriggerNodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "trigger";
    public override string CapabilityId => "deviceHealth";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext context,
        CancellationToken ct)
    {
        // With no trigger payload in the context, the output is the current UTC time tagged
        // "deviceHealth".
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "deviceHealth" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
