/*
 * Stores and reads workflows in the cloud database through EF Core, scoping every query to one
 * account owner. Each public data method apart from the two versioning ones first calls
 * GetRequiredAccountOwnerId. That method takes the NameIdentifier claim from the current HTTP
 * request, loads that user's record and resolves an owner id, and each read or write then filters
 * CloudWorkflows by that OwnerId. Reads load rows and map them to SavedWorkflow through
 * MapToSaved; writes find the owned row, change fields, stamp UpdatedAt and call SaveChangesAsync.
 * A request without a known, identified user throws InvalidOperationException before any workflow
 * row is touched.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Cloud.Data
{
    /// <summary>
    /// Cloud-hosted implementation of IWorkflowRepository backed by EF Core.
    /// </summary>
    public sealed class EfCoreWorkflowRepository : IWorkflowRepository
    {
        /// <summary>
        /// Serves both the user lookup and all workflow queries; only entities it tracks are
        /// persisted by SaveChangesAsync.
        /// </summary>
        private readonly DalsavikCloudDbContext _db;
        /// <summary>
        /// Source of the current request's user; with no HttpContext, every owner-scoped call
        /// throws.
        /// </summary>
        private readonly IHttpContextAccessor _http;

        public EfCoreWorkflowRepository(DalsavikCloudDbContext db, IHttpContextAccessor http)
        {
            _db = db;
            _http = http;
        }

        /// <summary>
        /// Returns all of the account's workflows, most recently updated first; mapping runs in
        /// memory on the loaded list.
        /// </summary>
        public async Task<IEnumerable<SavedWorkflow>> GetAllAsync()
        {
            string ownerId = GetRequiredAccountOwnerId();
            return (await _db.CloudWorkflows
                .Where(w => w.OwnerId == ownerId)
                .OrderByDescending(w => w.UpdatedAt)
                .ToListAsync())
                .Select(MapToSaved);
        }

        /// <summary>
        /// Builds one owner-scoped query, narrows it by search and lifecycle state, sorts it,
        /// counts it, then takes one page of summaries.
        /// </summary>
        public async Task<WorkflowPageResult> GetPagedAsync(WorkflowQuery query)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var q = _db.CloudWorkflows.Where(w => w.OwnerId == ownerId);

            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // Both sides are lowercased, so the match is a case-insensitive substring: " Pump
                // " matches "Main PUMP line".
                string search = query.Search.Trim().ToLower();
                q = q.Where(w => w.Name.ToLower().Contains(search));
            }

            // A state string that does not parse is ignored, so the list stays unfiltered by state
            // rather than failing.
            if (!string.IsNullOrWhiteSpace(query.LifecycleState) &&
                Enum.TryParse<LifecycleState>(query.LifecycleState, ignoreCase: true, out var state))
            {
                q = q.Where(w => w.LifecycleState == state);
            }

            // Sort keys are matched case-insensitively; any other value, including empty, falls
            // back to most recently updated first.
            q = query.Sort.ToLowerInvariant() switch
            {
                "name"   => q.OrderBy(w => w.Name),
                "newest" => q.OrderByDescending(w => w.CreatedAt),
                "oldest" => q.OrderBy(w => w.CreatedAt),
                _        => q.OrderByDescending(w => w.UpdatedAt)
            };

            // A page below 1 becomes 1, and the size is clamped: 0 becomes 1, 500 becomes 200.
            int page = Math.Max(1, query.Page);
            int pageSize = Math.Clamp(query.PageSize, 1, 200);
            // Counted on the filtered query before Skip/Take, so the total covers all matches, not
            // just this page.
            int totalCount = await q.CountAsync();
            // 45 matches at size 20 give ceil(2.25) = 3 pages; zero matches still report 1 page.
            int totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize));

            // Page 3 at size 20 skips 40 and takes up to 20 (5 of 45). Page is not capped at
            // totalPages, so a later page yields an empty list. Dates use the round-trip "O"
            // format, and a null ValidatedAt stays null.
            var items = (await q.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync())
                .Select(w => new WorkflowSummary(
                    w.Id, w.Name, w.IsActive,
                    w.CreatedAt.ToString("O"), w.UpdatedAt.ToString("O"),
                    w.Version,
                    w.LifecycleState.ToString(),
                    w.ValidatedAt?.ToString("O")))
                .ToList();

            return new WorkflowPageResult(items, totalCount, page, pageSize, totalPages);
        }

        /// <summary>
        /// Returns null both for an unknown id and for an id owned by another account.
        /// </summary>
        public async Task<SavedWorkflow?> GetByIdAsync(int id)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var row = await _db.CloudWorkflows
                .FirstOrDefaultAsync(w => w.Id == id && w.OwnerId == ownerId);
            return row is null ? null : MapToSaved(row);
        }

        public async Task<SavedWorkflow> SaveAsync(SavedWorkflow workflow)
        {
            string ownerId = GetRequiredAccountOwnerId();
            DateTime now = DateTime.UtcNow;

            // An Id of 0 marks a new workflow to insert; any other Id is an update of an existing
            // owned row.
            if (workflow.Id == 0)
            {
                // Version is floored at 1, so 0 or -3 is stored as 1. ExportIngressConfigJson is
                // not set here.
                var row = new CloudWorkflow
                {
                    OwnerId = ownerId,
                    Name = workflow.Name,
                    GraphJson = workflow.GraphJson,
                    CreatedAt = now,
                    UpdatedAt = now,
                    IsActive = workflow.IsActive,
                    ExecutionPolicyJson = workflow.ExecutionPolicyJson,
                    TriggerConfigJson = workflow.TriggerConfigJson,
                    Version = Math.Max(1, workflow.Version),
                    LifecycleState = workflow.LifecycleState,
                    ValidatedAt = workflow.ValidatedAt,
                    SafetyConfirmationRef = workflow.SafetyConfirmationRef
                };
                _db.CloudWorkflows.Add(row);
                await _db.SaveChangesAsync();
                // After SaveChangesAsync the generated key is on row, so the returned workflow
                // carries its new Id.
                return MapToSaved(row);
            }
            else
            {
                var existing = await _db.CloudWorkflows
                    .FirstOrDefaultAsync(w => w.Id == workflow.Id && w.OwnerId == ownerId);
                // Unlike delete and the Set methods, which return silently, an update of a missing
                // or foreign workflow throws.
                if (existing is null)
                {
                    throw new InvalidOperationException($"Workflow '{workflow.Id}' was not found for current user.");
                }

                // CreatedAt, OwnerId and ExportIngressConfigJson keep their stored values; only
                // SetExportIngressConfigAsync changes the last.
                existing.Name = workflow.Name;
                existing.GraphJson = workflow.GraphJson;
                existing.UpdatedAt = now;
                existing.IsActive = workflow.IsActive;
                existing.ExecutionPolicyJson = workflow.ExecutionPolicyJson;
                existing.TriggerConfigJson = workflow.TriggerConfigJson;
                existing.Version = Math.Max(1, workflow.Version);
                existing.LifecycleState = workflow.LifecycleState;
                existing.ValidatedAt = workflow.ValidatedAt;
                existing.SafetyConfirmationRef = workflow.SafetyConfirmationRef;

                await _db.SaveChangesAsync();
                return MapToSaved(existing);
            }
        }

        /// <summary>
        /// A missing or foreign id makes this a no-op, not an error.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var entity = await _db.CloudWorkflows
                .FirstOrDefaultAsync(w => w.Id == id && w.OwnerId == ownerId);
            if (entity is null) return;
            _db.CloudWorkflows.Remove(entity);
            await _db.SaveChangesAsync();
        }

        public async Task<IReadOnlyList<SavedWorkflow>> GetActiveAsync()
        {
            string ownerId = GetRequiredAccountOwnerId();
            return (await _db.CloudWorkflows
                .Where(w => w.OwnerId == ownerId && w.IsActive)
                .OrderByDescending(w => w.UpdatedAt)
                .ToListAsync())
                .Select(MapToSaved)
                .ToList();
        }

        public async Task SetActiveAsync(
            int id,
            bool isActive,
            string? executionPolicyJson = null,
            string? triggerConfigJson = null)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var entity = await _db.CloudWorkflows
                .FirstOrDefaultAsync(w => w.Id == id && w.OwnerId == ownerId);
            if (entity is null) return;
            entity.IsActive = isActive;
            entity.UpdatedAt = DateTime.UtcNow;
            // A null argument keeps the stored value, so this method cannot clear either setting.
            if (executionPolicyJson != null) entity.ExecutionPolicyJson = executionPolicyJson;
            if (triggerConfigJson != null) entity.TriggerConfigJson = triggerConfigJson;
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Sets the new state whatever the current one is; side effects depend only on the target
        /// state, and other states change just the state and UpdatedAt.
        /// </summary>
        public async Task SetLifecycleStateAsync(
            int id,
            LifecycleState newState,
            DateTime? validatedAt = null,
            string? safetyConfirmationRef = null)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var entity = await _db.CloudWorkflows
                .FirstOrDefaultAsync(w => w.Id == id && w.OwnerId == ownerId);
            if (entity is null) return;

            entity.LifecycleState = newState;
            entity.UpdatedAt = DateTime.UtcNow;

            // Without a supplied time, validation is stamped with the current UTC time.
            if (newState == LifecycleState.Validated)
                entity.ValidatedAt = validatedAt ?? DateTime.UtcNow;

            // Going back to Designed clears validation and the safety reference and deactivates
            // the workflow.
            if (newState == LifecycleState.Designed)
            {
                entity.ValidatedAt = null;
                entity.SafetyConfirmationRef = null;
                entity.IsActive = false;
            }

            // Assigned even when null, so entering HilPending without a reference clears any
            // earlier one.
            if (newState == LifecycleState.HilPending)
                entity.SafetyConfirmationRef = safetyConfirmationRef;

            if (newState == LifecycleState.Active)
                entity.IsActive = true;

            await _db.SaveChangesAsync();
        }

        // ---------------------------------------------------------------
        // Versioning stubs — cloud backend does not store history
        // ---------------------------------------------------------------

        public Task<IReadOnlyList<WorkflowVersionEntry>> ListVersionsAsync(int workflowId) =>
            Task.FromResult<IReadOnlyList<WorkflowVersionEntry>>(Array.Empty<WorkflowVersionEntry>());

        public Task<SavedWorkflow?> RestoreVersionAsync(int workflowId, int version) =>
            Task.FromResult<SavedWorkflow?>(null);

        // ---------------------------------------------------------------
        // Export ingress configs
        // ---------------------------------------------------------------
        public async Task SetExportIngressConfigAsync(int id, string? exportIngressConfigJson)
        {
            string ownerId = GetRequiredAccountOwnerId();
            var entity = await _db.CloudWorkflows
                .FirstOrDefaultAsync(w => w.Id == id && w.OwnerId == ownerId);
            if (entity is null) return;
            // Empty or whitespace input is stored as null, clearing the config.
            entity.ExportIngressConfigJson = string.IsNullOrWhiteSpace(exportIngressConfigJson)
                ? null : exportIngressConfigJson;
            entity.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Throws the same exception when there is no HttpContext and when the NameIdentifier claim
        /// is missing or blank.
        /// </summary>
        private string GetRequiredUserId()
        {
            var user = _http.HttpContext?.User ?? throw new InvalidOperationException("Authenticated cloud user is required.");
            var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException("Authenticated cloud user is required.");
            }

            return userId;
        }

        private string GetRequiredAccountOwnerId()
        {
            string userId = GetRequiredUserId();
            // Read without tracking, so the user record is never saved by the later
            // SaveChangesAsync calls.
            CloudUser currentUser = _db.Users
                .AsNoTracking()
                .FirstOrDefault(u => u.Id == userId)
                ?? throw new InvalidOperationException("Authenticated cloud user is required.");

            // The value returned here is what every workflow query compares OwnerId against.
            return CloudAccountRules.ResolveAccountOwnerId(currentUser);
        }

        /// <summary>
        /// Copies every shown column except OwnerId into the shared SavedWorkflow shape.
        /// </summary>
        private static SavedWorkflow MapToSaved(CloudWorkflow row) => new()
        {
            Id = row.Id,
            Name = row.Name,
            GraphJson = row.GraphJson,
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt,
            IsActive = row.IsActive,
            ExecutionPolicyJson = row.ExecutionPolicyJson,
            TriggerConfigJson = row.TriggerConfigJson,
            Version = row.Version,
            LifecycleState = row.LifecycleState,
            ValidatedAt = row.ValidatedAt,
            SafetyConfirmationRef = row.SafetyConfirmationRef,
            ExportIngressConfigJson = row.ExportIngressConfigJson
        };
    }
}
