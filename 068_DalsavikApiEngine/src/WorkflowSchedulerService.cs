using System;
using System.Threading;
using System.Threading.Tasks;
using Cronos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Background service that polls workflow_schedule every N seconds and fires any due schedules.
///
/// Lifecycle:
///   StartAsync  → recalculate NextRunAt for all enabled schedules.
///  Poll loop    → claim due schedules, launch RunAsync detached, write audit events.
///  StopAsync    → BackgroundService base handles graceful shutdown via CancellationToken.
/// </summary>
public sealed class WorkflowSchedulerService : BackgroundService
{
    private readonly IWorkflowScheduleStore _schedules;
    private readonly IWorkflowRepository    _workflows;
    private readonly IExecutionEngine       _engine;
    private readonly SqliteAuditLog         _audit;
    private readonly IExecutionNotifier     _notifier;
    private readonly ILogger<WorkflowSchedulerService> _log;

    /// <summary>How often to check for due schedules. Default: 10 seconds.</summary>
    private readonly TimeSpan _pollInterval;

    public WorkflowSchedulerService(
        IWorkflowScheduleStore schedules,
        IWorkflowRepository    workflows,
        IExecutionEngine       engine,
        SqliteAuditLog         audit,
        IExecutionNotifier     notifier,
        ILogger<WorkflowSchedulerService> log,
        IConfiguration         config)
    {
        _schedules = schedules;
        _workflows = workflows;
        _engine    = engine;
        _audit     = audit;
        _notifier  = notifier;
        _log       = log;

        var intervalSec = config.GetValue<int>("Scheduler:PollIntervalSeconds", 10);
        // A configured value of zero or less gives a zero or negative interval, and Task.Delay
        // rejects negative values other than -1 ms, so the loop would then break or spin.
        _pollInterval   = TimeSpan.FromSeconds(intervalSec);
    }

    // ── BackgroundService entry point ─────────────────────────────────────

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("[Scheduler] WorkflowSchedulerService started. Poll interval: {Interval}s",
            _pollInterval.TotalSeconds);

