using Microsoft.AspNetCore.SignalR;

namespace Dalsavik.Api.Services.Notifications;

/// <summary>
/// SignalR hub for pushing real-time workflow execution events to Studio clients.
/// </summary>
public class WorkflowHub : Hub
{
    /// <summary>Clients may join a workflow-specific group to receive targeted events.</summary>
    public async Task JoinWorkflow(string workflowId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, WorkflowGroup(workflowId));
    }

    public async Task LeaveWorkflow(string workflowId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, WorkflowGroup(workflowId));
    }

    /// <summary>
    /// Group names are "workflow:" plus the ID, e.g. "workflow:42"; join and leave must pass the
    /// same ID string to match.
    /// </summary>
    public static string WorkflowGroup(string workflowId) => $"workflow:{workflowId}";
}
