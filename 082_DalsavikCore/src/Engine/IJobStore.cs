/*
 * Persists jobs and finds them by job id, run id, or an idempotency key scoped to a workflow id,
 * and keeps a separate dead-letter list deleted by numeric id.
 */
namespace Dalsavik.Core.Engine;

public interface IJobStore
{
    Task<Job> CreateAsync(Job job);
    Task<Job?> GetAsync(string jobId);
    Task<Job?> GetByRunIdAsync(string runId);
    Task<Job?> GetByIdempotencyKeyAsync(int workflowId, string key);
    Task<IReadOnlyList<Job>> ListAsync(int? workflowId = null, JobState? state = null, int limit = 100);
    Task UpdateAsync(Job job);
    Task<IReadOnlyList<DeadLetterEntry>> GetDeadLetterAsync(int? workflowId = null, int limit = 50);
    Task PushDeadLetterAsync(DeadLetterEntry entry);
    Task DeleteDeadLetterAsync(long id);
}
