/*
 * Checks a workflow's slots or graph against the deployment's node availability and returns a
 * WorkflowDeploymentValidation that lists blocked node types and MCP transport issues.
 * ValidateSlots gathers the node types the slots require. In cloud mode only, it also gathers
 * transport problems. ApplyCloudConstraints runs that validation, then ClearBlockedSlotSignals
 * removes the offending signals from the WorkflowSlots in place.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Deployment;

/// <summary>
/// Validates a workflow design against the active deployment (cloud vs local).
/// </summary>
public sealed class WorkflowDeploymentGuard
{
    private readonly IWorkflowNodeAvailability _availability;

    public WorkflowDeploymentGuard(IWorkflowNodeAvailability availability)
    {
        _availability = availability;
    }

    public IWorkflowNodeAvailability Availability => _availability;

    public WorkflowDeploymentValidation ValidateSlots(WorkflowSlots slots)
    {
        var required = WorkflowSlotNodePlanner.DiscoverRequiredNodeTypes(slots);
        var blocked = _availability.GetUnavailable(required).ToList();

        foreach (var id in required)
        {
            // This second pass catches types that IsNodeAvailable rejects but GetUnavailable did
            // not report. The match is case-insensitive, so a type reported by both is added only
            // once.
            if (!_availability.IsNodeAvailable(id) &&
                !blocked.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                blocked.Add(id);
            }
        }

        // A non-cloud deployment never reports transport issues, so only blocked node types can
        // block it.
        var transportIssues = _availability.IsCloud ? DiscoverTransportIssues(slots) : Array.Empty<string>();
        if (blocked.Count == 0 && transportIssues.Count == 0)
        {
            return WorkflowDeploymentValidation.Ok;
        }

        return new WorkflowDeploymentValidation
        {
            BlockedNodeTypes = blocked,
            TransportIssues = transportIssues
        };
    }

    public WorkflowDeploymentValidation ValidateGraph(WorkflowGraph graph)
    {
        // Outside cloud mode the graph is accepted without consulting availability. In cloud mode,
        // blank adaptor ids are skipped rather than counted as blocked.
        if (!_availability.IsCloud)
        {
            return WorkflowDeploymentValidation.Ok;
        }

        var nodeTypes = graph.Nodes
            .Select(n => n.Data.AdaptorId)
            .Where(id => !string.IsNullOrWhiteSpace(id));

        var blocked = _availability.GetUnavailable(nodeTypes);

        if (blocked.Count == 0)
        {
            return WorkflowDeploymentValidation.Ok;
        }

        return new WorkflowDeploymentValidation { BlockedNodeTypes = blocked };
    }

    public void ClearBlockedSlotSignals(WorkflowSlots slots, WorkflowDeploymentValidation validation)
    {
        if (!validation.IsBlocked)
        {
            return;
        }

        WorkflowSlotNodePlanner.ClearSlotSignalsForNodeTypes(slots, validation.BlockedNodeTypes);

        // The match is on the text, so any issue added by DiscoverTransportIssues must keep the
        // word stdio for its signals to be cleared.
        foreach (var issue in validation.TransportIssues)
        {
            if (issue.Contains("stdio", StringComparison.OrdinalIgnoreCase))
            {
                WorkflowSlotNodePlanner.ClearMcpStdioSignals(slots);
            }
        }
    }

    /// <summary>Drops cloud-incompatible slot signals before workflow design / JSON merge.</summary>
    public WorkflowDeploymentValidation ApplyCloudConstraints(WorkflowSlots slots)
    {
        // The validation is returned even after clearing, so callers still get the blocked list
        // for the message even though the slots no longer carry those signals.
        var validation = ValidateSlots(slots);
        if (!validation.IsBlocked)
        {
            return validation;
        }

        ClearBlockedSlotSignals(slots, validation);
        return validation;
    }

    private static IReadOnlyList<string> DiscoverTransportIssues(WorkflowSlots slots)
    {
        var issues = new List<string>();

        // With no MCP command, tool name or SSE URL, no MCP step is configured and there is
        // nothing to check.
        if (string.IsNullOrEmpty(slots.McpCommand) &&
            string.IsNullOrEmpty(slots.McpToolName) &&
            string.IsNullOrEmpty(slots.McpSseUrl))
        {
            return issues;
        }

        // Stdio is flagged when no SSE URL is set and either the transport is stdio or a command
        // is given. For example, McpCommand "npx" with an empty McpSseUrl yields the issue, while
        // any SSE URL suppresses it.
        if (string.IsNullOrEmpty(slots.McpSseUrl) &&
            (string.Equals(slots.McpTransport, "stdio", StringComparison.OrdinalIgnoreCase) ||
             !string.IsNullOrEmpty(slots.McpCommand)))
        {
            // This issue is checked only in cloud mode, and the text contains "stdio", which
            // ClearBlockedSlotSignals looks for.
            issues.Add(
                "**MCP stdio transport** (local `npx` / process spawn) is on-premises only. " +
                "In cloud mode use **SSE/HTTP** — set `mcpTransport` to `sse` and provide `mcpSseUrl`.");
        }

        return issues;
    }
}
