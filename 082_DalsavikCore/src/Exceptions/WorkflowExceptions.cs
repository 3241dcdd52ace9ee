using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Exceptions;

/// <summary>
/// Unless the thrower says otherwise, ExecutionMode is Real and WorkflowId and NodeType are null.
/// </summary>
public class WorkflowExecutionException(string message, int? workflowId = null,
    ExecutionMode executionMode = ExecutionMode.Real, string? nodeType = null) : Exception(message)
{
    public int? WorkflowId { get; } = workflowId;
    public ExecutionMode ExecutionMode { get; } = executionMode;
    public string? NodeType { get; } = nodeType;
}

public class WorkflowValidationException(string message, IEnumerable<string> validationErrors) : Exception(message)
{
    public IEnumerable<string> ValidationErrors { get; } = validationErrors;
}

/// <summary>
/// A given inner exception is handed to the base, so the original error stays reachable.
/// </summary>
public class NodeExecutionException(string message, string nodeType, string nodeId, Exception? inner = null)
    : Exception(message, inner)
{
    public string NodeType { get; } = nodeType;
    public string NodeId { get; } = nodeId;
}
