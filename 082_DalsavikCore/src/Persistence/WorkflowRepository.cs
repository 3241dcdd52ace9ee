using Dalsavik.Core.Engine;
using System.Text.Json;

namespace Dalsavik.Core.Persistence;

/// <summary>
/// A paginated query result for workflow summaries.
/// </summary>
public sealed record WorkflowPageResult(
    IReadOnlyList<WorkflowSummary> Items,
    int TotalCount,
    int Page,
    int PageSize,
    int TotalPages
);

/// <summary>
/// Lightweight summary of a saved workflow for list display.
/// </summary>
public sealed record WorkflowSummary(
    int Id,
    string Name,
    bool IsActive,
    string CreatedAt,
    string UpdatedAt,
    int Version,
    string LifecycleState,
    string? ValidatedAt
);

/// <summary>
/// Stored form of a workflow; graph, policy and trigger are kept as raw JSON strings so each
/// defaults to "{}" rather than null.
/// </summary>
public class SavedWorkflow
{
    public int Id { get; set; }
    public string Name { get; set; } = "Untitled Workflow";
    public string GraphJson { get; set; } = "{}";
    /// <summary>
    /// Execution policy that accompanies this workflow version.
    /// </summary>
    public string ExecutionPolicyJson { get; set; } = "{}";
    /// <summary>
    /// Trigger configuration for the workflow. May be "{}" when none is set.
    /// </summary>
    public string TriggerConfigJson { get; set; } = "{}";
    /// <summary>
    /// Starts at 1 for a new record; WorkflowSummary carries this value to list views.
    /// </summary>
    public int Version { get; set; } = 1;
    public bool IsActive { get; set; }
    /// <summary>
    /// Stored as DateTime here but surfaced as strings in WorkflowSummary, so formatting happens
    /// where summaries are built.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Lifecycle state of the workflow.
    /// </summary>
    public LifecycleState LifecycleState { get; set; }

    /// <summary>
    /// Set when editor validation passes.
    /// </summary>
    public DateTime? ValidatedAt { get; set; }

    /// <summary>
    /// Reference to the safety confirmation supplied for this workflow.
    /// </summary>
    public string? SafetyConfirmationRef { get; set; }

    // ---- Edge-host metadata ----

    /// <summary>
    /// Identity of the workflow owner.
    /// </summary>
    public string? OwnerId { get; set; }

    /// <summary>
    /// JSON representation of the export ingress configuration.
    /// </summary>
    public string? ExportIngressConfigJson { get; set; }
}
