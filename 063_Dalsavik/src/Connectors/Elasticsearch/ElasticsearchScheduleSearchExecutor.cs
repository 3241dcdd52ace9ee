/*
 * Trigger executor for the "elastic" connector's scheduled-search capability, mirroring the
 * new-document executor except for its dry-run shape. It completes synchronously through finished
 * tasks. It either returns a dry-run placeholder or passes the node's resolved input through as
 * output.
 */
using Dalsavik.Connector.Elasticsearch;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchScheduleSearchExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "scheduleSearch";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        // A dry run reports the current UTC time, an empty hits array and an IsDryRun flag instead
        // of resolving input.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(ElasticsearchExecutorHelpers.DryRun(node, new { TickAt = DateTimeOffset.UtcNow, Hits = Array.Empty<object>(), IsDryRun = true }));

        var payload = ResolveInput(node, ctx);
        // A null resolved input fails the step with a fixed message.
        if (payload is null)
            return Task.FromResult(ElasticsearchExecutorHelpers.Fail(node, "Trigger payload is missing."));

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
