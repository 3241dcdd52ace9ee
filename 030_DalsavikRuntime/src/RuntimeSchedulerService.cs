using System.Text.Json;
using System.Text.Json.Serialization;
using Cronos;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Security;
using Dalsavik.Runtime.Dashboard;

namespace Dalsavik.Runtime;

/// <summary>
/// Fires due schedules of the manifest's workflows: the Api's WorkflowSchedulerService logic
/// (tick, claim, missed-run policy, Cronos) over the manifest instead of the workflow repository.
/// A schedule exported in the manifest seeds the store when no row exists yet.
/// </summary>
public sealed class RuntimeSchedulerService : BackgroundService
{
    /// <summary>
    /// Used for both exported schedules and execution policies. Property names match
    /// case-insensitively, and enums are read from their names.
    /// </summary>
    private static readonly JsonSerializerOptions ScheduleJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IWorkflowScheduleStore _schedules;
    private readonly RuntimeBundleManifest _bundle;
    private readonly IExecutionEngine _engine;
    private readonly IWorkflowSecretService _secrets;
    private readonly RuntimeDashboardConfigService _dashboardConfig;
    private readonly RuntimeAgentGate _gate;
    private readonly IExecutionNotifier _notifier;
    private readonly ILogger<RuntimeSchedulerService> _log;
    private readonly TimeSpan _pollInterval;
    private readonly bool _dryRunMode;

    public RuntimeSchedulerService(
        IWorkflowScheduleStore schedules,
        RuntimeBundleManifest bundle,
        IExecutionEngine engine,
        IWorkflowSecretService secrets,
        RuntimeDashboardConfigService dashboardConfig,
        RuntimeAgentGate gate,
        IExecutionNotifier notifier,
        ILogger<RuntimeSchedulerService> log,
        IConfiguration config)
    {
        _schedules = schedules;
        _bundle = bundle;
        _engine = engine;
        _secrets = secrets;
        _dashboardConfig = dashboardConfig;
        _gate = gate;
        _notifier = notifier;
        _log = log;
        // Defaults to 10 s; values below 1, such as 0 or -5, become 1 s.
        _pollInterval = TimeSpan.FromSeconds(Math.Max(1, config.GetValue("Scheduler:PollIntervalSeconds", 10)));
        // Only an execution mode of DryRun, in any case, forces dry runs; a missing or different
        // value keeps each workflow's own policy mode.
        _dryRunMode = (config["Runtime:ExecutionMode"] ?? "").Equals("DryRun", StringComparison.OrdinalIgnoreCase);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("[Scheduler] RuntimeSchedulerService started. Poll interval: {Interval}s", _pollInterval.TotalSeconds);
        try
        {
            // Seeding and recalculation share one guard: a failed seed skips recalculation, but
            // the tick loop still starts.
            await SeedFromManifestAsync();
            await RecalculateAllOnStartupAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Scheduler] Startup recalculation failed.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[Scheduler] Unexpected error during tick.");
            }

            try
            {
                await Task.Delay(_pollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task SeedFromManifestAsync()
    {
        foreach (var wf in _bundle.Workflows)
        {
            // A schedule already in the store always wins; the manifest only fills workflows that
            // have none.
            if (string.IsNullOrWhiteSpace(wf.ScheduleJson) || await _schedules.GetByWorkflowIdAsync(wf.WorkflowId) is not null)
                continue;
            WorkflowSchedule? sched;
            try
            {
                sched = JsonSerializer.Deserialize<WorkflowSchedule>(wf.ScheduleJson, ScheduleJsonOpts);
            }
            catch (JsonException ex)
            {
                _log.LogWarning(ex, "[Scheduler] Exported schedule of workflow {Id} is not valid JSON; ignored.", wf.WorkflowId);
                continue;
            }
            if (sched is null) continue;
            sched.WorkflowId = wf.WorkflowId;
            sched.NextRunAt = CalculateNextRunAt(sched, DateTime.UtcNow);
            if (sched.CreatedAt == default) sched.CreatedAt = DateTime.UtcNow;
            sched.UpdatedAt = DateTime.UtcNow;
            await _schedules.UpsertAsync(sched);
            _log.LogInformation("[Scheduler] Seeded schedule of workflow {Id} from the manifest. Next={Next:O}", wf.WorkflowId, sched.NextRunAt);
        }
    }

    private async Task RecalculateAllOnStartupAsync()
    {
        foreach (var sched in await _schedules.GetAllEnabledAsync())
        {
            var now = DateTime.UtcNow;
            // A run counts as missed only when the stored next run lies strictly before now; a
            // null next run is never missed.
            var wasMissed = sched.NextRunAt.HasValue && sched.NextRunAt.Value < now;
            var next = CalculateNextRunAt(sched, now);
            if (!wasMissed || sched.ScheduleType == ScheduleType.Manual)
            {
                await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
                continue;
            }

            if (sched.MissedRunPolicy == MissedRunPolicy.RunImmediately
                && await _schedules.ClaimNextRunAsync(sched.WorkflowId, sched.NextRunAt!.Value, next))
            {
                _log.LogWarning("[Scheduler] Workflow {Id} missed its scheduled run. RunImmediately policy — executing now.", sched.WorkflowId);
                // The missed run fires once, detached, with now as its scheduled time. A lost
                // claim falls through to the skip path below.
                _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, DateTime.UtcNow), CancellationToken.None);
                continue;
            }

            _log.LogWarning("[Scheduler] Workflow {Id} missed its scheduled run at {Missed:O} ({Policy}); next {Next:O}.",
                sched.WorkflowId, sched.NextRunAt, sched.MissedRunPolicy, next);
            // Every other policy skips the missed run and moves on to the next occurrence.
            await _schedules.UpdateRunTimesAsync(sched.WorkflowId, sched.LastRunAt, next);
        }
    }

