namespace Dalsavik.Core.Engine;

/// <summary>
/// Returned by WorkflowSafetyEvaluator.Evaluate() to describe the risks associated with
/// a workflow definition. Used by the API to decide whether operator confirmation is required.
/// </summary>
public sealed class SafetyReport
{
    /// <summary>True when the workflow contains no dangerous or armed-required nodes.</summary>
    public bool IsSafe { get; init; }

    /// <summary>Human-readable one-liner summarising the risk level, e.g. "HIGH RISK — contains 2 armed-required node(s)."</summary>
    public string RiskSummary { get; init; } = string.Empty;

    /// <summary>All ConnectorNodes that carry IsDangerous = true, e.g. [ "Digital Write", "Analog Write" ].</summary>
    public List<string> DangerousNodes { get; init; } = new();

    /// <summary>All ConnectorNodes that have RequiresArmed = true, e.g. [ "Digital Write" ].</summary>
    public List<string> ArmedRequiredNodes { get; init; } = new();

    /// <summary>All ConnectorNodes with HasSideEffects = true — flagged for the operator dashboard summary.</summary>
    public List<string> SideEffectNodes { get; init; } = new();

    /// <summary>All ConnectorNodes with IsExternalIntegration = true (email/SMS/HTTP/webhook).</summary>
    public List<string> ExternalIntegrationNodes { get; init; } = new();

    /// <summary>
    /// Collected ConfirmationTexts for all triggered node metadata entries.
    /// The API returns these to the dashboard as the exact phrases the operator must provide
    /// before the workflow is allowed to execute (in non-demo mode).
    /// </summary>
    public List<string> RequiredConfirmations { get; init; } = new();
}
