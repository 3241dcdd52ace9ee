namespace Dalsavik.Core.Engine;

/// <summary>
/// Result of <see cref="WorkflowGraphValidator.Inspect"/> — a structural + safety
/// review pass run before a workflow is saved or activated.
///
/// Errors are blocking; Warnings are advisory. The Studio reads both: errors stop the
/// save / activate flow on the client side too (so the server isn't even asked to
/// accept a structurally broken workflow).
/// </summary>
public sealed class WorkflowInspection
{
    /// <summary>True if there are zero blocking errors. Warnings can still be present.</summary>
    public bool IsValid { get; init; }

    /// <summary>Structural and safety errors that prevent the workflow from running safely.</summary>
    public List<string> Errors { get; init; } = new();

    /// <summary>Non-blocking issues — orphaned nodes, unreachable branches, etc.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>Names of nodes flagged dangerous (pin writes, etc.). Used to surface "what's dangerous" without re-walking the JSON.</summary>
    public List<string> DangerousNodes { get; init; } = new();

    /// <summary>Names of nodes that need ARM before firing.</summary>
    public List<string> ArmedRequiredNodes { get; init; } = new();

    /// <summary>One-line human summary, e.g. "OK" or "2 errors, 1 warning".</summary>
    public string Summary { get; init; } = string.Empty;
}
