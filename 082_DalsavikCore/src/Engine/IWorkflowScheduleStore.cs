namespace Dalsavik.Core.Engine;

/// <summary>
/// Persistence contract for per-workflow schedule metadata. Separate from
/// <see cref="Dalsavik.Core.Persistence.IWorkflowRepository"/> so scheduler
/// implementations are decoupled from workflow CRUD and can be swapped or
/// mocked independently in tests.
/// </summary>
public interface IWorkflowScheduleStore
{
    /// <summary>
    /// Returns null when the workflow has no schedule row.
    /// </summary>
    Task<WorkflowSchedule?> GetByWorkflowIdAsync(int workflowId);
    /// <summary>
    /// Only schedules whose enabled flag is set are returned.
    /// </summary>
    Task<IReadOnlyList<WorkflowSchedule>> GetAllEnabledAsync();
    Task<IReadOnlyList<WorkflowSchedule>> GetAllAsync();
    /// <summary>
    /// Inserts or updates the schedule row, keyed by its workflow id.
    /// </summary>
    Task UpsertAsync(WorkflowSchedule schedule);

    // Two overloads: legacy DateTime-only variant preserved for callers
    // (and tests) that don't yet track result kind; new callers should
    // prefer the LastRunResult variant which also persists the
    // classification for the operator UI.
    Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, DateTime? nextRunAt);
    Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, LastRunResult? lastRunResult, DateTime? nextRunAt);

    /// <summary>
    /// Toggles the schedule without deleting its stored run times.
    /// </summary>
    Task SetEnabledAsync(int workflowId, bool enabled);
    /// <summary>
    /// Removes the schedule row only; the workflow itself is left in place.
    /// </summary>
    Task DeleteAsync(int workflowId);

    /// <summary>
    /// Atomically advance next_run_at (UPDATE ... WHERE next_run_at = @expectedNextRunAt).
    /// Returns true if the row was updated (this caller claims the tick),
    /// false if another booth instance already advanced next_run_at.
    /// Used by multi-instance scheduler evaluation to prevent double-firing.
    /// </summary>
    Task<bool> ClaimNextRunAsync(int workflowId, DateTime expectedNextRunAt, DateTime? newNextRunAt);
}
