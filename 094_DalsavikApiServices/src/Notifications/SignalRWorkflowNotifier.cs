/*
 * Turns workflow-engine callbacks into WorkflowEvent objects and broadcasts them over SignalR.
 * Each method fills in an event type, a severity of "info", "success", "warning" or "error", and a
 * readable Message. It then hands the event to Push, which sends it to every client connected to
 * WorkflowHub under the method name "WorkflowEvent". Success flags choose both type and severity:
 * a failed step becomes StepFailed with "error" and no Output. Step messages use one-based
 * positions, so stepIndex 0 of 4 reads "1/4".
 */
using Microsoft.AspNetCore.SignalR;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;

namespace Dalsavik.Api.Services.Notifications;

/// <summary>
/// <see cref="IWorkflowNotifier"/> implementation that broadcasts
/// <see cref="WorkflowEvent"/> objects to all connected SignalR clients via
/// <see cref="WorkflowHub"/> using the "WorkflowEvent" method name.
/// </summary>
public sealed class SignalRWorkflowNotifier : IWorkflowNotifier, IExecutionNotifier
{
    /// <summary>
    /// The only state is the hub context used by Push. Nothing is tracked between calls, so each
    /// notification is an independent broadcast that callers may send in any order.
    /// </summary>
    private readonly IHubContext<WorkflowHub> _hub;

    /// <summary>
    /// IHubContext&lt;WorkflowHub&gt; lets this class, which is not itself a hub, reach the clients
    /// connected to WorkflowHub.
    /// </summary>
    public SignalRWorkflowNotifier(IHubContext<WorkflowHub> hub) => _hub = hub;

    /// <inheritdoc/>
    public Task WorkflowStartedAsync(string workflowId, string workflowName, int totalSteps)
        => Push(workflowId, new WorkflowEvent
        {
            EventType     = WorkflowEventType.WorkflowStarted,
            WorkflowId    = workflowId,
            WorkflowName  = workflowName,
            TotalSteps    = totalSteps,
            Success       = null,
            Severity      = "info",
            Message       = $"Workflow \"{workflowName}\" started ({totalSteps} steps)"
        });

    /// <inheritdoc/>
    public Task StepStartedAsync(string workflowId, string stepId, string stepType,
        string stepTitle, int stepIndex, int totalSteps)
        => Push(workflowId, new WorkflowEvent
        {
            EventType  = WorkflowEventType.StepStarted,
            WorkflowId = workflowId,
            StepId     = stepId,
            StepType   = stepType,
            StepTitle  = stepTitle,
            StepIndex  = stepIndex,
            TotalSteps = totalSteps,
            Severity   = "info",
            Message    = $"Running step {stepIndex + 1}/{totalSteps}: {stepTitle}"
        });

    /// <inheritdoc/>
    public Task StepCompletedAsync(string workflowId, string stepId, string stepType,
        string stepTitle, bool success, object? output, string? error,
        int stepIndex, int totalSteps)
        => Push(workflowId, new WorkflowEvent
        {
            EventType   = success ? WorkflowEventType.StepCompleted : WorkflowEventType.StepFailed,
            WorkflowId  = workflowId,
            StepId      = stepId,
            StepType    = stepType,
            StepTitle   = stepTitle,
            StepIndex   = stepIndex,
            TotalSteps  = totalSteps,
            Success     = success,
            Output      = success ? output : null,
            ErrorMessage = error,
            Severity    = success ? "success" : "error",
            Message     = success
                ? $"Step {stepIndex + 1}/{totalSteps} \"{stepTitle}\" completed"
                : $"Step {stepIndex + 1}/{totalSteps} \"{stepTitle}\" failed: {error}"
        });

    /// <inheritdoc/>
    public Task WorkflowCompletedAsync(string workflowId, string workflowName,
        bool success, string? error = null)
        => Push(workflowId, new WorkflowEvent
        {
            EventType    = success ? WorkflowEventType.WorkflowCompleted : WorkflowEventType.WorkflowFailed,
            WorkflowId   = workflowId,
            WorkflowName = workflowName,
            Success      = success,
            ErrorMessage = error,
            Severity     = success ? "success" : "error",
            Message      = success
                ? $"Workflow \"{workflowName}\" completed successfully"
                : $"Workflow \"{workflowName}\" failed: {error}"
        });

    /// <inheritdoc/>
    public Task CustomMessageAsync(string runId, string message, string severity = "info")
        => Push(runId, new WorkflowEvent
        {
            EventType  = WorkflowEventType.CustomMessage,
            WorkflowId = runId,
            Severity   = severity,
            Message    = message
        });

    /// <inheritdoc/>
    public Task StepAwaitingApprovalAsync(string runId, int workflowDefinitionId,
        string nodeId, string? nodeTitle)
        => Push(runId, new WorkflowEvent
        {
            EventType            = WorkflowEventType.StepAwaitingApproval,
            WorkflowId           = runId,
            RunId                = runId,
            WorkflowDefinitionId = workflowDefinitionId,
            StepId               = nodeId,
            StepTitle            = nodeTitle,
            Severity             = "warning",
            Message              = $"Step \"{nodeTitle}\" requires operator approval before continuing."
        });

    /// <inheritdoc/>
    public Task StepAwaitingArmAsync(string runId, int workflowDefinitionId,
        string nodeId, string? nodeTitle)
        => Push(runId, new WorkflowEvent
        {
            EventType            = WorkflowEventType.StepAwaitingArm,
            WorkflowId           = runId,
            RunId                = runId,
            WorkflowDefinitionId = workflowDefinitionId,
            StepId               = nodeId,
            StepTitle            = nodeTitle,
            Severity             = "error",
            Message              = $"Step \"{nodeTitle}\" requires arm signal before continuing."
        });

