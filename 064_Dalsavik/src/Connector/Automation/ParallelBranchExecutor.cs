/*
 * Validates a list of branch names, fans the node's input out to one task per branch, then folds
 * the branch results into one output chosen by the merge strategy. Settings and the branch JSON
 * are checked before simulation mode is considered, so bad configuration fails in both modes. In
 * simulation mode only the branch count and strategy are reported. Each branch echoes the same
 * input with status completed.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class ParallelBranchExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "parallelBranch";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        var branchesJson = s.GetValueOrDefault("branches")?.ToString();
        var mergeStrategy = s.GetValueOrDefault("mergeStrategy")?.ToString() ?? "merge";
        // Falls back to 60000 ms when timeoutMs is missing or not an integer.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 60000;

        if (string.IsNullOrWhiteSpace(branchesJson))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Branches configuration is required (JSON array of branch names/labels).");

        string[] branchNames;
        try
        {
            // A JSON null literal deserializes to null and becomes an empty array, which the next
            // check rejects; non-string elements make deserialization throw and land in the catch
            // below.
            branchNames = System.Text.Json.JsonSerializer.Deserialize<string[]>(branchesJson) ?? [];
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] Branches JSON invalid.", ConnectorId, CapabilityId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Branches must be a JSON array of strings, e.g. [\"Branch A\", \"Branch B\"].");
        }

        if (branchNames.Length == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "At least one branch is required.");

        // Simulation mode
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                branches = branchNames.Length,
                mergeStrategy,
                simulated = true
            });
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        try
        {
            // Simulate parallel execution — each branch returns its input
            var tasks = branchNames.Select(async (branchName, idx) =>
            {
                try
                {
                    await Task.Yield();
                    return new { branch = branchName, index = idx, status = "completed", result = input };
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "[automation.parallelBranch] Branch '{Branch}' failed for node '{NodeId}'.",
                        branchName, node.NodeId);
                    return new { branch = branchName, index = idx, status = "failed", result = (object?)"Branch failed. Check workflow logs for details." };
                }
            }).ToArray();

            var results = await Task.WhenAll(tasks);

            // Apply merge strategy
            var merged = mergeStrategy switch
            {
                "firstSuccess" => results.FirstOrDefault(r => r.status == "completed") ?? (object)new { error = "No branch succeeded" },
                "array" => results,
                _ => results.ToDictionary(r => $"branch_{r.index}", r => (object)r) // merge produces a JS object keyed by branch index
            };

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, merged);
        }
        catch (OperationCanceledException)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Parallel execution timed out after {timeoutMs}ms.");
        }
    }
}
