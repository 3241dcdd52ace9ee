/*
 * Stores, reads and validates per-workflow run schedules, and works out each schedule's next run
 * time with Cronos cron expressions. UpsertAsync checks that the workflow exists and validates the
 * input, then builds a complete replacement schedule. It keeps LastRunAt and CreatedAt from any
 * stored schedule and computes NextRunAt through CalcInitialNextRun. SetEnabledAsync changes the
 * enabled flag and, when enabling, recomputes a missing or past NextRunAt through
 * CalcNextRunAtFromSchedule. Every public result is either an anonymous response object or a
 * CloudServiceResult that pairs an HTTP status code with a body.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Cloud.Services.Workflows;

public sealed class CloudScheduleService
{
    private readonly IWorkflowRepository      _workflows;
    private readonly IWorkflowScheduleStore   _schedules;

    public CloudScheduleService(IWorkflowRepository repo, IWorkflowScheduleStore schedules)
    {
        _workflows = repo;
        _schedules = schedules;
    }

    /// <summary>
    /// The Select runs lazily, so the projection happens when the caller enumerates the result.
    /// Timestamps use the "O" round-trip format.
    /// </summary>
    public async Task<object> GetSummaryAsync()
    {
        var schedules = await _schedules.GetAllAsync();
        return schedules.Select(s => new
        {
            WorkflowId      = s.WorkflowId,
            IsEnabled       = s.IsEnabled,
            NextRunAt       = s.NextRunAt?.ToString("O"),
            LastRunAt       = s.LastRunAt?.ToString("O"),
            LastRunResult   = s.LastRunResult?.ToString(),
            CronExpression  = s.CronExpression,
            ScheduleType    = s.ScheduleType.ToString(),
        });
    }

    /// <summary>
    /// A missing workflow gives a 404 with no body, while a missing schedule gives a 404 with an
    /// error body, so callers can tell the two cases apart.
    /// </summary>
    public async Task<CloudServiceResult> GetByWorkflowIdAsync(int workflowId)
    {
        var wf = await _workflows.GetByIdAsync(workflowId);
        if (wf is null) return CloudServiceResult.NotFound();

        var sched = await _schedules.GetByWorkflowIdAsync(workflowId);
        return sched is null
            ? CloudServiceResult.NotFound(new { error = $"No schedule for workflow {workflowId}." })
            : CloudServiceResult.Ok(ScheduleToDto(sched));
    }

    public async Task<CloudServiceResult> UpsertAsync(int workflowId, UpsertScheduleInput req, string createdBy)
    {
        var wf = await _workflows.GetByIdAsync(workflowId);
        if (wf is null) return CloudServiceResult.NotFound();

        // ScheduleType is compared case-sensitively with "Recurring". Any other value, including
        // null, is stored as OneTime, which needs no cron expression.
        if (req.ScheduleType == "Recurring" && string.IsNullOrWhiteSpace(req.CronExpression))
            return CloudServiceResult.BadRequest(new { error = "CronExpression is required for Recurring schedules." });
        if (req.ScheduleType == "Recurring")
        {
            // This parse only rejects a bad expression early with a 400. CalcInitialNextRun parses
            // the expression again.
            try { Cronos.CronExpression.Parse(req.CronExpression!); }
            catch (Cronos.CronFormatException) { return CloudServiceResult.BadRequest(new { error = "Invalid CronExpression." }); }
        }
        // With RoundtripKind, a string ending in Z gives a Utc DateTime. A string with no zone
        // stays Unspecified and is still compared directly with UtcNow.
        if (!DateTime.TryParse(req.StartDateTimeUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var startUtc))
            return CloudServiceResult.BadRequest(new { error = "Invalid StartDateTimeUtc." });

        // The stored schedule supplies only LastRunAt and CreatedAt. LastRunResult is not copied
        // into the new object.
        var existing = await _schedules.GetByWorkflowIdAsync(workflowId);
        // A single timestamp feeds NextRunAt, CreatedAt and UpdatedAt so that they agree.
        var now      = DateTime.UtcNow;
        var sched    = new WorkflowSchedule
        {
            WorkflowId    = workflowId,
            IsEnabled     = req.IsEnabled ?? true,
            ScheduleType  = req.ScheduleType == "Recurring" ? ScheduleType.Recurring : ScheduleType.OneTime,
            StartDateTimeUtc = startUtc,
            TimeZone      = req.TimeZone ?? "UTC",
            CronExpression = req.CronExpression,
            MissedRunPolicy = ParseMissedRunPolicy(req.MissedRunPolicy),
            LastRunAt     = existing?.LastRunAt,
            NextRunAt     = CalcInitialNextRun(req, startUtc, now),
            CreatedAt     = existing?.CreatedAt ?? now,
            UpdatedAt     = now,
            CreatedBy     = createdBy,
        };

        await _schedules.UpsertAsync(sched);
        return CloudServiceResult.Ok(ScheduleToDto(sched));
    }

    public async Task<CloudServiceResult> SetEnabledAsync(int workflowId, bool isEnabled)
    {
        var sched = await _schedules.GetByWorkflowIdAsync(workflowId);
        if (sched is null) return CloudServiceResult.NotFound();

        await _schedules.SetEnabledAsync(workflowId, isEnabled);

        // This uses the copy read before the flag was written. A NextRunAt that is still in the
        // future is kept as it is.
        if (isEnabled && (!sched.NextRunAt.HasValue || sched.NextRunAt.Value <= DateTime.UtcNow))
        {
            var nextRunAt = CalcNextRunAtFromSchedule(sched, DateTime.UtcNow);
            await _schedules.UpdateRunTimesAsync(workflowId, sched.LastRunAt, nextRunAt);
        }

        return CloudServiceResult.Ok(new { isEnabled });
    }

    public Task DeleteAsync(int workflowId) => _schedules.DeleteAsync(workflowId);

    public static object ScheduleToDto(WorkflowSchedule s) => new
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
    /// Matching is case-sensitive, and null or any unrecognized text becomes Skip.
    /// </summary>
    private static MissedRunPolicy ParseMissedRunPolicy(string? s) => s switch
    {
        "RunImmediately" => MissedRunPolicy.RunImmediately,
        "MarkMissed"     => MissedRunPolicy.MarkMissed,
        _                => MissedRunPolicy.Skip,
    };

    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// A recurring schedule takes the next cron occurrence from startUtc while it lies ahead,
    /// otherwise after the current time. A one-time schedule whose start has passed gets no next run.
    /// </summary>
    private static DateTime? CalcInitialNextRun(UpsertScheduleInput req, DateTime startUtc, DateTime now)
    {
        if (req.ScheduleType == "Recurring" && !string.IsNullOrWhiteSpace(req.CronExpression))
        {
            try
            {
                var cron = Cronos.CronExpression.Parse(req.CronExpression);
                TimeZoneInfo tz;
                try { tz = TimeZoneInfo.FindSystemTimeZoneById(req.TimeZone ?? "UTC"); }
                catch (Exception ex) { _log.LogDebug(ex, "[CloudScheduleService] Unknown timezone '{Timezone}' — using UTC.", req.TimeZone ?? "UTC"); tz = TimeZoneInfo.Utc; }
                // SpecifyKind stops an Unspecified start from being shifted by the local offset.
                // When the start is in the future, the search is inclusive, so with cron "0 * * *
                // *" a start at 10:00 yields 10:00 itself. When the start has passed, the search
                // is exclusive from the present, so at 10:30 it yields 11:00.
                var from = startUtc > now ? new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc)) : DateTimeOffset.UtcNow;
                return cron.GetNextOccurrence(from, tz, inclusive: startUtc > now)?.UtcDateTime;
            }
            catch (Exception ex) { _log.LogDebug(ex, "[CloudScheduleService] Cron expression '{Expression}' invalid.", req.CronExpression); return null; }
        }
        // A one-time schedule runs at its start only if that start is still ahead.
        return startUtc > now ? startUtc : null;
    }

    /// <summary>
    /// The search is exclusive from fromUtc. An unknown time zone falls back to UTC, and an
    /// unparsable cron gives null, so re-enabling still succeeds but leaves no next run.
    /// </summary>
    private static DateTime? CalcNextRunAtFromSchedule(WorkflowSchedule s, DateTime fromUtc)
    {
        if (s.ScheduleType == ScheduleType.OneTime)
            return s.StartDateTimeUtc > fromUtc ? s.StartDateTimeUtc : null;

        if (string.IsNullOrWhiteSpace(s.CronExpression)) return null;
        try
        {
            var cron = Cronos.CronExpression.Parse(s.CronExpression);
            TimeZoneInfo tz;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone); }
            catch (Exception ex) { _log.LogDebug(ex, "[CloudScheduleService] Unknown timezone '{Timezone}' — using UTC.", s.TimeZone); tz = TimeZoneInfo.Utc; }
            // fromUtc is treated as UTC through a zero offset, and the result is converted back to
            // a UTC DateTime.
            return cron.GetNextOccurrence(new DateTimeOffset(fromUtc, TimeSpan.Zero), tz)?.UtcDateTime;
        }
        catch (Exception ex) { _log.LogDebug(ex, "[CloudScheduleService] Cron '{Expression}' invalid on re-enable.", s.CronExpression); return null; }
    }
}
