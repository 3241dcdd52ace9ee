using System.Security.Claims;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Engine;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Dalsavik.Cloud.Services.Audit;
using Dalsavik.Core.Engine;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Background service that evaluates workflow schedules and fires scheduled runs.
/// Polls <see cref="IWorkflowScheduleStore.GetAllEnabledAsync"/> at a configurable
/// interval and queues any schedule whose <em>NextRunAt</em> has passed.
/// Cron expressions are evaluated with the Cronos library.
/// </summary>
public sealed class CloudWorkflowSchedulerService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<CloudWorkflowSchedulerService> _log;
    private readonly TimeSpan _pollInterval;

    public CloudWorkflowSchedulerService(
        IServiceScopeFactory       scopes,
        ILogger<CloudWorkflowSchedulerService> log,
        IConfiguration             config)
    {
        _scopes       = scopes;
        _log          = log;
        // Defaults to 10 seconds when the key is absent. Zero or a negative value is not rejected
        // here.
        _pollInterval = TimeSpan.FromSeconds(
            config.GetValue<int>("Scheduler:PollIntervalSeconds", 10));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("[CloudScheduler] Started. Poll interval: {Interval}s",
            _pollInterval.TotalSeconds);

        // Runs once before the first tick, so missed slots get their policy applied before the
        // normal loop would fire them all as due.
        await RecalculateAllOnStartupAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a tick ends the loop, while any other exception is only
                // logged so one bad tick does not stop the service.
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CloudScheduler] Tick error.");
            }

            try { await Task.Delay(_pollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// On startup, recalculate NextRunAt for all enabled schedules so that any
    /// that were missed while the server was down get the correct next-run time.
    /// </summary>
    private async Task RecalculateAllOnStartupAsync(CancellationToken ct)
    {
        using var scope     = _scopes.CreateScope();
        var schedules = scope.ServiceProvider
            .GetRequiredService<IWorkflowScheduleStore>();

        // Each schedule has its own try/catch, so one failing schedule does not block
        // recalculation of the rest.
        foreach (var sched in await schedules.GetAllEnabledAsync())
        {
            // Manual schedules never fire on their own, so no missed slot is run for them.
            if (sched.ScheduleType == ScheduleType.Manual)
                continue;
            try
            {
                // Used both as the base for the next occurrence and as the cutoff for deciding a
                // slot was missed.
                var fromTime = DateTime.UtcNow;
                var newNext = CalculateNextRunAt(sched, fromTime);

                // Detect a missed slot: NextRunAt is in the past, or there is no
                // NextRunAt although the schedule has run before.
                var isMissed = !sched.NextRunAt.HasValue
                    ? sched.LastRunAt.HasValue
                    : sched.NextRunAt.Value < fromTime;

                if (isMissed)
                {
                    await HandleMissedRunAsync(sched, newNext, scope.ServiceProvider, ct);
                    // The missed-run handler writes the run times itself, so the plain update
                    // below must not run as well.
                    continue;
                }

                await schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, newNext);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CloudScheduler] Recalculate failed for workflow {Id}.",
                    sched.WorkflowId);
            }
        }
    }

    /// <summary>
    /// Applies the <see cref="MissedRunPolicy"/> for a schedule that was not
    /// triggered when the server was down or the next run time has passed.
    /// </summary>
    private async Task HandleMissedRunAsync(
        WorkflowSchedule sched,
        DateTime? next,
        IServiceProvider sp,
        CancellationToken ct)
    {
        var schedules = sp.GetRequiredService<IWorkflowScheduleStore>();
        var audit     = sp.GetRequiredService<EfCoreAuditLog>();

        switch (sched.MissedRunPolicy)
        {
            case MissedRunPolicy.RunOnce:
                // Atomically claim the slot — only one instance fires.
                var scheduledTime = sched.NextRunAt ?? DateTime.UtcNow;
                if (await schedules.ClaimNextRunAsync(sched.WorkflowId, scheduledTime, next))
                {
                    // The run is started as fire-and-forget with the actual start time, not the
                    // missed slot time. Exceptions in it are caught inside FireWorkflowAsync.
                    _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, DateTime.UtcNow));
                }
                else
                {
                    // The claim lost, but NextRunAt is still rewritten to the freshly calculated
                    // value.
                    await schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                }
                break;

            case MissedRunPolicy.LogAndSkip:
                audit.TryRecord(new AuditEvent
                {
                    Action       = "WorkflowScheduleMissed",
                    UserId       = sched.CreatedBy,
                    UserRole     = "system",
                    ResourceType = "Workflow",
                    ResourceId   = sched.WorkflowId.ToString(),
                    Detail       = $"Missed run. NextRunAt={next:O}",
                });
                await schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                break;

            default: // Skip
                await schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                break;
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var schedules   = scope.ServiceProvider.GetRequiredService<IWorkflowScheduleStore>();
        var now         = DateTime.UtcNow;

        foreach (var sched in await schedules.GetAllEnabledAsync())
        {
            // Schedules without a NextRunAt, such as a finished one-off or an invalid cron, are
            // never fired by the tick.
            if (sched.ScheduleType == ScheduleType.Manual || !sched.NextRunAt.HasValue || sched.NextRunAt.Value > now)
                continue;

            // Capture the scheduled time before claiming; the atomic claim uses
            // it as the expected value so only one instance across a multi-server
            // deployment can advance NextRunAt for this slot.
            var scheduledTime = sched.NextRunAt.Value;
            // Calculated from now rather than from the slot, so a late tick jumps past every
            // occurrence it missed instead of catching up one at a time.
            var next = CalculateNextRunAt(sched, now);

            if (!await schedules.ClaimNextRunAsync(sched.WorkflowId, scheduledTime, next))
                continue; // another instance already claimed this slot

            // Fired without awaiting so a long workflow does not hold up the loop. It opens its
            // own scope because this tick's scope is disposed when the tick ends.
            _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, scheduledTime));
        }
    }

    private async Task FireWorkflowAsync(int workflowId, DateTime scheduledTime)
    {
        using var scope = _scopes.CreateScope();
        var sp          = scope.ServiceProvider;
        var workflow    = sp.GetRequiredService<CloudSystemWorkflowAccess>();
        var engine      = sp.GetRequiredService<IExecutionEngine>();
        var schedules   = sp.GetRequiredService<IWorkflowScheduleStore>();
        var audit       = sp.GetRequiredService<EfCoreAuditLog>();
        var notifier    = sp.GetRequiredService<IExecutionNotifier>();
        var startTime   = DateTime.UtcNow;               // when we actually began executing

        var success = false;
        string? error = null;
        var runId = "(unknown)";
        try
        {
            var saved = await workflow.GetByIdAsync(workflowId);
            if (saved is null)
            {
                // The schedule is disabled when its workflow no longer exists, so it is not
                // claimed again on every tick.
                await schedules.SetEnabledAsync(workflowId, false);
                return;
            }
            if (saved.LifecycleState != LifecycleState.Active)
                return;

            var definition           = engine.ParseWorkflow(saved.GraphJson);
            definition.WorkflowId    = workflowId;
            definition.Name          = saved.Name;
            definition.Version       = saved.Version;

            var payload = new { Source = "Scheduled", ScheduledTime = scheduledTime, StartTime = startTime };

            // The job store is owner-scoped through the request user; a scheduled run acts as the
            // owner the workflow row holds.
            var ownerId = await sp.GetRequiredService<DalsavikCloudDbContext>().CloudWorkflows
                .Where(w => w.Id == workflowId).Select(w => w.OwnerId).FirstAsync();
            sp.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, ownerId)], "Scheduler"))
            };

            var ctx  = await engine.RunAsync(
                definition, payload, new ExecutionPolicy { OwnerUserId = ownerId });
            runId   = ctx.RunId;
            success = ctx.State == WorkflowRunState.Succeeded;
            error   = ctx.ErrorMessage;
            // When the notifier throws, the run is still counted as successful if the engine
            // reported success, and the error message is replaced by the exception's.
            await notifier.WorkflowCompletedAsync(ctx.RunId, saved.Name, success, error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _log.LogError(ex, "[CloudScheduler] Scheduled run failed for workflow {Id}.", workflowId);
        }

        // Reloaded after the run because the schedule may have changed while the workflow
        // executed.
        var sched = await schedules.GetByWorkflowIdAsync(workflowId);
        if (sched is not null)
        {
            // Recalculated from the finish time, so occurrences that passed during a long run are
            // skipped.
            var next = CalculateNextRunAt(sched, DateTime.UtcNow);
            await schedules.UpdateRunTimesAsync(workflowId, startTime,
                success ? LastRunResult.Success : LastRunResult.Failed, next);
        }

        audit.TryRecord(new AuditEvent
        {
            Action       = "WorkflowScheduledEnd",
            UserId       = "system",
            UserRole     = "system",
            ResourceType = "Workflow",
            ResourceId   = workflowId.ToString(),
            Outcome      = success ? "Success" : "Failed",
            Detail       = $"RunId={runId} Error={error}",
        });
    }

    // ══════════════════════════════════════════════════════════
    //  Next-run calculation
    // ══════════════════════════════════════════════════════════

    private static readonly ILogger _schedLog = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    private static DateTime? CalculateNextRunAt(WorkflowSchedule sched, DateTime fromUtc)
    {
        if (sched.ScheduleType == ScheduleType.Once)
        {
            // A one-off schedule fires only while its start is still ahead of fromUtc. After that
            // it has no next run.
            return sched.StartDateTimeUtc > fromUtc ? sched.StartDateTimeUtc : null;
        }

        // Recurring schedules: parse as a Cronos cron expression and evaluate it
        // in the schedule's time zone (UTC when the zone is unknown).
        if (string.IsNullOrWhiteSpace(sched.CronExpression)) return null;
        try
        {
            var cron      = Cronos.CronExpression.Parse(sched.CronExpression);
            TimeZoneInfo tz;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(sched.TimeZone); }
            catch (Exception ex) { _schedLog.LogDebug(ex, "[CloudWorkflowSchedulerService] Unknown timezone '{Timezone}' — using UTC.", sched.TimeZone); tz = TimeZoneInfo.Utc; }
            // The round-trip through file time gives a UTC offset of zero when fromUtc is UTC. For
            // example, 2024-03-01 12:00 UTC in a zone at UTC+1 with "0 13 * * *" gives 2024-03-01
            // 12:00 UTC.
            return cron.GetNextOccurrence(DateTimeOffset.FromFileTime(fromUtc.ToFileTime()), tz)?.UtcDateTime;
        }
        catch (Exception ex)
        {
            _schedLog.LogDebug(ex, "[CloudWorkflowSchedulerService] Cron expression '{Expression}' invalid for workflow schedule.", sched.CronExpression);
            // A parse failure gives no next run, which leaves the schedule idle in the tick loop.
            return null;
        }
    }
}
