/*
 * Waits for the incoming branches of a parallel section and merges their outputs once enough have
 * arrived. It gathers the outputs already recorded in the context for each input connection's
 * source node. It compares that count against the branch count a split node stored in the context
 * variables, and returns a blocked outcome until the count is reached.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class ParallelJoinExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "parallelJoin";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var splitNodeId = s.GetValueOrDefault("splitNodeId")?.ToString() ?? "";
        var mergeStrategy = s.GetValueOrDefault("mergeStrategy")?.ToString() ?? "array";

        // Collect outputs from all incoming edges
        var receivedOutputs = new List<object?>();
        foreach (var conn in node.Inputs)
        {
            if (ctx.NodeOutputs.TryGetValue(conn.SourceNodeId, out var output))
                receivedOutputs.Add(output);
        }

        // Check expected branch count from Split node
        var expectedBranches = 2; // default
        // The split node's count is used only when splitNodeId is set and the stored value parses
        // as an integer; otherwise the expected count is the number of input connections, never
        // below 2. Example: three inputs with two recorded outputs returns Blocked "Waiting for
        // branches: 2/3".
        if (!string.IsNullOrEmpty(splitNodeId)
            && ctx.Variables.TryGetValue($"__parallel_{splitNodeId}_branches", out var bc)
            && int.TryParse(bc?.ToString(), out var parsed))
        {
            expectedBranches = parsed;
        }
        else
        {
            expectedBranches = Math.Max(node.Inputs.Count, 2);
        }

        if (receivedOutputs.Count < expectedBranches)
        {
            // Not all branches have reported — block (wait for async completion)
            return Task.FromResult(
                StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    $"Waiting for branches: {receivedOutputs.Count}/{expectedBranches}"));
        }

        // All branches have reported — merge
        var merged = mergeStrategy switch
        {
            "first" => receivedOutputs.FirstOrDefault() ?? new { },
            "last" => receivedOutputs.LastOrDefault() ?? new { },
            _ => new { branches = receivedOutputs, merged = receivedOutputs.Count } // "array" default
        };

        return Task.FromResult(
            StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                synchronized = true,
                mergeStrategy,
                branchCount = receivedOutputs.Count,
                mergedAt = DateTime.UtcNow,
                result = merged
            }));
    }
}
