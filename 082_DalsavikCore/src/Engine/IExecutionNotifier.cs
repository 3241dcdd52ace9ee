using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Receives progress events from the engine. stepIndex and totalSteps let listeners show where a
/// step sits within the run.
/// </summary>
public interface IExecutionNotifier
{
    Task WorkflowStartedAsync(string runId, string workflowName, int totalSteps);
    Task StepStartedAsync(string runId, string nodeId, string nodeType, string title, int stepIndex, int totalSteps);
    Task StepCompletedAsync(string runId, string nodeId, string nodeType, string title, bool success, object? output, string? error, int stepIndex, int totalSteps);
    /// <summary>
    /// Approval and arm notices carry the workflow definition id, which the other step events do
    /// not carry; they only have the run id.
    /// </summary>
    Task StepAwaitingApprovalAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle);
    Task StepAwaitingArmAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle);
    /// <summary>
    /// Step is blocked at a <c>logic.wait_for_event</c> gate waiting for an external
    /// signal with the given event name. Operators see this surface in the Pulse
    /// as a "waiting on event" indicator; resume requires the event to arrive on
    /// the gateway ingress with a matching <c>event_name</c>.
    /// </summary>
    Task StepAwaitingEventAsync(string runId, string nodeId, string nodeTitle, string eventName);
    /// <summary>
    /// error defaults to null, so callers reporting success can leave it out.
    /// </summary>
    Task WorkflowCompletedAsync(string runId, string workflowName, bool success, string? error = null);
    /// <summary>
    /// requiresArm tells listeners whether an arm step must follow this approval before the run
    /// goes on.
    /// </summary>
    Task StepApprovedAsync(string runId, string nodeId, string operatorId, bool requiresArm);
    Task StepArmedAsync(string runId, string nodeId, string operatorId);
    Task ApprovalTimeoutEscalatedAsync(EscalationEvent escalation);
    /// <summary>
    /// abortState is passed as a plain string, not as a run state enum.
    /// </summary>
    Task ApprovalTimeoutAbortedAsync(string runId, string nodeId, string abortState);
    Task DeviceHealthChangedAsync(DeviceHealthEvent evt);
}
