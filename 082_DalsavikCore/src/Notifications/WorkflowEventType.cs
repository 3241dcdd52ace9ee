/*
 * Workflow notification event kinds; twelve share a name with IExecutionNotifier methods and
 * CustomMessage with IWorkflowNotifier, while the failure and agent kinds match neither.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Notifications;

public enum WorkflowEventType
{
    WorkflowStarted,
    StepStarted,
    StepCompleted,
    StepFailed,
    WorkflowCompleted,
    WorkflowFailed,
    CustomMessage,
    StepAwaitingApproval,
    StepAwaitingArm,
    StepAwaitingEvent,
    StepApproved,
    StepArmed,
    ApprovalTimeoutEscalated,
    ApprovalTimeoutAborted,
    DeviceHealthChanged,
    AgentStatusChanged,
    AgentActivity,
    AgentDeleted,
}
