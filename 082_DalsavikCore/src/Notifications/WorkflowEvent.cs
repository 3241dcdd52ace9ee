namespace Dalsavik.Core.Notifications;

/// <summary>
/// Event published when workflow state changes (e.g., step started, completed, failed).
/// Used to broadcast real-time updates to connected UI clients.
/// </summary>
public class WorkflowEvent
{
    /// <summary>Unique identifier for this event (prevents duplicate notifications).</summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Timestamp when the event occurred (UTC).</summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>Type of event.</summary>
    public WorkflowEventType EventType { get; set; }

    /// <summary>Unique workflow instance identifier.</summary>
    public string WorkflowId { get; set; } = string.Empty;

    /// <summary>Optional workflow name for display purposes.</summary>
    public string WorkflowName { get; set; } = string.Empty;

    /// <summary>Identifier of the run this event belongs to.</summary>
    public string? RunId { get; set; }

    /// <summary>Saved workflow definition id when the run was started from a persisted graph.</summary>
    public int? WorkflowDefinitionId { get; set; }

    /// <summary>Current step ID within the workflow (if applicable).</summary>
    public string? StepId { get; set; }

    /// <summary>Type of the step being executed.</summary>
    public string? StepType { get; set; }

    /// <summary>Human-readable step title for UI display.</summary>
    public string? StepTitle { get; set; }

    /// <summary>Current step index (0-based).</summary>
    public int? StepIndex { get; set; }

    /// <summary>Total number of steps in the workflow.</summary>
    public int? TotalSteps { get; set; }

    /// <summary>Whether the operation succeeded (for completion events).</summary>
    public bool? Success { get; set; }

    /// <summary>Error message if the event indicates a failure.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Output data from the step (if applicable).</summary>
    public object? Output { get; set; }

    /// <summary>Optional message for UI display or logging.</summary>
    public string? Message { get; set; }

    /// <summary>
    /// Operator ID that acted on the control point.
    /// </summary>
    public string? OperatorId { get; set; }

    /// <summary>
    /// Security level of the control point involved in this event.
    /// </summary>
    public string? SecurityLevel { get; set; }

    /// <summary>
    /// True when the step that generated this event requires arming.
    /// </summary>
    public bool? RequiresArm { get; set; }

    /// <summary>
    /// Escalation target kind.
    /// </summary>
    public string? EscalationTargetKind { get; set; }

    /// <summary>
    /// Logical escalation target value.
    /// </summary>
    public string? EscalationTargetValue { get; set; }

    /// <summary>
    /// Human-readable escalation target label for UI display.
    /// </summary>
    public string? EscalationTargetLabel { get; set; }

    /// <summary>
    /// Elapsed time, in whole seconds, that this approval event has waited so far.
    /// </summary>
    public int? ElapsedWaitSeconds { get; set; }

    // ---- Device status fields ----

    /// <summary>Declared id of the changed device instance.</summary>
    public string? DeviceInstanceId { get; set; }

    /// <summary>Human-readable device name for display.</summary>
    public string? DeviceDisplayName { get; set; }

    /// <summary>Device status before the change.</summary>
    public string? DevicePreviousStatus { get; set; }

    /// <summary>Device status after the change.</summary>
    public string? DeviceCurrentStatus { get; set; }

    /// <summary>Named health condition that triggered the change, if any.</summary>
    public string? DeviceHealthReason { get; set; }

    // ---- Worker agent status fields ----

    /// <summary>Worker agent id whose status changed.</summary>
    public string? AgentId { get; set; }

    /// <summary>Human-readable worker agent name for UI display.</summary>
    public string? AgentDisplayName { get; set; }

    /// <summary>Agent status before the event.</summary>
    public string? AgentPreviousStatus { get; set; }

    /// <summary>Agent status after the event.</summary>
    public string? AgentCurrentStatus { get; set; }

    /// <summary>Active job id of the agent, when any.</summary>
    public string? AgentActiveJobId { get; set; }

    /// <summary>UTC timestamp when the active job started, when known.</summary>
    public DateTime? AgentJobStartedAt { get; set; }

    /// <summary>
    /// Declared real-world effect of the step.
    /// </summary>
    public string? RealWorldEffect { get; set; }

    /// <summary>Severity of the event.</summary>
    public string Severity { get; set; } = "info";
}
