/*
 * Workflow run states; the final line adds aliases, for instance Blocked equals AwaitingArm and
 * Faulted equals Failed.
 */
namespace Dalsavik.Core.Engine;

public enum WorkflowRunState
{
    Pending,
    Running,
    AwaitingApproval,
    AwaitingArm,
    AwaitingEvent,
    Completed,
    Failed,
    Cancelled,
    DeadLettered,
    Faulted = Failed, WaitingForApproval = AwaitingApproval, Succeeded = Completed, Blocked = AwaitingArm
}
