/*
 * Records the result of running one workflow node: a status, an optional output, a UTC timestamp,
 * and a text field whose meaning depends on the status. The static factories each build one
 * status. ErrorMessage holds the error for Fail, the reason for Blocked and PreconditionFail, the
 * awaited event name for AwaitEvent, and an audit note for Switch. Switch outcomes count as
 * successful even though their ErrorMessage is set.
 */
namespace Dalsavik.Core.Connectors;

/// <summary>
/// Only Succeeded counts as Success; Skipped and every awaiting state read as not successful. No
/// factory here produces Skipped.
/// </summary>
public enum StepStatus { Succeeded, Failed, Skipped, Blocked, AwaitingApproval, AwaitingArm, AwaitingEvent, PreconditionFailed }

public class StepOutcome
{
    public string NodeId { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
    public string NodeTitle { get; set; } = string.Empty;
    public StepStatus Status { get; set; }
    public bool Success => Status == StepStatus.Succeeded;
    /// <summary>
    /// Set when the object is constructed, so it records when the outcome was built, not when the
    /// step started.
    /// </summary>
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;
    public object? Output { get; set; }
    public string? ErrorMessage { get; set; }

    public static StepOutcome Ok(string nodeId, string nodeType, string title, object? output = null) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.Succeeded, Output = output };

    public static StepOutcome Fail(string nodeId, string nodeType, string title, string error) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.Failed, ErrorMessage = error };

    public static StepOutcome Blocked(string nodeId, string nodeType, string title, string reason) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.Blocked, ErrorMessage = reason };

    public static StepOutcome PreconditionFail(string nodeId, string nodeType, string title, string reason) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.PreconditionFailed, ErrorMessage = reason };

    /// <summary>
    /// Approval and arm waits leave ErrorMessage and Output null.
    /// </summary>
    public static StepOutcome AwaitApproval(string nodeId, string nodeType, string title) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.AwaitingApproval };

    public static StepOutcome AwaitArm(string nodeId, string nodeType, string title) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.AwaitingArm };

    /// <summary>
    /// The event name travels in ErrorMessage, so readers of an AwaitingEvent outcome must look for
    /// it there.
    /// </summary>
    public static StepOutcome AwaitEvent(string nodeId, string nodeType, string title, string eventName) =>
        new() { NodeId = nodeId, NodeType = nodeType, NodeTitle = title, Status = StepStatus.AwaitingEvent, ErrorMessage = eventName };

    /// <summary>
    /// Successful flow-control result: downstream edges from <paramref name="blockedHandles"/>
    /// are not scheduled.
    /// </summary>
    public static StepOutcome Switch(
        string nodeId,
        string nodeType,
        string title,
        object? output,
        IReadOnlyList<string> blockedHandles,
        string selectedHandle,
        string auditDetail) =>
        new()
        {
            NodeId = nodeId,
            NodeType = nodeType,
            NodeTitle = title,
            Status = StepStatus.Succeeded,
            Output = output,
            BlockedSourceHandles = blockedHandles,
            SwitchSelectedHandle = selectedHandle,
            ErrorMessage = auditDetail,
        };

    /// <summary>
    /// These properties are init-only and are set only by Switch; every other factory leaves both
    /// of them null.
    /// </summary>
    public IReadOnlyList<string>? BlockedSourceHandles { get; init; }
    public string? SwitchSelectedHandle { get; init; }
}
