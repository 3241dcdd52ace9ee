/*
 * Marks the start of a parallel section: it records the branch count under a context variable
 * keyed by this node's id, which the join executor reads through its splitNodeId setting, and
 * passes the input through as payload.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class ParallelSplitExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "parallelSplit";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // Values below 2 or not parseable as integers become 2, so "1" and "abc" both yield 2.
        var branchCount = int.TryParse(s.GetValueOrDefault("branchCount")?.ToString(), out var bc) && bc >= 2 ? bc : 2;
        var input = ResolveInput(node, ctx);

        // Store parallel branch count in context so Join can validate
        ctx.Variables[$"__parallel_{node.NodeId}_branches"] = branchCount;

        return Task.FromResult(
            StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                split = true,
                branchCount,
                splitAt = DateTime.UtcNow,
                payload = input
            }));
    }
}
