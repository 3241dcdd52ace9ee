namespace Dalsavik.Core.Engine;

/// <summary>
/// A durable dead-letter entry for a step that exhausted its retry policy.
/// </summary>
public class DeadLetterEntry
{
    public long Id { get; set; }
    public string JobId { get; set; } = string.Empty;
    public int WorkflowId { get; set; }
    /// <summary>
    /// Null until set; it has no default value.
    /// </summary>
    public string StepId { get; set; } = null!;
    public string? StepType { get; set; }
    public string Payload { get; set; } = "{}";
    public string? ErrorMessage { get; set; }
    public int AttemptNumber { get; set; }
    /// <summary>
    /// Set as UTC at construction time, not when the entry is stored.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