        // On startup, recalculate NextRunAt for all enabled schedules and handle
        // any that were due while the service was down (missed-run policy).
        await RecalculateAllOnStartupAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException ex) when (stoppingToken.IsCancellationRequested)
            {
                _log.LogDebug(ex, "[Scheduler] Tick cancelled during shutdown.");
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[Scheduler] Unexpected error during tick.");
            }

            try
            {
                await Task.Delay(_pollInterval, stoppingToken);
            }
            catch (OperationCanceledException ex)
            {
                _log.LogDebug(ex, "[Scheduler] Delay cancelled during shutdown.");
                break; // Shutting down
            }
        }

        _log.LogInformation("[Scheduler] WorkflowSchedulerService stopped.");
    }

    // ── Startup recalculation ─────────────────────────────────────────────

    /// <summary>
    /// On service start, recalculate NextRunAt for every enabled schedule.
    /// Detect missed runs (NextRunAt is in the past, or missing after a previous run)
    /// and apply each schedule's MissedRunPolicy before advancing to the next future occurrence.
    /// </summary>
    private async Task RecalculateAllOnStartupAsync(CancellationToken ct)
    {
        var schedules = await _schedules.GetAllEnabledAsync();
        foreach (var sched in schedules)
        {
            if (sched.ScheduleType == ScheduleType.Manual) continue; // Manual never fires on its own
            try
            {
                var now        = DateTime.UtcNow;
                // A run counts as missed when NextRunAt is in the past, or when NextRunAt is null
                // after at least one run; a schedule that never ran and has no NextRunAt is not
                // treated as missed.
                var wasMissed  = (!sched.NextRunAt.HasValue && sched.LastRunAt.HasValue)
                                 || (sched.NextRunAt.HasValue && sched.NextRunAt.Value < now);
                // The next occurrence is computed from now, not from the stale NextRunAt, so
                // several missed slots collapse into one policy decision instead of a catch-up
                // burst.
                var next       = CalculateNextRunAt(sched, now);

                if (wasMissed)
                {
                    await HandleMissedRunAsync(sched, next, ct);
                }
                else
                {
                    await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                }
            }
            catch (Exception ex)
            {
                // Failures are caught per schedule so that one bad row cannot stop recalculation
                // for the rest.
                _log.LogError(ex, "[Scheduler] Failed to recalculate schedule for workflow {Id}.", sched.WorkflowId);
            }
        }
    }

    /// <summary>
    /// Apply the missed-run policy when a schedule's run was missed on startup.
    /// </summary>
    private async Task HandleMissedRunAsync(WorkflowSchedule sched, DateTime? next, CancellationToken ct)
    {
        switch (sched.MissedRunPolicy)
        {
            case MissedRunPolicy.RunImmediately:
                _log.LogWarning(
                    "[Scheduler] Workflow {Id} missed its scheduled run. RunImmediately policy — executing now.",
                    sched.WorkflowId);

                // Advance NextRunAt FIRST (atomically claim the old slot) so the poll
                // loop cannot re-fire this schedule after we've started the run.
                // Use the original NextRunAt as the claim criterion (to prevent double-fire),
                // then immediately execute without waiting for the next poll tick.
                var original = sched.NextRunAt ?? DateTime.UtcNow;
                // The claim matches on the old NextRunAt, so if a poll tick already advanced it,
                // this returns false and the workflow is not fired twice.
                if (await _schedules.ClaimNextRunAsync(sched.WorkflowId, original, next))
                {
                    // Execute immediately (we don't use scheduledTime for execution, use UtcNow)
                    _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, DateTime.UtcNow, "missed-immediate"), CancellationToken.None);
                }
                else
                {
                    // Schedule already advanced by poll loop — just update run times for safety
                    await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                }
                // When NextRunAt was null, the claim uses UtcNow as the expected value, which a
                // stored null will not match, so such schedules fall into the else branch and are
                // not run.
                break;

            case MissedRunPolicy.MarkMissed:
                _log.LogWarning(
                    "[Scheduler] Workflow {Id} missed its scheduled run. MarkMissed policy — recording audit.",
                    sched.WorkflowId);
                _audit.TryRecord(new AuditEvent
                {
                    Action       = "WorkflowScheduleMissed",
                    UserId       = sched.CreatedBy,
                    UserRole     = "system",
                    ResourceType = "Workflow",
                    ResourceId   = sched.WorkflowId.ToString(),
                    Detail       = $"Scheduled run was missed. NextRunAt recalculated to {next:O}. Policy=MarkMissed."
                });
                await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                break;

            default: // Skip
                _log.LogInformation(
                    "[Scheduler] Workflow {Id} missed its scheduled run. Skip policy — advancing to next.",
                    sched.WorkflowId);
                await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                break;
        }
    }

    // ── Poll tick ─────────────────────────────────────────────────────────

    /// <summary>
    /// One poll cycle: find all due schedules, claim each atomically, fire detached runs.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        var enabled = await _schedules.GetAllEnabledAsync();
        var now     = DateTime.UtcNow;

        foreach (var sched in enabled)
        {
            if (sched.ScheduleType == ScheduleType.Manual) continue; // Manual never fires on its own
            // A null NextRunAt means a fired OneTime schedule, a blank or invalid cron expression,
            // or no further occurrence; such schedules are skipped on every tick.
            if (!sched.NextRunAt.HasValue || sched.NextRunAt.Value > now)
                continue; // Not due yet

            var scheduledTime = sched.NextRunAt.Value;

            // Calculate and save the next occurrence BEFORE firing so that even if
            // the process crashes mid-run, the schedule is already advanced.
            var nextRunAt = CalculateNextRunAt(sched, now);

            // Atomically claim — this row update wins the race across multiple instances.
            var claimed = await _schedules.ClaimNextRunAsync(sched.WorkflowId, scheduledTime, nextRunAt);
            // Only the caller whose claim succeeds fires the run, so a slot fires once even with
            // several instances polling the same store.
            if (!claimed)
            {
                // Another instance (or duplicate tick) already claimed this window.
                continue;
            }

            // Fire the workflow detached from the scheduler loop.
            _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, scheduledTime), CancellationToken.None);
        }
    }

    // ── Workflow execution ────────────────────────────────────────────────

    /// <summary>
    /// Loads the current saved state of the workflow and executes it as a detached run.
    /// Records start/end audit events and updates last-run fields.
    /// </summary>
    /// <param name="workflowId">The workflow to execute.</param>
    /// <param name="scheduledTime">The time the schedule was supposed to fire.</param>
    /// <param name="runContext">Optional suffix appended to the audit context (e.g. "missed-immediate").</param>
    private async Task FireWorkflowAsync(int workflowId, DateTime scheduledTime, string? runContext = null)
    {
        var actualStart = DateTime.UtcNow;
        _audit.TryRecord(new AuditEvent
        {
            Action       = "WorkflowScheduledStart",
            UserId       = "system",
            UserRole     = "system",
            ResourceType = "Workflow",
            ResourceId   = workflowId.ToString(),
            Detail       = $"ScheduledTime={scheduledTime:O} ActualStart={actualStart:O} Context={runContext ?? ""}"
        });

        string  runId    = "(unknown)";
        bool    success  = false;
        string? errorMsg = null;
        var     sw       = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Load current saved workflow
            var wf = await _workflows.GetByIdAsync(workflowId);
            if (wf is null)
            {
                _log.LogWarning("[Scheduler] Workflow {Id} not found — skipping scheduled run.", workflowId);
                // Mark schedule as disabled since the workflow was deleted
                await _schedules.SetEnabledAsync(workflowId, false);
                // Returning here skips the last-run update and the end audit event, so a missing
                // or inactive workflow leaves only a start event.
                return;
            }

            if (wf.LifecycleState != LifecycleState.Active)
            {
                _log.LogWarning(
                    "[Scheduler] Workflow {Id} is not Active (state={State}) — skipping scheduled run.",
                    workflowId, wf.LifecycleState);
                return;
            }

            var definition = _engine.ParseWorkflow(wf.GraphJson);
            definition.WorkflowId = workflowId;
            definition.Name       = wf.Name;
            definition.Version    = wf.Version;

            var input = new
            {
                TriggerType   = "Scheduled",
                ScheduledTime = scheduledTime,
                ActualStart   = actualStart
            };

            var executionContext = await _engine.RunAsync(
                definition, input, new ExecutionPolicy(), ct: CancellationToken.None);

            runId    = executionContext.RunId;
            success  = executionContext.State == WorkflowRunState.Completed;
            errorMsg = executionContext.ErrorMessage;

            // The stopwatch stops before notification, so notifier latency is not counted in the
            // recorded duration.
            sw.Stop();
            await _notifier.WorkflowCompletedAsync(executionContext.RunId, wf.Name, success, errorMsg);
        }
        catch (Exception ex)
        {
            sw.Stop();
            errorMsg = ex.Message;
            _log.LogError(ex, "[Scheduler] Scheduled run of workflow {Id} threw an exception.", workflowId);
        }

        // ── Update last-run fields ────────────────────────────────────────
        var lastRunUtc = actualStart;
        var result     = success ? LastRunResult.Success : LastRunResult.Failed;

        // The schedule is reloaded because it may have been edited or disabled while the run was
        // going; if the row is gone, the last-run fields are not written.
        var schedAfter = await _schedules.GetByWorkflowIdAsync(workflowId);
        if (schedAfter is not null)
        {
            // Recomputing from the finish time means a run that outlasts its next cron slot pushes
            // NextRunAt past that slot rather than leaving it already due.
            var newNextRun = CalculateNextRunAt(schedAfter, DateTime.UtcNow);
            await _schedules.UpdateRunTimesAsync(workflowId, lastRunUtc, result, newNextRun);
        }

        // ── Audit ─────────────────────────────────────────────────────────
        _audit.TryRecord(new AuditEvent
        {
            Action       = "WorkflowScheduledEnd",
            UserId       = "system",
            UserRole     = "system",
            ResourceType = "Workflow",
            ResourceId   = workflowId.ToString(),
            Outcome      = success ? "Success" : "Failed",
            Detail       = $"RunId={runId} Duration={sw.Elapsed.TotalSeconds:F1}s Error={errorMsg ?? ""}"
        });
    }

    // ── Cron / schedule helpers ───────────────────────────────────────────

    /// <summary>
    /// Calculate the next UTC run time for a schedule based on its type and configuration.
    /// Returns null for OneTime schedules that have already fired (or are in the past).
    /// </summary>
    private DateTime? CalculateNextRunAt(WorkflowSchedule sched, DateTime fromUtc)
    {
        if (sched.ScheduleType == ScheduleType.OneTime)
        {
            // OneTime: NextRunAt is the StartDateTime unless it has already passed,
            // in which case it should be disabled (not re-scheduled).
            return sched.StartDateTimeUtc > fromUtc ? sched.StartDateTimeUtc : null;
        }

        if (string.IsNullOrWhiteSpace(sched.CronExpression))
            return null;

        try
        {
            var cron       = CronExpression.Parse(sched.CronExpression, CronFormat.Standard);
            TimeZoneInfo tz;

            try
            {
                // An unknown time zone id falls back to UTC rather than failing, so the schedule
                // keeps running at UTC times.
                tz = TimeZoneInfo.FindSystemTimeZoneById(sched.TimeZone);
            }
            catch (TimeZoneNotFoundException tzEx)
            {
                _log.LogDebug(tzEx, "[Scheduler] Unknown timezone '{Tz}'; using UTC.", sched.TimeZone);
                tz = TimeZoneInfo.Utc;
            }

            // inclusive: false excludes fromUtc itself; a cron of "0 * * * *" evaluated at exactly
            // 10:00 returns 11:00, not 10:00.
            var next = cron.GetNextOccurrence(DateTimeOffset.FromFileTime(fromUtc.ToFileTime()), tz, inclusive: false);
            // Null means the expression has no later occurrence.
            return next?.UtcDateTime;
        }
        catch (FormatException ex)
        {
            // A cron that fails to parse yields null, leaving the schedule enabled but never due.
            _log.LogDebug(ex, "[Scheduler] Invalid cron expression '{Expr}' for workflow {WorkflowId}.",
                sched.CronExpression, sched.WorkflowId);
            return null;
        }
    }
}
