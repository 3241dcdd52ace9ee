/*
 * Stores workflow jobs and dead-letter entries in EF Core, scoping every job query, update and
 * dead-letter read or delete to the user in the current HTTP context's NameIdentifier claim. Jobs
 * are converted field by field between the domain Job and the CloudJob row, and the owner exists
 * only on the row. Creation turns a duplicate idempotency key into a return of the existing job.
 * Updates clear that key once a job reaches a terminal state. Dead-letter pushes can run without
 * an HTTP user by taking the owner from the job's row.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Dalsavik.Cloud.Data
{
    /// <summary>
    /// EF Core implementation of <see cref="IJobStore"/> with per-user isolation.
    /// </summary>
    public sealed class EfCoreJobStore : IJobStore
    {
        /// <summary>
        /// Change tracking is shared by all methods, so an entity left in the Added state affects
        /// the next SaveChangesAsync call.
        /// </summary>
        private readonly DalsavikCloudDbContext _db;
        private readonly IHttpContextAccessor _http;
        private readonly ILogger<EfCoreJobStore> _log;

        public EfCoreJobStore(
            DalsavikCloudDbContext db,
            IHttpContextAccessor http,
            ILogger<EfCoreJobStore> log)
        {
            _db   = db;
            _http = http;
            _log  = log;
        }

        /// <summary>
        /// Inserts the job for the current user. If the insert fails on the idempotency constraint
        /// and the job has a key, the existing live job with that key is returned instead.
        /// </summary>
        public async Task<Job> CreateAsync(Job job)
        {
            var ownerId = GetRequiredUserId();
            var row = MapToEntity(job, ownerId);
            _db.CloudJobs.Add(row);
            try
            {
                await _db.SaveChangesAsync();
                return MapToDomain(row);
            }
            catch (DbUpdateException ex) when (IsIdempotencyConflict(ex) && !string.IsNullOrEmpty(job.IdempotencyKey))
            {
                // Detaching removes the failed Added row from the tracker; otherwise any later
                // SaveChangesAsync on this context would try to insert it again.
                _db.Entry(row).State = EntityState.Detached;
                // The lookup skips Failed, DeadLettered and Cancelled jobs, so it can return null
                // even after a conflict; the original exception is then rethrown.
                var existing = await GetByIdempotencyKeyAsync(job.WorkflowId, job.IdempotencyKey!);
                if (existing != null)
                {
                    _log.LogDebug(
                        "[CloudJobStore] Idempotency conflict for workflow {WorkflowId} key '{Key}' — returning existing job {JobId}.",
                        job.WorkflowId,
                        job.IdempotencyKey,
                        existing.JobId);
                    return existing;
                }

                throw;
            }
        }

        public async Task<Job?> GetAsync(string jobId)
        {
            var ownerId = GetRequiredUserId();
            // A job owned by another user is reported as not found (null) rather than as an error.
            var row = await _db.CloudJobs.FirstOrDefaultAsync(j => j.JobId == jobId && j.OwnerId == ownerId);
            return row == null ? null : MapToDomain(row);
        }

        /// <summary>
        /// First treats runId as a JobId. If none matches, it searches the serialized execution
        /// context text, taking the most recently updated match.
        /// </summary>
        public async Task<Job?> GetByRunIdAsync(string runId)
        {
            var ownerId = GetRequiredUserId();
            var row = await _db.CloudJobs
                .Where(j => j.OwnerId == ownerId && j.JobId == runId)
                .OrderByDescending(j => j.UpdatedAt)
                .FirstOrDefaultAsync();
            if (row != null)
            {
                return MapToDomain(row);
            }

            // For runId "r1" the pattern is %"runId":"r1"%, which only matches JSON written with
            // no whitespace around the colon.
            var marker = "%\"runId\":\"" + runId + "\"%";
            row = await _db.CloudJobs
                .Where(j => j.OwnerId == ownerId && j.ExecutionContextJson != null)
                .Where(j => EF.Functions.Like(j.ExecutionContextJson!, marker))
                .OrderByDescending(j => j.UpdatedAt)
                .FirstOrDefaultAsync();

            return row == null ? null : MapToDomain(row);
        }

        /// <summary>
        /// Returns the most recently updated job that is not Failed, DeadLettered or Cancelled, so
        /// a key on those jobs no longer blocks reuse.
        /// </summary>
        public async Task<Job?> GetByIdempotencyKeyAsync(int workflowId, string key)
        {
            var ownerId = GetRequiredUserId();
            var row = await _db.CloudJobs
                .Where(j =>
                    j.OwnerId == ownerId &&
                    j.WorkflowId == workflowId &&
                    j.IdempotencyKey == key &&
                    j.State != JobState.Failed &&
                    j.State != JobState.DeadLettered &&
                    j.State != JobState.Cancelled)
                .OrderByDescending(j => j.UpdatedAt)
                .FirstOrDefaultAsync();
            return row == null ? null : MapToDomain(row);
        }

        /// <summary>
        /// Both filters are optional and are combined with the owner filter. The limit is clamped
        /// to 1–500, so 0 gives 1 row and 1000 gives 500.
        /// </summary>
        public async Task<IReadOnlyList<Job>> ListAsync(
            int? workflowId = null,
            JobState? state = null,
            int limit = 100)
        {
            var ownerId = GetRequiredUserId();
            var query = _db.CloudJobs.Where(j => j.OwnerId == ownerId);
            if (workflowId.HasValue) query = query.Where(j => j.WorkflowId == workflowId.Value);
            if (state.HasValue) query = query.Where(j => j.State == state.Value);

            var rows = await query
                .OrderByDescending(j => j.UpdatedAt)
                .Take(Math.Clamp(limit, 1, 500))
                .ToListAsync();

            return rows.Select(MapToDomain).ToList();
        }

        /// <summary>
        /// Upsert for the current user: if no row with this JobId belongs to the owner, a new row
        /// is inserted; otherwise every mapped field is overwritten from the job.
        /// </summary>
        public async Task UpdateAsync(Job job)
        {
            var ownerId = GetRequiredUserId();
            var row = await _db.CloudJobs.FirstOrDefaultAsync(j => j.JobId == job.JobId && j.OwnerId == ownerId);
            if (row == null)
            {
                _db.CloudJobs.Add(MapToEntity(job, ownerId));
                await _db.SaveChangesAsync();
                return;
            }

            row.WorkflowId = job.WorkflowId;
            row.WorkflowName = job.WorkflowName;
            row.WorkflowVersion = job.WorkflowVersion;
            row.State = job.State;
            row.TriggerPayload = job.TriggerPayload;
            row.StepResults = job.StepResults;
            row.AuditLog = job.AuditLog;
            row.AttemptNumber = job.AttemptNumber;
            row.IdempotencyKey = job.IdempotencyKey;
            row.ErrorMessage = job.ErrorMessage;
            row.PendingApprovalNodeId = job.PendingApprovalNodeId;
            row.PendingArmNodeId = job.PendingArmNodeId;
            row.ExecutionContextJson = job.ExecutionContextJson;
            row.CreatedAt = job.CreatedAt;
            row.StartedAt = job.StartedAt;
            row.CompletedAt = job.CompletedAt;
            row.UpdatedAt = job.UpdatedAt;
            // Clearing the key on Succeeded, Failed, Cancelled or DeadLettered frees it for a new
            // job. Only the row is changed; the caller's Job object keeps its key.
            if (IsTerminalJobState(job.State))
            {
                row.IdempotencyKey = null;
            }

            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Read-only listing with AsNoTracking, newest first; the limit is clamped to 1–500 the
        /// same way as in ListAsync.
        /// </summary>
        public async Task<IReadOnlyList<DeadLetterEntry>> GetDeadLetterAsync(
            int? workflowId = null,
            int limit = 50)
        {
            var ownerId = GetRequiredUserId();
            var query = _db.CloudDeadLetters.AsNoTracking().Where(d => d.OwnerId == ownerId);
            if (workflowId.HasValue) query = query.Where(d => d.WorkflowId == workflowId.Value);

            var rows = await query
                .OrderByDescending(d => d.CreatedAt)
                .Take(Math.Clamp(limit, 1, 500))
                .ToListAsync();

            return rows.Select(MapDlq).ToList();
        }

        /// <summary>
        /// Unlike the other methods, this works without an HTTP user, since the owner can be taken
        /// from the job's row.
        /// </summary>
        public async Task PushDeadLetterAsync(DeadLetterEntry entry)
        {
            var owner = await ResolveOwnerIdForJobAsync(entry.JobId);
            _db.CloudDeadLetters.Add(new CloudDeadLetter
            {
                OwnerId      = owner,
                JobId        = entry.JobId,
                WorkflowId   = entry.WorkflowId,
                StepId       = entry.StepId,
                StepType     = entry.StepType,
                Payload      = entry.Payload,
                ErrorMessage = entry.ErrorMessage,
                AttemptNumber = entry.AttemptNumber,
                CreatedAt    = entry.CreatedAt,
            });
            await _db.SaveChangesAsync();
        }

        public async Task DeleteDeadLetterAsync(long id)
        {
            var ownerId = GetRequiredUserId();
            // ExecuteDeleteAsync runs the delete directly in the database without loading the row.
            // An id that is missing or owned by someone else deletes nothing and raises no error.
            await _db.CloudDeadLetters
                .Where(d => d.Id == id && d.OwnerId == ownerId)
                .ExecuteDeleteAsync();
        }

        /// <summary>
        /// These four states end a job; UpdateAsync uses them to decide when to drop the
        /// idempotency key.
        /// </summary>
        private static bool IsTerminalJobState(JobState state) =>
            state == JobState.Succeeded ||
            state == JobState.Failed ||
            state == JobState.Cancelled ||
            state == JobState.DeadLettered;

        /// <summary>
        /// Walks the whole inner-exception chain, since providers wrap the database error. A
        /// conflict is either a message naming the idempotency index, or a "Duplicate entry"
        /// message that mentions IdempotencyKey.
        /// </summary>
        private static bool IsIdempotencyConflict(DbUpdateException ex)
        {
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                var msg = inner.Message;
                if (msg.Contains("IX_CloudJobs_OwnerWorkflowIdempotency", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (msg.Contains("Duplicate entry", StringComparison.OrdinalIgnoreCase) &&
                    msg.Contains("IdempotencyKey", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the HTTP user. When GetRequiredUserId throws because there is none, it falls
        /// back to the owner stored on the job row, matched by JobId alone.
        /// </summary>
        private async Task<string> ResolveOwnerIdForJobAsync(string jobId)
        {
            try
            {
                return GetRequiredUserId();
            }
            catch (InvalidOperationException ex)
            {
                _log.LogDebug(ex,
                    "[CloudJobStore] No HTTP user context for job {JobId}; resolving owner from DB.", jobId);
                var row = await _db.CloudJobs.AsNoTracking()
                    .FirstOrDefaultAsync(j => j.JobId == jobId);
                // With no user and no job row there is no owner to record, so the push fails
                // instead of writing an ownerless entry.
                if (row == null)
                {
                    throw new InvalidOperationException(
                        $"Cannot resolve owner for DLQ entry job '{jobId}'.");
                }

                return row.OwnerId;
            }
        }

        private static DeadLetterEntry MapDlq(CloudDeadLetter row) => new()
        {
            Id            = row.Id,
            JobId         = row.JobId,
            WorkflowId    = row.WorkflowId,
            StepId        = row.StepId,
            StepType      = row.StepType,
            Payload       = row.Payload,
            ErrorMessage  = row.ErrorMessage,
            AttemptNumber = row.AttemptNumber,
            CreatedAt     = row.CreatedAt,
        };

        /// <summary>
        /// Throws InvalidOperationException when the context, user or claim is missing or blank;
        /// ResolveOwnerIdForJobAsync depends on that exception type.
        /// </summary>
        private string GetRequiredUserId()
        {
            var userId = _http.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException("Authenticated cloud user is required.");
            }

            return userId;
        }

        /// <summary>
        /// Any field added to Job must also be copied here, in MapToDomain and in UpdateAsync, or
        /// it will be lost on save or load.
        /// </summary>
        private static CloudJob MapToEntity(Job job, string ownerId) => new()
        {
            JobId = job.JobId,
            WorkflowId = job.WorkflowId,
            WorkflowName = job.WorkflowName,
            WorkflowVersion = job.WorkflowVersion,
            State = job.State,
            TriggerPayload = job.TriggerPayload,
            StepResults = job.StepResults,
            AuditLog = job.AuditLog,
            AttemptNumber = job.AttemptNumber,
            IdempotencyKey = job.IdempotencyKey,
            ErrorMessage = job.ErrorMessage,
            PendingApprovalNodeId = job.PendingApprovalNodeId,
            PendingArmNodeId = job.PendingArmNodeId,
            ExecutionContextJson = job.ExecutionContextJson,
            CreatedAt = job.CreatedAt,
            StartedAt = job.StartedAt,
            CompletedAt = job.CompletedAt,
            UpdatedAt = job.UpdatedAt,
            OwnerId = ownerId
        };

        /// <summary>
        /// OwnerId is deliberately not carried into the domain Job; ownership is enforced only
        /// through the query filters.
        /// </summary>
        private static Job MapToDomain(CloudJob row) => new()
        {
            JobId = row.JobId,
            WorkflowId = row.WorkflowId,
            WorkflowName = row.WorkflowName,
            WorkflowVersion = row.WorkflowVersion,
            State = row.State,
            TriggerPayload = row.TriggerPayload,
            StepResults = row.StepResults,
            AuditLog = row.AuditLog,
            AttemptNumber = row.AttemptNumber,
            IdempotencyKey = row.IdempotencyKey,
            ErrorMessage = row.ErrorMessage,
            PendingApprovalNodeId = row.PendingApprovalNodeId,
            PendingArmNodeId = row.PendingArmNodeId,
            ExecutionContextJson = row.ExecutionContextJson,
            CreatedAt = row.CreatedAt,
            StartedAt = row.StartedAt,
            CompletedAt = row.CompletedAt,
            UpdatedAt = row.UpdatedAt
        };
    }
}
