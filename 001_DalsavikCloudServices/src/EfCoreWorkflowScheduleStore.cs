/*
 * Stores workflow schedules in EF Core tables and maps each row to the engine's WorkflowSchedule
 * through MapToDomain. Reads use no-tracking queries. Upserts and run-time updates load a tracked
 * row by WorkflowId, change it and save it. DeleteAsync and ClaimNextRunAsync send one set-based
 * statement straight to the database. GetAllAsync narrows results to the current user's workflows
 * when the request carries a NameIdentifier claim. ClaimNextRunAsync is a compare-and-set on
 * NextRunAt: when several callers expect the same value, only the update that still matches it
 * returns true.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Dalsavik.Cloud.Data;
using Dalsavik.Core.Engine;
using System.Security.Claims;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// EF-Core-backed implementation of <see cref="IWorkflowScheduleStore"/>.
/// </summary>
public sealed class EfCoreWorkflowScheduleStore : IWorkflowScheduleStore
{
    private readonly DalsavikCloudDbContext _db;
    /// <summary>
    /// Read only by TryGetUserId, so only GetAllAsync depends on an HTTP request being present.
    /// </summary>
    private readonly IHttpContextAccessor _http;

    public EfCoreWorkflowScheduleStore(DalsavikCloudDbContext db, IHttpContextAccessor http)
    {
        _db = db;
        _http = http;
    }

    public async Task<WorkflowSchedule?> GetByWorkflowIdAsync(int workflowId)
    {
        CloudWorkflowSchedule? entity = await _db.CloudWorkflowSchedules
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.WorkflowId == workflowId);
        return entity is null ? null : MapToDomain(entity);
    }

    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllEnabledAsync()
    {
        List<CloudWorkflowSchedule> rows = await _db.CloudWorkflowSchedules
            .AsNoTracking()
            .Where(s => s.IsEnabled)
            .ToListAsync();
        // No owner filter here, so enabled schedules of every owner are returned.
        return rows.Select(MapToDomain).ToList();
    }

    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllAsync()
    {
        string? ownerId = TryGetUserId();
        IQueryable<CloudWorkflowSchedule> query = _db.CloudWorkflowSchedules.AsNoTracking();

        // With no request, no user or no NameIdentifier claim, ownerId is null and every schedule
        // is returned unfiltered.
        if (ownerId is not null)
        {
            // This is an inner join, so a schedule is kept only if a workflow row with its
            // WorkflowId exists and that workflow's OwnerId equals the caller's id.
            query = query
                .Join(_db.CloudWorkflows,
                    s => s.WorkflowId,
                    w => w.Id,
                    (s, w) => new { s, w })
                .Where(x => x.w.OwnerId == ownerId)
                .Select(x => x.s);
        }

        List<CloudWorkflowSchedule> rows = await query.ToListAsync();
        return rows.Select(MapToDomain).ToList();
    }

    public async Task UpsertAsync(WorkflowSchedule schedule)
    {
        DateTime now = DateTime.UtcNow;

        // This query is tracked, unlike the reads, so the field assignments in the update branch
        // are written by SaveChangesAsync.
        CloudWorkflowSchedule? existing = await _db.CloudWorkflowSchedules
            .FirstOrDefaultAsync(s => s.WorkflowId == schedule.WorkflowId);

        if (existing is null)
        {
            // A new row takes CreatedAt from the schedule, or now when the caller left it at
            // default(DateTime); UpdatedAt is always now.
            _db.CloudWorkflowSchedules.Add(new CloudWorkflowSchedule
            {
                WorkflowId = schedule.WorkflowId,
                IsEnabled = schedule.IsEnabled,
                ScheduleType = schedule.ScheduleType,
                StartDateTimeUtc = schedule.StartDateTimeUtc,
                TimeZone = schedule.TimeZone,
                CronExpression = schedule.CronExpression,
                MissedRunPolicy = schedule.MissedRunPolicy,
                LastRunAt = schedule.LastRunAt,
                LastRunResult = schedule.LastRunResult,
                NextRunAt = schedule.NextRunAt,
                CreatedAt = schedule.CreatedAt == default ? now : schedule.CreatedAt,
                UpdatedAt = now,
                CreatedBy = schedule.CreatedBy
            });
        }
        else
        {
            // On update CreatedAt keeps its stored value, while every other field is overwritten
            // from the schedule, including nulls.
            existing.IsEnabled = schedule.IsEnabled;
            existing.ScheduleType = schedule.ScheduleType;
            existing.StartDateTimeUtc = schedule.StartDateTimeUtc;
            existing.TimeZone = schedule.TimeZone;
            existing.CronExpression = schedule.CronExpression;
            existing.MissedRunPolicy = schedule.MissedRunPolicy;
            existing.LastRunAt = schedule.LastRunAt;
            existing.LastRunResult = schedule.LastRunResult;
            existing.NextRunAt = schedule.NextRunAt;
            existing.UpdatedAt = now;
            existing.CreatedBy = schedule.CreatedBy;
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// This overload passes a null result, so it clears any stored LastRunResult rather than
    /// keeping it.
    /// </summary>
    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, DateTime? nextRunAt) =>
        await UpdateRunTimesAsync(workflowId, lastRunAt, null, nextRunAt);

    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, LastRunResult? lastRunResult, DateTime? nextRunAt)
    {
        CloudWorkflowSchedule? entity = await _db.CloudWorkflowSchedules
            .FirstOrDefaultAsync(s => s.WorkflowId == workflowId);
        // A missing schedule is ignored silently; this method never inserts.
        if (entity is null) return;

        entity.LastRunAt = lastRunAt;
        // Written even when null, so a null lastRunResult erases the previous result.
        entity.LastRunResult = lastRunResult;
        entity.NextRunAt = nextRunAt;
        entity.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
    }

    public async Task SetEnabledAsync(int workflowId, bool enabled)
    {
        CloudWorkflowSchedule? entity = await _db.CloudWorkflowSchedules
            .FirstOrDefaultAsync(s => s.WorkflowId == workflowId);
        if (entity is null) return;

        entity.IsEnabled = enabled;
        entity.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// ExecuteDeleteAsync issues the DELETE directly, bypassing the change tracker, and succeeds
    /// without error when no row matches.
    /// </summary>
    public async Task DeleteAsync(int workflowId) =>
        await _db.CloudWorkflowSchedules
            .Where(s => s.WorkflowId == workflowId)
            .ExecuteDeleteAsync();

    /// <summary>
    /// Atomic compare-and-set on <c>NextRunAt</c>. Returns <c>true</c> if the row's existing
    /// <c>NextRunAt</c> matched <paramref name="expectedNextRunAt"/> and the
    /// UPDATE was applied; <c>false</c> if another replica already advanced the row.
    /// </summary>
    public async Task<bool> ClaimNextRunAsync(int workflowId, DateTime expectedNextRunAt, DateTime? newNextRunAt)
    {
        // Both times must be UTC so the equality filter compares against the UTC values that
        // MapToDomain hands out.
        if (expectedNextRunAt.Kind != DateTimeKind.Utc)
            throw new ArgumentException("expectedNextRunAt must be UtcDateTimeKind.Utc.", nameof(expectedNextRunAt));
        if (newNextRunAt is { Kind: not DateTimeKind.Utc })
            throw new ArgumentException("newNextRunAt must be UtcDateTimeKind.Utc.", nameof(newNextRunAt));

        // Taken once on the client so the stored UpdatedAt is a single fixed value.
        DateTime updatedAt = DateTime.UtcNow;
        // A single UPDATE whose WHERE clause holds both the id and the expected time, so checking
        // and writing cannot be split by another caller. A row whose NextRunAt is null never
        // matches.
        int rowsAffected = await _db.CloudWorkflowSchedules
            .Where(s => s.WorkflowId == workflowId && s.NextRunAt == expectedNextRunAt)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(s => s.NextRunAt, newNextRunAt)
                .SetProperty(s => s.UpdatedAt, updatedAt));
        // Example: the row holds 10:00 and two callers both expect 10:00 and set 10:05. The first
        // updates one row and gets true. The second finds 10:05, matches nothing and gets false.
        return rowsAffected == 1;
    }

    /// <summary>
    /// Returns null when there is no HttpContext, no user or no NameIdentifier claim.
    /// </summary>
    private string? TryGetUserId() =>
        _http.HttpContext?.User?.FindFirstValue(ClaimTypes.NameIdentifier);

    // MySQL datetime columns come back as Unspecified; they hold UTC, and the claim requires Kind Utc.
    private static WorkflowSchedule MapToDomain(CloudWorkflowSchedule row) => new()
    {
        WorkflowId = row.WorkflowId,
        IsEnabled = row.IsEnabled,
        ScheduleType = row.ScheduleType,
        StartDateTimeUtc = CloudDateTime.AsUtc(row.StartDateTimeUtc),
        TimeZone = row.TimeZone,
        CronExpression = row.CronExpression,
        MissedRunPolicy = row.MissedRunPolicy,
        LastRunAt = CloudDateTime.AsUtc(row.LastRunAt),
        LastRunResult = row.LastRunResult,
        NextRunAt = CloudDateTime.AsUtc(row.NextRunAt),
        CreatedAt = row.CreatedAt,
        UpdatedAt = row.UpdatedAt,
        CreatedBy = row.CreatedBy
    };
}
