/*
 * Workflow step that reassigns a pending approval to a new approver via
 * ApprovalStore.EscalateAsync. When the device's notification channel is not inbox, it also passes
 * an escalation notice to ApprovalNotificationHelper.SendAsync. Settings take priority, and the
 * resolved JSON input fills an empty approval ID or new approver. Dry runs return simulated output
 * before any validation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Escalates an approval request to a new approver when no decision is made.
/// </summary>
public sealed class EscalateApprovalExecutor : CapabilityExecutor
{
    public override string ConnectorId => "approval";
    public override string CapabilityId => "escalateApproval";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var approvalId  = s.GetValueOrDefault("approvalId")?.ToString() ?? "";
        var newApprover = s.GetValueOrDefault("newApprover")?.ToString() ?? "";
        // The reason comes only from settings, because the input merge below does not read it.
        var reason      = s.GetValueOrDefault("reason")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(approvalId) && je.TryGetProperty("approvalId", out var aid))
                approvalId = aid.GetString() ?? approvalId;
            if (string.IsNullOrEmpty(newApprover) && je.TryGetProperty("newApprover", out var na))
                newApprover = na.GetString() ?? newApprover;
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // No validation runs before this point, so dry-run output may echo empty approvalId
            // and newApprover values.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId,
                newApprover,
                escalatedFrom   = "manager@company.example",
                escalatedAt     = DateTime.UtcNow.ToString("o"),
                notificationSent = true,
                dryRun          = true
            });
        }

        if (string.IsNullOrWhiteSpace(approvalId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Approval ID is required.");

        if (string.IsNullOrWhiteSpace(newApprover))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "New approver is required for escalation.");

        try
        {
            var result = await ApprovalStore.Instance.EscalateAsync(approvalId, newApprover, reason);
            // A null result is the only failure signal from the store here, and the step reports
            // it as not found or already decided.
            if (result == null)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Approval request not found or already decided: {approvalId}");
            }

            // The config is read only after the escalation returns a result, so a null result or a
            // thrown store error never reaches the notification path.
            var config = ApprovalNotificationConfig.FromDevice(device);
            // Inbox is the default channel, so devices without a notificationChannel setting skip
            // SendAsync entirely.
            if (config.Channel != ApprovalNotificationConfig.ChannelInbox)
            {
                var approvalUrl = config.BuildApprovalUrl(approvalId);
                // The notice always uses priority "high" and category "escalation", with the
                // reason as its description and the new approver in the Approver field.
                await ApprovalNotificationHelper.SendAsync(
                    config,
                    new ApprovalNotificationHelper.NotificationContext(
                        approvalId,
                        "Escalated approval — action required",
                        reason,
                        newApprover,
                        "high",
                        "escalation",
                        approvalUrl),
                    ct);
            }

            // The store's result object is returned as the step output.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages become the step error word for word. All other
            // exceptions go to FailUser with a generic message at Warning level.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
        }
        catch (Exception ex)
        {
            return FailUser(
                node,
                "Unable to escalate the approval. Check the approval ID and escalation settings.",
                ex,
                LogLevel.Warning,
                null);
        }
    }
}
