/*
 * Completes the cron trigger node of a workflow run at once. It passes the run's trigger payload
 * through as the node's successful output, with no waiting or I/O.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class CronTriggerNodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "trigger";
    public override string CapabilityId => "cron";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext context,
        CancellationToken ct)
    {
        // If the context holds no trigger payload, the output is the current UTC time tagged with
        // source "cron".
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "cron" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
