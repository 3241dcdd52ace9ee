using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Persistence;

public interface IWorkflowRepository
{
    Task<IEnumerable<SavedWorkflow>>  GetAllAsync();
    Task<WorkflowPageResult>          GetPagedAsync(WorkflowQuery query);
    Task<SavedWorkflow?>              GetByIdAsync(int id);
    /// <summary>
    /// Returns the saved workflow, so callers should use the returned instance to pick up values
    /// set during the save.
    /// </summary>
    Task<SavedWorkflow>               SaveAsync(SavedWorkflow workflow);
    Task                              DeleteAsync(int id);
    Task<IReadOnlyList<SavedWorkflow>> GetActiveAsync();

    /// <summary>Updates the is_active flag without requiring a full round-trip.</summary>
    Task SetActiveAsync(int id, bool isActive, string? executionPolicyJson = null, string? triggerConfigJson = null);

    /// <summary>Persists a new lifecycle state and optional validated_at / safety_confirmation_ref.</summary>
    Task SetLifecycleStateAsync(int id, LifecycleState newState, DateTime? validatedAt = null, string? safetyConfirmationRef = null);

    /// <summary>Returns all versions of a workflow ordered by version descending.</summary>
    Task<IReadOnlyList<WorkflowVersionEntry>> ListVersionsAsync(int workflowId);

    /// <summary>
    /// Copies the given version into current_version and returns the updated workflow.
    /// Does not snapshot first — call <see cref="SaveAsync"/> before this if the current
    /// content should be preserved before restoring.
    /// </summary>
    Task<SavedWorkflow?> RestoreVersionAsync(int workflowId, int version);

    /// <summary>
    /// Persists the App Gateway ingress trigger config JSON for a workflow.
    /// Stored in a separate column so it survives <see cref="SaveAsync"/> updates
    /// (which do not touch this column).
    /// </summary>
    Task SetExportIngressConfigAsync(int id, string? exportIngressConfigJson);
}
