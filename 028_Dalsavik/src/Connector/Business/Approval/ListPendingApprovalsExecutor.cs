/*
 * Reads approver, status and result-cap settings from the node, then either returns a fixed sample
 * list in dry-run mode or queries the shared approval store. Each returned row gets an approval
 * URL built from the device's notification config. Both success paths report requiresUpdates as
 * true, and any exception in the query or mapping becomes a user-facing failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Lists pending approval requests filtered by approver and status.
/// </summary>
public sealed class ListPendingApprovalsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "approval";
    public override string CapabilityId => "listPendingApprovals";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // A missing approver setting stays null and is passed to the store as-is.
        var approver = node.Settings.GetValueOrDefault("approver")?.ToString();
        var status = node.Settings.GetValueOrDefault("status")?.ToString() ?? "pending";
        // A missing or unparsable value falls back to 50 ("abc" gives 50, "20" gives 20), while
        // zero or negative numbers pass through unchanged.
        var maxResults = int.TryParse(node.Settings.GetValueOrDefault("maxResults")?.ToString(), out var n) ? n : 50;

        // Dry run touches neither the store nor the device config.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalIds = new[] { new { approvalId = "appr-dry-run-001", title = "Sample approval", status = "pending", approver = approver ?? "manager@company.example" } },
                totalCount = 1,
                requiresUpdates = true,
                dryRun = true
            });
        }

        try
        {
            var rows = await ApprovalStore.Instance.ListAsync(approver, status, maxResults);
            var notifyConfig = ApprovalNotificationConfig.FromDevice(device);
            // ToList materialises the rows once, so totalCount always matches the list returned.
            var result = rows.Select(r => new
            {
                approvalId = r.ApprovalId,
                title = r.Title,
                description = r.Description,
                approver = r.Approver,
                priority = r.Priority,
                category = r.Category,
                status = r.Status,
                createdAt = r.CreatedAt,
                expiresAt = r.ExpiresAt,
                approvalUrl = notifyConfig.BuildApprovalUrl(r.ApprovalId)
            }).ToList();

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalIds = result,
                totalCount = result.Count,
                requiresUpdates = true
            });
        }
        catch (Exception ex)
        {
            // The exception goes along with the generic message rather than being shown to the
            // user.
            return FailUser(node, "Unable to list approval requests. Check filter settings and try again.", ex);
        }
    }
}
