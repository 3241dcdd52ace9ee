namespace Dalsavik.Core.Persistence;

/// <summary>
/// A key/value pair scoped to a single <see cref="SavedWorkflow"/>, with the time it was
/// last updated.
/// </summary>
public record WorkflowVariable(int WorkflowId, string Key, string Value, DateTime UpdatedAt);
