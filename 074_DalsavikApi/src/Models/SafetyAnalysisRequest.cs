/*
 * Request and result shapes for workflow safety analysis and validation. Each request carries the
 * workflow as a raw JSON string, and each result pairs a verdict and summary text with lists of
 * nodes grouped by category.
 */
namespace Dalsavik.Api.Models;

public sealed class SafetyAnalysisRequest
{
    public string WorkflowJson { get; set; } = string.Empty;
}

public sealed class SafetyReportResponse
{
    /// <summary>
    /// Properties are init-only, so a report is fixed once it is built. Its lists default to empty
    /// rather than null.
    /// </summary>
    public bool IsSafe { get; init; }
    public string RiskSummary { get; init; } = string.Empty;
    public List<string> DangerousNodes { get; init; } = [];
    public List<string> ArmedRequiredNodes { get; init; } = [];
    public List<string> SideEffectNodes { get; init; } = [];
    public List<string> ExternalIntegrationNodes { get; init; } = [];
    public List<string> RequiredConfirmations { get; init; } = [];
}

public sealed class ValidateWorkflowRequest
{
    public string WorkflowJson { get; set; } = string.Empty;
}

public sealed class ValidationResult
{
    public bool IsValid { get; init; }
    public List<string> Errors { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public List<string> DangerousNodes { get; init; } = [];
    public List<string> ArmedRequiredNodes { get; init; } = [];
    public string Summary { get; init; } = string.Empty;
}
