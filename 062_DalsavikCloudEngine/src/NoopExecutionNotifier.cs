/*
 * Fulfils the execution notifier contract by ignoring every callback and returning an
 * already-completed task, so engine code can await notifications with no receiver present.
 * Registering it as the notifier silences all run, step, approval, arm, event, escalation and
 * device-health reports.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// <see cref="IExecutionNotifier"/> that discards all execution notifications.
/// </summary>
public sealed class NoopExecutionNotifier : IExecutionNotifier
{
    /// <summary>
    /// Task.CompletedTask is a cached finished task, so awaiting it adds no wait and no allocation.
    /// </summary>
    public Task WorkflowStartedAsync(string runId, string workflowName, int totalSteps)
        => Task.CompletedTask;

    public Task StepStartedAsync(string runId, string nodeId, string nodeType, string title, int stepIndex, int totalSteps)
        => Task.CompletedTask;

    public Task StepCompletedAsync(
        string runId, string nodeId, string nodeType, string title,
        bool success, object? output, string? error, int stepIndex, int totalSteps)
        => Task.CompletedTask;

    /// <summary>
    /// Approval and arm pauses raise no notification here; all arguments are ignored.
    /// </summary>
    public Task StepAwaitingApprovalAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle)
        => Task.CompletedTask;

    public Task StepAwaitingArmAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle)
        => Task.CompletedTask;

    public Task StepAwaitingEventAsync(string runId, string nodeId, string nodeTitle, string eventName)
        => Task.CompletedTask;

    public Task WorkflowCompletedAsync(string runId, string workflowName, bool success, string? error = null)
        => Task.CompletedTask;

    public Task StepApprovedAsync(string runId, string nodeId, string operatorId, bool requiresArm)
        => Task.CompletedTask;

    public Task StepArmedAsync(string runId, string nodeId, string operatorId)
        => Task.CompletedTask;

    /// <summary>
    /// The escalation event is dropped without being read.
    /// </summary>
    public Task ApprovalTimeoutEscalatedAsync(EscalationEvent escalation)
        => Task.CompletedTask;

    public Task ApprovalTimeoutAbortedAsync(string runId, string nodeId, string abortState)
        => Task.CompletedTask;

    /// <summary>
    /// Device health changes are discarded like every other notification.
    /// </summary>
    public Task DeviceHealthChangedAsync(DeviceHealthEvent evt)
        => Task.CompletedTask;
}
