/*
 * Pauses a pipeline until a named event arrives. A missing or blank eventName setting fails the
 * step. A dry run completes at once with a payload marked as simulated. Any other mode returns an
 * outcome that asks the engine to await the event.
 */
using Dalsavik.Connector.Automation;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class WaitForEventExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "waitForEvent";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var eventName = (node.Settings.GetValueOrDefault("eventName") ?? null)?.ToString();

        if (string.IsNullOrWhiteSpace(eventName))
        {
            return Task.FromResult(StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                "Event name is required."));
        }

        // DryRun fake-complete (WaitForEvent is implied-blocking — honours simulated completion).
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return Task.FromResult(StepOutcome.Ok(
                node.NodeId, node.NodeType, node.Label,
                new { eventName, dryRun = true, simulated = true }));
        }

        // No waiting happens here: the step ends immediately and passes the event name back inside
        // the AwaitEvent outcome.
        return Task.FromResult(StepOutcome.AwaitEvent(node.NodeId, node.NodeType, node.Label, eventName));
    }
}
