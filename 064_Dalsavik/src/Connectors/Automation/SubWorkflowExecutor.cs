/*
 * Runs another stored workflow as a single step of the current run. The child's graph JSON is
 * fetched by id from the provider, parsed and run through the lazily resolved engine with one
 * attempt and the parent's execution mode, under a run id built from the parent's. A static
 * AsyncLocal counter tracks how deeply sub-workflows are nested along the current async call chain
 * and stops nesting at five levels; it is raised just before the child runs and put back
 * afterwards. The child's audit entries are copied into the parent's log tagged with the child id,
 * and the child's outputs are reshaped according to the node's outputMode setting.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

public sealed class SubWorkflowExecutor(
    ISubWorkflowProvider provider,
    Lazy<IExecutionEngine> engine) : CapabilityExecutor
{
    /// <summary>
    /// A top-level node sees depth 0 and starts its child at depth 1; a node seeing depth 5 fails,
    /// so at most five nested child levels ever run below a top-level workflow.
    /// </summary>
    private const int MaxRecursionDepth = 5;

    // AsyncLocal depth counter — tracks nesting per logical async call chain.
    private static readonly System.Threading.AsyncLocal<int> _depth = new();

    private readonly ISubWorkflowProvider _provider = provider;
    private readonly Lazy<IExecutionEngine> _engine = engine;

    public override string ConnectorId  => "automation";
    public override string CapabilityId => "subWorkflow";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance   node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // ── Recursion guard ───────────────────────────────────────────────────
        int depth = _depth.Value;
        if (depth >= MaxRecursionDepth)
        {
            return StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                $"SubWorkflow recursion limit ({MaxRecursionDepth}) reached. " +
                "Check for circular sub-workflow references.");
        }

        // ── Settings ──────────────────────────────────────────────────────────
        var childIdRaw = node.Settings.GetValueOrDefault("childWorkflowId")?.ToString();
        // A missing, non-numeric, zero or negative id fails here, so "12" passes while "abc" or
        // "0" stop the step before any lookup.
        if (!int.TryParse(childIdRaw, out int childId) || childId <= 0)
        {
            return StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                "SubWorkflow: 'childWorkflowId' is not configured. Set it in the node's Inspector panel.");
        }

        // Pass-through is on unless the setting is exactly the lowercase string "false"; a missing
        // setting, "False" or any other text leaves it on.
        bool passInput = node.Settings.GetValueOrDefault("passInput")?.ToString() != "false";
        // Any value other than "merged" or "summary" falls to the default arm of the output switch
        // below.
        string outputMode = node.Settings.GetValueOrDefault("outputMode")?.ToString() ?? "passthrough";

        Logger.LogDebug("[automation.subWorkflow] Entry — node='{NodeId}' childWorkflowId={ChildId} depth={Depth}",
            node.NodeId, childId, depth);

        // ── Load child graph ──────────────────────────────────────────────────
        string? childJson = await _provider.GetGraphJsonAsync(childId, ct);
        // A null from the provider is the only not-found signal; an empty string would go on to
        // parsing.
        if (childJson is null)
        {
            return StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                $"SubWorkflow: child workflow #{childId} not found.");
        }

        WorkflowDefinition childWorkflow;
        try
        {
            // Parse errors are logged with the exception and the child id, while the step result
            // carries only a generic message.
            childWorkflow = _engine.Value.ParseWorkflow(childJson);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.subWorkflow] Failed to parse child workflow #{ChildId} for node '{NodeId}'.", childId, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Unable to parse the child workflow. Check the workflow definition.");
        }

        // ── Resolve parent input for pass-through ─────────────────────────────
        object? parentInput = passInput ? ResolveInput(node, ctx) : null;

        // ── Increment depth before calling child ──────────────────────────────
        _depth.Value = depth + 1;
        // The depth was raised just above, after the parent input was resolved, so only code
        // inside the child run sees the higher value.
        ExecutionContext childCtx;
        try
        {
            // Each child gets a run id derived from the parent's, e.g. parent run "r42" and node
            // "n7" give "r42:subwf:n7".
            childCtx = await _engine.Value.RunAsync(
                childWorkflow,
                parentInput,
                new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 }, Mode = ctx.ExecutionMode },
                $"{ctx.RunId}:subwf:{node.NodeId}",
                ct);
        }
        finally
        {
            // Restoring the captured value instead of decrementing keeps the counter correct even
            // if the child threw or was cancelled.
            _depth.Value = depth; // restore regardless of success or failure
        }

        // ── Check child run state ─────────────────────────────────────────────
        if (childCtx.State is WorkflowRunState.Blocked or WorkflowRunState.AwaitingApproval)
        {
            // A child that stops for approval or arming is reported as a failure. This check
            // returns before the audit merge, so none of that child's entries reach the parent
            // log.
            return StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                $"SubWorkflow #{childId} requires operator approval or an arm signal. " +
                $"Child workflows must not contain Dangerous or ArmedRequired nodes.");
        }

        // ── Merge child audit log into parent (tagged) ────────────────────────
        foreach (var entry in childCtx.AuditLog)
        {
            // Each child entry is copied with its detail prefixed, e.g. child 12 turns "done" into
            // "[subwf:12] done".
            ctx.AuditLog.Add(new AuditEntry
            {
                NodeId     = entry.NodeId,
                Action     = entry.Action,
                Detail     = $"[subwf:{childId}] {entry.Detail}",
                IsError    = entry.IsError,
                Timestamp  = entry.Timestamp,
                OperatorId = entry.OperatorId
            });
        }

        // The failure check comes after the merge, so the parent log keeps the failed child's
        // trail.
        if (childCtx.State == WorkflowRunState.Failed)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"SubWorkflow #{childId} failed: {childCtx.ErrorMessage}");
        }

        // ── Format output ─────────────────────────────────────────────────────
        object? output = outputMode switch
        {
            "merged"  => (object?)childCtx.NodeOutputs,
            "summary" => new
            {
                childWorkflowId = childId,
                childRunId      = childCtx.RunId,
                status          = childCtx.State.ToString(),
                stepsCompleted  = childCtx.NodeOutputs.Count,
                completedAt     = childCtx.CompletedAt
            },
            _ => childCtx.NodeOutputs.Count > 0
                ? childCtx.NodeOutputs.Values.Last()
                : null
        };

        // "merged" returns the whole NodeOutputs collection, "summary" returns ids, state, output
        // count and completion time, and the default returns the last value in NodeOutputs'
        // enumeration order, or null if the child produced none.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }
}