    /// <inheritdoc/>
    public Task StepAwaitingEventAsync(string runId, string nodeId,
        string? nodeTitle, string eventName)
        => Push(runId, new WorkflowEvent
        {
            EventType  = WorkflowEventType.StepAwaitingEvent,
            WorkflowId = runId,
            StepId     = nodeId,
            StepTitle  = nodeTitle,
            Severity   = "info",
            Message    = $"Step \"{nodeTitle}\" is waiting for external event \"{eventName}\"."
        });

    /// <inheritdoc/>
    public Task StepApprovedAsync(string runId, string nodeId, string operatorId,
        bool requiresArm)
        => Push(runId, new WorkflowEvent
        {
            EventType    = WorkflowEventType.StepApproved,
            WorkflowId   = runId,
            StepId       = nodeId,
            OperatorId   = operatorId,
            RequiresArm  = requiresArm,
            Severity     = requiresArm ? "warning" : "success",
            Message      = requiresArm
                ? $"Step \"{nodeId}\" approved by \"{operatorId}\". Arm signal required next."
                : $"Step \"{nodeId}\" approved by \"{operatorId}\"."
        });

    /// <inheritdoc/>
    public Task StepArmedAsync(string runId, string nodeId, string operatorId)
        => Push(runId, new WorkflowEvent
        {
            EventType    = WorkflowEventType.StepArmed,
            WorkflowId   = runId,
            StepId       = nodeId,
            OperatorId   = operatorId,
            Severity     = "success",
            Message      = $"Step \"{nodeId}\" armed by \"{operatorId}\"."
        });

    /// <inheritdoc/>
    public Task ApprovalTimeoutEscalatedAsync(EscalationEvent escalation)
        => Push(escalation.RunId, new WorkflowEvent
        {
            EventType                = WorkflowEventType.ApprovalTimeoutEscalated,
            WorkflowId               = escalation.RunId,
            WorkflowName             = escalation.WorkflowName,
            StepId                   = escalation.NodeId,
            Severity                 = "warning",
            Message                  = escalation.Target is null
                ? $"Approval timeout ({escalation.TimeoutSeconds}s) elapsed for step \"{escalation.NodeId}\" " +
                  $"after {escalation.ElapsedWaitSeconds}s. Operator action required."
                : $"Approval timeout ({escalation.TimeoutSeconds}s) elapsed for step \"{escalation.NodeId}\" " +
                  $"after {escalation.ElapsedWaitSeconds}s. Escalating to {escalation.Target.Kind} " +
                  $"\"{escalation.Target.Label}\".",
            ElapsedWaitSeconds       = escalation.ElapsedWaitSeconds,
            EscalationTargetKind     = escalation.Target?.Kind.ToString(),
            EscalationTargetValue    = escalation.Target?.Value,
            EscalationTargetLabel    = escalation.Target?.Label,
            RealWorldEffect          = escalation.RealWorldEffectSummary
        });

    /// <inheritdoc/>
    public Task ApprovalTimeoutAbortedAsync(string runId, string nodeId, string abortState)
        => Push(runId, new WorkflowEvent
        {
            EventType  = WorkflowEventType.ApprovalTimeoutAborted,
            WorkflowId = runId,
            StepId     = nodeId,
            Severity   = "error",
            Message    = $"Approval timeout aborted run \"{runId}\" at step \"{nodeId}\" (terminal state: {abortState})."
        });

    /// <inheritdoc/>
    public Task DeviceHealthChangedAsync(DeviceHealthEvent evt)
    {
        // Maps health status onto the severity words the other events use. Healthy is "success",
        // Degraded is "warning", and both Offline and Unknown are "error". Any other value falls
        // through to "info". The status names themselves are sent separately as strings in the
        // event below.
        var severity = evt.CurrentStatus switch
        {
            DeviceHealthStatus.Healthy   => "success",
            DeviceHealthStatus.Degraded  => "warning",
            DeviceHealthStatus.Offline   => "error",
            DeviceHealthStatus.Unknown   => "error",
            _                            => "info"
        };

        // Device events reuse the workflow event shape, and WorkflowId carries the device instance
        // id. For example, display name "Pump", Healthy to Degraded, reason "timeout" gives:
        // Device "Pump" health: Healthy → Degraded (timeout). With a null reason, the
        // parenthesised part is left out.
        return Push(evt.DeviceInstanceId, new WorkflowEvent
        {
            EventType          = WorkflowEventType.DeviceHealthChanged,
            WorkflowId         = evt.DeviceInstanceId,
            DeviceInstanceId   = evt.DeviceInstanceId,
            DeviceDisplayName  = evt.DisplayName,
            DevicePreviousStatus = evt.PreviousStatus.ToString(),
            DeviceCurrentStatus  = evt.CurrentStatus.ToString(),
            DeviceHealthReason   = evt.Reason,
            Severity           = severity,
            Message            = $"Device \"{evt.DisplayName}\" health: {evt.PreviousStatus} → {evt.CurrentStatus}" +
                                 (evt.Reason is null ? string.Empty : $" ({evt.Reason})")
        });
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    private async Task Push(string workflowId, WorkflowEvent evt)
    {
        // Broadcast to all connected clients.
        await _hub.Clients.All.SendAsync("WorkflowEvent", evt);
    }
}
