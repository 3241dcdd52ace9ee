/*
 * Workflow step that records an approve or reject decision on an existing approval request through
 * the shared ApprovalStore. Node settings take priority, and the step's resolved JSON input fills
 * only fields left empty. Dry runs return a simulated decision before any validation. Real runs
 * require an ID and a decision, then call DecideAsync, and a null result, a non-Ok result or an
 * exception each becomes a failed step.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Records an approval or rejection decision (used when an approver responds externally).
/// </summary>
public sealed class DecideApprovalExecutor : CapabilityExecutor
{
    public override string ConnectorId => "approval";
    public override string CapabilityId => "decideApproval";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var approvalId = s.GetValueOrDefault("approvalId")?.ToString() ?? "";
        var decision   = s.GetValueOrDefault("decision")?.ToString() ?? "";
        var comments   = s.GetValueOrDefault("comments")?.ToString() ?? "";
        // "workflow" is both the default and the marker for unset, so an explicit decidedBy of
        // "workflow" can still be replaced by the input's decidedBy.
        var decidedBy  = s.GetValueOrDefault("decidedBy")?.ToString() ?? "workflow";

        var input = ResolveInput(node, ctx);
        // Non-object input such as an array, a string or null is ignored. A JSON null property
        // makes GetString return null, and the ?? keeps the current value.
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(approvalId) && je.TryGetProperty("approvalId", out var aid))
                approvalId = aid.GetString() ?? approvalId;
            if (string.IsNullOrEmpty(decision) && je.TryGetProperty("decision", out var dec))
                decision = dec.GetString() ?? decision;
            if (string.IsNullOrEmpty(comments) && je.TryGetProperty("comments", out var cmt))
                comments = cmt.GetString() ?? comments;
            if (decidedBy == "workflow" && je.TryGetProperty("decidedBy", out var db))
                decidedBy = db.GetString() ?? decidedBy;
        }

        // Dry run is checked before the required-field checks, so it succeeds even with no ID or
        // decision and substitutes placeholder values for the missing ones.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId = string.IsNullOrEmpty(approvalId) ? "appr-dry-run-001" : approvalId,
                decision   = string.IsNullOrEmpty(decision) ? "approved" : decision,
                decidedBy,
                decidedAt  = DateTime.UtcNow.ToString("o"),
                comments,
                recorded   = true,
                dryRun     = true
            });
        }

        // Whitespace-only settings count as set during the input merge above, so they keep the
        // input value out and then fail here.
        if (string.IsNullOrWhiteSpace(approvalId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Approval ID is required.");

        if (string.IsNullOrWhiteSpace(decision))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Decision is required. Use 'approved' or 'rejected'.");

        try
        {
            // The decision context is built only from null, default and false values, so the store
            // receives no identity or role data from this step.
            var result = await ApprovalStore.Instance.DecideAsync(
                approvalId, decision, decidedBy, comments,
                new ApproverDecisionContext(null, null, null, default(UserRole?), false, false));
            if (result == null)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Approval request not found: {approvalId}");
            }

            if (!result.Ok)
            {
                return StepOutcome.Fail(
                    node.NodeId, node.NodeType, node.Label,
                    result.ErrorMessage ?? "Unable to record the approval decision.");
            }

            // The output reflects the stored record, so decision is the record's Status rather
            // than the raw input string.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId = result.Record.ApprovalId,
                decision   = result.Record.Status,
                approver   = result.Record.Approver,
                decidedBy  = result.Record.DecidedBy,
                decidedAt  = result.Record.DecidedAt,
                comments   = result.Record.Comments,
                recorded   = true
            });
        }
        catch (ArgumentException ex)
        {
            // Argument errors from the store are returned with their own message. Any other
            // exception goes to FailUser below with a fixed message and Warning log level.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
        }
        catch (Exception ex)
        {
            return FailUser(
                node,
                "Unable to record the approval decision. Verify the approval ID and decision value.",
                ex,
                LogLevel.Warning,
                null);
        }
    }
}
