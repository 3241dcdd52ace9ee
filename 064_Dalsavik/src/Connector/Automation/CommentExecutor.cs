/*
 * Passes its resolved input through unchanged as an Ok outcome, whatever the settings, device or
 * execution mode.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

public sealed class CommentExecutor : CapabilityExecutor {
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "comment";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) =>
        Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            ResolveInput(node, ctx)));
}
