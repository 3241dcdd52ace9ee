namespace Dalsavik.Core.Connectors;

/// <summary>
/// Provides workflow graph JSON for the flow.sub_workflow capability.
/// </summary>
public interface ISubWorkflowProvider
{
    /// <summary>Fetch the graph JSON for a workflow by ID. Returns null if not found.</summary>
    Task<string?> GetGraphJsonAsync(int workflowId, CancellationToken ct = default);
}
