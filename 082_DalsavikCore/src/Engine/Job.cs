namespace Dalsavik.Core.Engine;

/// <summary>
/// Persisted row for a queued or running workflow job; payloads and results are stored as JSON
/// text.
/// </summary>
public class Job
{
    /// <summary>
    /// A new 32-character hex id without dashes is generated per instance.
    /// </summary>
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public int WorkflowId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
    public int WorkflowVersion { get; set; } = 1;

    /// <summary>
    /// New jobs start Queued.
    /// </summary>
    public JobState State { get; set; } = JobState.Queued;

    /// <summary>
    /// Defaults to an empty JSON object and empty arrays so readers can always deserialise these
    /// fields.
    /// </summary>
    public string TriggerPayload { get; set; } = "{}"; // raw JSON
    public string StepResults { get; set; } = "[]";    // serialised StepResult[]
    public string AuditLog { get; set; } = "[]";       // serialised AuditEntry[]

    public int AttemptNumber { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? ErrorMessage { get; set; }

    // Populated when the job suspends at an approval gate or ARM checkpoint.
    public string? PendingApprovalNodeId { get; set; }
    /// <summary>
    /// Mirrors the gate fields of the execution context; event gates are only in the stored context
    /// JSON.
    /// </summary>
    public string? PendingArmNodeId { get; set; }

    /// <summary>Serialised <see cref="ExecutionContext"/> — the resume snapshot for suspended runs.</summary>
    public string? ExecutionContextJson { get; set; }

    /// <summary>
    /// Timestamps default to construction time in UTC; StartedAt and CompletedAt stay null until
    /// set.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
