/*
 * Completes the gpio "edge" capability step by returning the trigger payload as a successful
 * outcome.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Gpio;

public sealed class GpioEdgeTriggerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "gpio";
    public override string CapabilityId => "edge";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Without a trigger payload, it substitutes an object holding the current UTC time and a
        // fixed source name.
        var payload = ctx.TriggerPayload ?? new { timestamp = DateTime.UtcNow, source = "gpioEdge" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
