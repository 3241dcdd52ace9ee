namespace Dalsavik.Core.Persistence;

/// <summary>
/// Persistence contract for workflow variables (persistent key/value pairs).
/// Values are stored as strings and serialized from whatever type fits the caller.
/// </summary>
public interface IVariableStore
{
    /// <summary>
    /// Pass GlobalVariableScope.WorkflowId to read installation-wide values. A null result means no
    /// value is stored.
    /// </summary>
    Task<string?>            GetAsync(int workflowId, string key, CancellationToken ct = default);
    Task                     SetAsync(int workflowId, string key, string value, CancellationToken ct = default);
    Task                     DeleteAsync(int workflowId, string key, CancellationToken ct = default);
    /// <summary>
    /// Lists the variables stored under the given workflow id.
    /// </summary>
    Task<IReadOnlyList<WorkflowVariable>> ListAsync(int workflowId, CancellationToken ct = default);
}
