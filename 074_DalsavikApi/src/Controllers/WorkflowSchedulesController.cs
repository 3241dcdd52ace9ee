/*
 * Serves HTTP endpoints for one workflow's schedule: read it, create or replace it, switch it on
 * or off, and delete it. The mutating actions first check the caller's role through
 * AuthorizationHelper, then change the schedule store, and then record an audit event. Upsert
 * builds a whole new schedule record from the request, keeps LastRunAt and CreatedAt from any
 * existing row, and uses Cronos to work out the first NextRunAt. SetEnabled works NextRunAt out
 * again from the stored schedule when re-enabling would leave it missing or already past.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Schedule CRUD — stores scheduling metadata for a workflow.
/// </summary>
[ApiController]
[Route("api/workflows/{workflowId:int}/schedule")]
public class WorkflowSchedulesController : ControllerBase
{
    private readonly IWorkflowScheduleStore        _store;
    private readonly IWorkflowRepository           _workflows;
    private readonly IUserSessionService           _sessions;
    private readonly SqliteAuditLog                _audit;
    private readonly ILogger<WorkflowSchedulesController> _log;

    public WorkflowSchedulesController(
        IWorkflowScheduleStore store,
        IWorkflowRepository    workflows,
        IUserSessionService    sessions,
        SqliteAuditLog         auditLog,
        ILogger<WorkflowSchedulesController> logger)
    {
        _store     = store;
        _workflows = workflows;
        _sessions  = sessions;
        _audit     = auditLog;
        _log       = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Get(int workflowId)
    {
        WorkflowSchedule? schedule = await _store.GetByWorkflowIdAsync(workflowId);
        // A workflow with no schedule returns 204 with an empty body, not 404, so callers must
        // check the status code.
        return schedule == null ? NoContent() : Ok(ToDto(schedule));
    }

    [HttpPost]
    public async Task<IActionResult> Upsert(int workflowId, [FromBody] UpsertScheduleRequest req)
    {
        (User actor, IActionResult? errorResult) = AuthorizationHelper.Require(Request, _sessions,
            UserRole.Submitter, UserRole.Admin);
        // Only Submitter and Admin sessions get past this point; any other caller receives the
        // helper's error result unchanged.
        if (errorResult != null) return errorResult;

        // Validate workflow exists.
        SavedWorkflow? doc = await _workflows.GetByIdAsync(workflowId);
        if (doc == null) return NotFound(new { Message = $"Workflow {workflowId} not found." });

        // The type is compared case-sensitively with "Recurring". Any other value, "recurring"
        // included, falls through below as a one-time DateTime schedule and needs no cron.
        if (req.ScheduleType == "Recurring" && string.IsNullOrWhiteSpace(req.CronExpression))
            return BadRequest(new { Message = "CronExpression is required for Recurring schedules." });

        // Validate start time — must be parseable as UTC ISO 8601.
        if (!DateTime.TryParse(req.StartDateTimeUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime startUtc))
            return BadRequest(new { Message = "Invalid StartDateTimeUtc format. Use ISO 8601." });

        // Calculate the first NextRunAt immediately.
        WorkflowSchedule? existing = await _store.GetByWorkflowIdAsync(workflowId);
        // The same instant is used for the future-or-past tests in the NextRunAt calculation and
        // for the CreatedAt and UpdatedAt stamps.
        DateTime now = DateTime.UtcNow;

        // The record is rebuilt from the request rather than patched. Only LastRunAt and CreatedAt
        // come from the existing row, so LastRunResult is not copied, and CreatedBy becomes the
        // current actor even on an update.
        WorkflowSchedule sched = new WorkflowSchedule
        {
            WorkflowId        = workflowId,
            IsEnabled         = req.IsEnabled ?? true,
            ScheduleType      = req.ScheduleType == "Recurring" ? ScheduleType.Recurring : ScheduleType.DateTime,
            StartDateTimeUtc  = startUtc,
            TimeZone          = req.TimeZone ?? "UTC",
            CronExpression    = req.CronExpression,
            MissedRunPolicy   = ParseMissedRunPolicy(req.MissedRunPolicy),
            LastRunAt         = existing?.LastRunAt,
            NextRunAt         = CalculateInitialNextRun(req, startUtc, now),
            CreatedAt         = existing?.CreatedAt ?? now,
            UpdatedAt         = now,
            CreatedBy         = actor.UserId,
        };

        _log.LogInformation("[Schedule] {Action} schedule for workflow {WorkflowId} by {User} — type={Type} cron='{Cron}' nextRun={NextRun}",
            existing == null ? "Created" : "Updated", workflowId, actor.UserId,
            sched.ScheduleType, sched.CronExpression, sched.NextRunAt);

        // The schedule is written before the audit event, so it is saved before any audit call is
        // made.
        await _store.UpsertAsync(sched);

        _audit.TryRecord(new AuditEvent
        {
            Action       = existing == null ? "WorkflowScheduleCreated" : "WorkflowScheduleUpdated",
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            ResourceType = "WorkflowSchedule",
            ResourceId   = workflowId.ToString(),
            Detail       = $"Type={sched.ScheduleType} NextRunAt={sched.NextRunAt:O}",
        });

        return Ok(ToDto(sched));
    }

    [HttpPut("enabled")]
    public async Task<IActionResult> SetEnabled(int workflowId, [FromBody] SetEnabledRequest req)
    {
        (User actor, IActionResult? errorResult) = AuthorizationHelper.Require(Request, _sessions,
            UserRole.Submitter, UserRole.Admin);
        if (errorResult != null) return errorResult;

        WorkflowSchedule? sched = await _store.GetByWorkflowIdAsync(workflowId);
        if (sched == null) return NotFound(new { Message = $"No schedule for workflow {workflowId}." });

        // The flag is written first. The recalculation below uses the snapshot loaded above, and
        // only its timing fields matter there.
        await _store.SetEnabledAsync(workflowId, req.IsEnabled);

        // Disabling leaves NextRunAt unchanged, so a stale value can remain. Example: cron "0 * *
        // * *" in UTC, disabled with NextRunAt 09:00 and re-enabled at 10:30, gives a new
        // NextRunAt of 11:00.
        if (req.IsEnabled && (!sched.NextRunAt.HasValue || sched.NextRunAt.Value <= DateTime.UtcNow))
        {
            // No next run or overdue while disabled — recalculate from now.
            DateTime? recalculated = CalculateNextRunAtFromSchedule(sched, DateTime.UtcNow);
            await _store.UpdateRunTimesAsync(workflowId, sched.LastRunAt, recalculated);
        }

        _audit.TryRecord(new AuditEvent
        {
            Action       = req.IsEnabled ? "WorkflowScheduleEnabled" : "WorkflowScheduleDisabled",
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            ResourceType = "WorkflowSchedule",
            ResourceId   = workflowId.ToString(),
            Detail       = req.IsEnabled ? "NextRunAt recalculated on re-enable." : string.Empty,
        });

        // The response echoes the requested flag rather than reading the store again.
        return Ok(new { req.IsEnabled });
    }

    [HttpDelete]
    public async Task<IActionResult> Delete(int workflowId)
    {
        (User actor, IActionResult? errorResult) = AuthorizationHelper.Require(Request, _sessions,
            UserRole.Admin);
        // Deletion is limited to Admin; Submitters can create and toggle schedules but not remove
        // them.
        if (errorResult != null) return errorResult;

        // No check is made that a schedule exists, so the response is 204 either way.
        await _store.DeleteAsync(workflowId);

        _audit.TryRecord(new AuditEvent
        {
            Action       = "WorkflowScheduleDeleted",
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            ResourceType = "WorkflowSchedule",
            ResourceId   = workflowId.ToString(),
        });

        return NoContent();
    }

    // ── Mapping ───────────────────────────────────────────────────────────────

    private static object ToDto(WorkflowSchedule s) => new
    {
        WorkflowId      = s.WorkflowId,
        IsEnabled       = s.IsEnabled,
        ScheduleType    = s.ScheduleType.ToString(),
        StartDateTimeUtc = s.StartDateTimeUtc.ToString("O"),
        TimeZone        = s.TimeZone,
        CronExpression  = s.CronExpression,
        MissedRunPolicy = s.MissedRunPolicy.ToString(),
        LastRunAt       = s.LastRunAt?.ToString("O"),
        LastRunResult   = s.LastRunResult?.ToString(),
        NextRunAt       = s.NextRunAt?.ToString("O"),
        CreatedAt       = s.CreatedAt.ToString("O"),
        UpdatedAt       = s.UpdatedAt.ToString("O"),
        CreatedBy       = s.CreatedBy,
    };

    /// <summary>
    /// Matching is exact and case-sensitive; null or any unrecognised text becomes Skip.
    /// </summary>
    private static MissedRunPolicy ParseMissedRunPolicy(string? s) => s switch
    {
        "RunImmediately" => MissedRunPolicy.RunImmediately,
        "MarkMissed"     => MissedRunPolicy.MarkMissed,
        _                => MissedRunPolicy.Skip,
    };

    // ── NextRunAt calculation ─────────────────────────────────────────────────

    private DateTime? CalculateInitialNextRun(UpsertScheduleRequest req, DateTime startUtc, DateTime now)
    {
        // One-time path: a start in the future is the run time, and a past start gives null.
        // Example: start 08:00 with now 09:00 leaves NextRunAt unset.
        if (req.ScheduleType != "Recurring" || string.IsNullOrWhiteSpace(req.CronExpression))
            return startUtc > now ? startUtc : null;

        try
        {
            Cronos.CronExpression expression = Cronos.CronExpression.Parse(req.CronExpression);
            TimeZoneInfo          tz;
            try
            {
                // Only a not-found id falls back to UTC here. Other time-zone errors reach the
                // outer catch and give null.
                tz = TimeZoneInfo.FindSystemTimeZoneById(req.TimeZone ?? "UTC");
            }
            catch (TimeZoneNotFoundException tzEx)
            {
                _log.LogDebug(tzEx, "[Schedule] Unknown timezone '{Tz}'; using UTC.", req.TimeZone ?? "UTC");
                tz = TimeZoneInfo.Utc;
            }
            // A future start is searched from the start itself and inclusively, so a start that
            // lands on a cron match is the first run. A past start is searched exclusively from
            // the current time. Example: cron "0 9 * * *" with start tomorrow 09:00 UTC gives
            // tomorrow 09:00.
            DateTimeOffset        from       = startUtc > now
                ? new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc))
                : DateTimeOffset.UtcNow;
            return expression.GetNextOccurrence(from, tz, inclusive: startUtc > now)?.UtcDateTime;
        }
        catch (Exception ex)
        {
            // A parse failure is only logged at debug level, so Upsert still saves the schedule,
            // with NextRunAt null.
            _log.LogDebug(ex, "[Schedule] Invalid cron '{Cron}'; NextRunAt unset.", req.CronExpression);
            return null;
        }
    }

    /// <summary>
    /// Called from SetEnabled. Unlike the initial calculation, it reads the stored ScheduleType
    /// enum and always searches exclusively from fromUtc.
    /// </summary>
    private DateTime? CalculateNextRunAtFromSchedule(WorkflowSchedule s, DateTime fromUtc)
    {
        if (s.ScheduleType == ScheduleType.DateTime)
            return s.StartDateTimeUtc > fromUtc ? s.StartDateTimeUtc : null;

        // A recurring schedule with no cron has nothing to evaluate, so its next run is null.
        if (string.IsNullOrWhiteSpace(s.CronExpression)) return null;

        try
        {
            Cronos.CronExpression expression = Cronos.CronExpression.Parse(s.CronExpression);
            TimeZoneInfo          tz;
            try
            {
                // Unlike the initial calculation, the stored TimeZone is passed without a "UTC"
                // default.
                tz = TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone);
            }
            catch (TimeZoneNotFoundException tzEx)
            {
                _log.LogDebug(tzEx, "[Schedule] Unknown timezone '{Tz}' for workflow {WorkflowId}; using UTC.",
                    s.TimeZone, s.WorkflowId);
                tz = TimeZoneInfo.Utc;
            }
            // The offset is fixed at zero, so fromUtc is read as UTC whatever its Kind.
            DateTimeOffset        from       = new DateTimeOffset(fromUtc, TimeSpan.Zero);
            // The search is exclusive, so an occurrence exactly at fromUtc is skipped in favour of
            // the next one.
            return expression.GetNextOccurrence(from, tz)?.UtcDateTime;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[Schedule] Invalid cron '{Cron}' for workflow {WorkflowId}; NextRunAt unset.",
                s.CronExpression, s.WorkflowId);
            return null;
        }
    }
}

// ── Request models ────────────────────────────────────────────────────────────

public sealed class UpsertScheduleRequest
{
    /// <summary>
    /// Any value other than the exact text "Recurring" is treated as a one-time schedule.
    /// </summary>
    public required string  ScheduleType     { get; init; } // "DateTime" or "Recurring"
    /// <summary>
    /// Parsed with RoundtripKind; a string without a zone designator keeps Kind Unspecified and is
    /// used as it stands.
    /// </summary>
    public required string  StartDateTimeUtc { get; init; } // ISO 8601 UTC
    /// <summary>
    /// When null, "UTC" is used both for storage and for cron evaluation.
    /// </summary>
    public          string? TimeZone         { get; init; } // IANA or Windows TZ ID
    public          string? CronExpression   { get; init; }
    public          string? MissedRunPolicy  { get; init; } // "Skip"|"RunImmediately"|"MarkMissed"
    /// <summary>
    /// Null means enabled when the schedule is upserted.
    /// </summary>
    public          bool?   IsEnabled        { get; init; }
}

public sealed class SetEnabledRequest
{
    /// <summary>
    /// A body that omits this property binds to false and so disables the schedule.
    /// </summary>
    public bool IsEnabled { get; init; }
}