    private async Task TickAsync()
    {
        var now = DateTime.UtcNow;
        foreach (var sched in await _schedules.GetAllEnabledAsync())
        {
            // Manual schedules never fire on their own.
            if (sched.ScheduleType == ScheduleType.Manual || !sched.NextRunAt.HasValue || sched.NextRunAt.Value > now)
                continue;

            var scheduledTime = sched.NextRunAt.Value;
            // The claim moves the next run forward before firing, and a false result means no run.
            // The next time counts from now, not from the due time, so a backlog collapses into
            // one run. For example, an hourly schedule due at 10:00 and ticked at 12:30 fires
            // once, and its next run is 13:00.
            if (!await _schedules.ClaimNextRunAsync(sched.WorkflowId, scheduledTime, CalculateNextRunAt(sched, now)))
                continue;

            // Runs are detached from the tick and from the stop token; the fire method catches its
            // own errors.
            _ = Task.Run(() => FireWorkflowAsync(sched.WorkflowId, scheduledTime), CancellationToken.None);
        }
    }

    private async Task FireWorkflowAsync(int workflowId, DateTime scheduledTime)
    {
        var actualStart = DateTime.UtcNow;
        var success = false;
        try
        {
            var wf = _bundle.Workflows.FirstOrDefault(w => w.WorkflowId == workflowId);
            // These early returns leave the last-run time and result untouched, though the claim
            // has already advanced the next run.
            if (wf is null)
            {
                _log.LogWarning("[Scheduler] Workflow {Id} is not in this manifest — schedule disabled.", workflowId);
                await _schedules.SetEnabledAsync(workflowId, false);
                return;
            }
            if (_gate.IsPaused)
            {
                _log.LogWarning("[Scheduler] Agent is paused — scheduled run of '{Name}' skipped.", wf.WorkflowName);
                return;
            }

            var graphJson = _dashboardConfig.PrepareGraphForExecution(wf.WorkflowId, _secrets.DecryptSecrets(wf.GraphJson));
            var definition = _engine.ParseWorkflow(graphJson);
            definition.WorkflowId = wf.WorkflowId;
            definition.Name = wf.WorkflowName;

            ExecutionPolicy policy;
            try
            {
                // Invalid policy JSON, or a literal null, falls back to the default policy.
                policy = JsonSerializer.Deserialize<ExecutionPolicy>(wf.ExecutionPolicyJson, ScheduleJsonOpts) ?? new ExecutionPolicy();
            }
            catch (JsonException)
            {
                policy = new ExecutionPolicy();
            }
            // The DryRun setting overrides whatever mode the manifest's policy holds.
            if (_dryRunMode) policy.Mode = ExecutionMode.DryRun;

            _log.LogInformation("[Scheduler] Firing '{Name}' (Id={Id}) scheduled for {Scheduled:O}.", wf.WorkflowName, wf.WorkflowId, scheduledTime);
            var ctx = await _engine.RunAsync(definition,
                new { TriggerType = "Scheduled", ScheduledTime = scheduledTime, ActualStart = actualStart },
                policy, ct: CancellationToken.None);
            success = ctx.State == WorkflowRunState.Completed;
            await _notifier.WorkflowCompletedAsync(ctx.RunId, wf.WorkflowName, success, ctx.ErrorMessage);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Scheduler] Scheduled run of workflow {Id} threw an exception.", workflowId);
        }

        // The row is read again after the run. A schedule removed in the meantime gets no update,
        // and an edited one gets its next run from its current settings.
        var after = await _schedules.GetByWorkflowIdAsync(workflowId);
        if (after is not null)
            await _schedules.UpdateRunTimesAsync(workflowId, actualStart,
                success ? LastRunResult.Success : LastRunResult.Failed, CalculateNextRunAt(after, DateTime.UtcNow));
    }

    private DateTime? CalculateNextRunAt(WorkflowSchedule sched, DateTime fromUtc)
    {
        // A one-time schedule yields its start only while that lies in the future, so once fired
        // it gets no next run.
        if (sched.ScheduleType == ScheduleType.Manual)
            return null;
        if (sched.ScheduleType == ScheduleType.OneTime)
            return sched.StartDateTimeUtc > fromUtc ? sched.StartDateTimeUtc : null;
        if (string.IsNullOrWhiteSpace(sched.CronExpression))
            return null;

        try
        {
            var cron = CronExpression.Parse(sched.CronExpression, CronFormat.Standard);
            TimeZoneInfo tz;
            // An unknown time-zone id falls back to UTC.
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(sched.TimeZone); }
            catch (TimeZoneNotFoundException) { tz = TimeZoneInfo.Utc; }
            // Because the search is exclusive, an occurrence equal to the start time is skipped.
            // The cron is evaluated in the schedule's zone and returned in UTC.
            return cron.GetNextOccurrence(new DateTimeOffset(fromUtc, TimeSpan.Zero), tz, inclusive: false)?.UtcDateTime;
        }
        catch (CronFormatException ex)
        {
            // An invalid expression gives no next run, so the schedule never fires until the
            // expression changes, and this is logged only at Debug.
            _log.LogDebug(ex, "[Scheduler] Invalid cron expression '{Expr}' for workflow {Id}.", sched.CronExpression, sched.WorkflowId);
            return null;
        }
    }
}
