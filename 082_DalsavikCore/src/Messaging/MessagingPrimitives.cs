namespace Dalsavik.Core.Messaging;

/// <summary>
/// Represents a standardized contract-driven message for inter-component communication.
/// </summary>
public class WorkflowMessage
{
    /// <summary>
    /// Unique identifier for this specific message.
    /// </summary>
    public string MessageId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Used to correlate commands, responses, logs, and step state transitions.
    /// </summary>
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Indicates the logical subject or channel of the message (e.g. Device, Workflow, Safety).
    /// </summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// Captures when the message was created (UTC).
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Represents an explicit message transporting a command to an industrial device.
/// </summary>
public class DeviceCommand : WorkflowMessage
{
    public string DeviceId { get; set; } = string.Empty;
    public string CommandType { get; set; } = string.Empty;
    /// <summary>
    /// Values are untyped objects; the receiver must know the expected types for each CommandType.
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = new();
}

/// <summary>
/// Represents a typed acknowledgement returned by a device after executing a command.
/// </summary>
public class DeviceAck : WorkflowMessage
{
    /// <summary>
    /// DeviceId and CommandType mirror the originating DeviceCommand so the ack can be matched,
    /// together with CorrelationId.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public string CommandType { get; set; } = string.Empty;
    public bool Success { get; set; }
    public object? ResponsePayload { get; set; }
}

/// <summary>
/// Represents a fatal execution error encountered while running a workflow step.
/// </summary>
public class StepFailed : WorkflowMessage
{
    public string StepId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Holds the message that was being processed when the step failed, if any; its type is not
    /// fixed.
    /// </summary>
    public object? OriginalMessage { get; set; }
}
