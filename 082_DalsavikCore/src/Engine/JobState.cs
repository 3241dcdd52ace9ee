namespace Dalsavik.Core.Engine;

/// <summary>
/// Lifecycle of a durable job. It mirrors WorkflowRunState but adds Retrying for jobs waiting to
/// run again.
/// </summary>
public enum JobState
{
    Pending,
    Running,
    AwaitingApproval,
    AwaitingArm,
    /// <summary>
    /// Parked at a <c>logic.wait_for_event</c> node. Resumes when an external
    /// signal arrives on the gateway ingress (HTTP/MQTT/file) with a matching
    /// <c>event_name</c> — see <see cref="IExecutionEngine.ResumeWithEventAsync"/>.
    /// </summary>
    AwaitingEvent,
    Completed,
    Failed,
    Retrying,
    DeadLettered,
    Cancelled,
    Queued = Pending, Created = Pending, Claimed = Running, Leased = Running, Suspended = AwaitingApproval, Succeeded = Completed, Faulted = Failed, Rejected = Failed, RetryScheduled = Retrying
}
