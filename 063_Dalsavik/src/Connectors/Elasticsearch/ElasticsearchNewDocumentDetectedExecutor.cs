/*
 * Trigger executor for the "elastic" connector's new-document capability, and it completes
 * synchronously by wrapping each outcome in a finished task. A dry run returns a fixed
 * placeholder. Otherwise the input resolved for the node becomes the step output, and a null input
 * fails the step.
 */
using Dalsavik.Connector.Elasticsearch;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchNewDocumentDetectedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "newDocumentDetected";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        // A dry run skips input resolution and reports the current UTC time, an empty document and
        // an IsDryRun flag.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(ElasticsearchExecutorHelpers.DryRun(node, new { TickAt = DateTimeOffset.UtcNow, Document = new { }, IsDryRun = true }));

        var payload = ResolveInput(node, ctx);
        // A null resolved input becomes a failed step, not an empty success.
        if (payload is null)
            return Task.FromResult(ElasticsearchExecutorHelpers.Fail(node, "Trigger payload is missing."));

        // The resolved payload object itself becomes this step's output.
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
