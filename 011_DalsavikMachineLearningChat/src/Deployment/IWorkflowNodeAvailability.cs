namespace Dalsavik.MachineLearning.Chat.Deployment;

/// <summary>
/// Filters AI-generated nodes by what this Dalsavik deployment can run (Core vs Cloud).
/// </summary>
public interface IWorkflowNodeAvailability
{
    bool IsCloud { get; }

    bool IsNodeAvailable(string? nodeType);

    string GetDisplayName(string? nodeType);

    /// <summary>
    /// Returns those of the given node types that this deployment cannot run.
    /// </summary>
    IReadOnlyList<string> GetUnavailable(IEnumerable<string> nodeTypes);
}
