using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class EmailReceivedTriggerNodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "trigger";
    public override string CapabilityId => "emailReceived";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext context,
        CancellationToken ct)
    {
        // Passes the received email through; without it, a timestamp tagged "email" lets
        // downstream steps tell the source apart.
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "email" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
