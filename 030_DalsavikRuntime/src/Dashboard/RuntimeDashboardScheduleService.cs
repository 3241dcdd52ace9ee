/*
 * Reads and changes a workflow's run schedule for the dashboard, resolving a null, zero or unknown
 * workflow id to the main manifest. Reads take the store's row when one exists and otherwise a
 * schedule deserialized from the workflow's exported ScheduleJson. UpsertAsync validates a request
 * and builds a complete schedule that keeps run history and creation time from any existing row,
 * computing the first NextRunAt with Cronos. SetEnabledAsync flips the flag, writing the exported
 * schedule to the store as a new row when none exists, and recomputes NextRunAt when enabling with
 * a missing or past next run. Cron occurrences are evaluated in the schedule's time zone, and an
 * unknown zone is treated as UTC.
 */
using System.Text.Json;
using Cronos;
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// Provides schedule queries and mutations for the Runtime admin dashboard.
/// Reads and writes schedules through the workflow schedule store.
/// If no row exists yet, falls back to the export-time
/// schedule embedded in the manifest.
/// </summary>
public sealed class RuntimeDashboardScheduleService
{
    /// <summary>
    /// Default workflow, used whenever a workflow id does not resolve.
    /// </summary>
    private readonly RuntimeManifest _manifest;
    private readonly RuntimeBundleManifest _bundle;
    private readonly IWorkflowScheduleStore _store;
    private readonly ILogger<RuntimeDashboardScheduleService> _log;

    public RuntimeDashboardScheduleService(
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle,
        IWorkflowScheduleStore store,
        ILogger<RuntimeDashboardScheduleService> log)
    {
        _manifest = manifest;
        _bundle = bundle;
        _store = store;
        _log = log;
    }

    /// <summary>
    /// True if any workflow in the bundle exported a schedule, not only the default one.
    /// </summary>
    public bool IsScheduleExported
        => _bundle.Workflows.Any(wf => !string.IsNullOrWhiteSpace(wf.ScheduleJson));

    /// <summary>
    /// True for a stored row or for a parseable exported schedule.
    /// </summary>
    public async Task<bool> HasScheduleAsync(int? workflowId = null)
        => await GetAsync(workflowId) is not null;

    public RuntimeManifest ResolveWorkflow(int? workflowId = null)
    {
        if (workflowId is null or 0)
            return _manifest;
        // An unknown id falls back to the default manifest, so reads and writes for it act on the
        // default workflow's schedule.
        return _bundle.Workflows.FirstOrDefault(w => w.WorkflowId == workflowId) ?? _manifest;
    }

    /// <summary>Returns the DB-persisted schedule, falling back to manifest export.</summary>
    public async Task<WorkflowSchedule?> GetAsync(int? workflowId = null)
    {
        var wf = ResolveWorkflow(workflowId);
        var dbSchedule = await _store.GetByWorkflowIdAsync(wf.WorkflowId);
        // A stored row wins even when disabled; the export is consulted only when no row exists.
        if (dbSchedule is not null)
            return dbSchedule;

        return TryDeserializeManifestSchedule(wf);
    }

    private static WorkflowSchedule? TryDeserializeManifestSchedule(RuntimeManifest wf)
    {
        if (string.IsNullOrWhiteSpace(wf.ScheduleJson))
            return null;

        try
        {
            var fromManifest = JsonSerializer.Deserialize<WorkflowSchedule>(wf.ScheduleJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (fromManifest is null)
                return null;
            // The manifest's own workflow id replaces whatever id the JSON carried.
            fromManifest.WorkflowId = wf.WorkflowId;
            return fromManifest;
        }
        catch { return null; }
    }

    public async Task<(bool Ok, string? Error, WorkflowSchedule? Schedule)> UpsertAsync(
        RuntimeScheduleUpdateRequest req, int? workflowId = null, string? updatedBy = null)
    {
        var wf = ResolveWorkflow(workflowId);

        // Any type other than "Recurring" or "Manual" (case-insensitive) is stored as OneTime below.
        if (req.ScheduleType.Equals("Recurring", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(req.CronExpression))
        {
            return (false, "Cron expression is required for recurring schedules.", null);
        }

        // With RoundtripKind, input ending in Z parses as a UTC kind and input with no zone stays
        // unspecified; a null or unparsable string is rejected here.
        if (!DateTime.TryParse(req.StartDateTimeUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var startUtc))
        {
            return (false, "Invalid start time. Use ISO 8601 UTC (e.g. 2026-04-20T14:00:00Z).", null);
        }

        // The cron string is parsed only for recurring requests, and only after the start time
        // passes, so a bad start time is reported first.
        if (req.ScheduleType.Equals("Recurring", StringComparison.OrdinalIgnoreCase)
            && !TryParseCron(req.CronExpression, out _))
        {
            return (false, "Invalid cron expression. Use standard 5-field cron.", null);
        }

        // The existing row supplies LastRunAt, LastRunResult and CreatedAt so an edit does not
        // erase run history.
        var existing = await _store.GetByWorkflowIdAsync(wf.WorkflowId);
        var now = DateTime.UtcNow;

        // IsEnabled defaults to true when omitted. CreatedBy takes updatedBy when given, then the
        // existing creator, then "dashboard". A non-recurring request still stores its trimmed
        // cron text.
        var sched = new WorkflowSchedule
        {
            WorkflowId = wf.WorkflowId,
            IsEnabled = req.IsEnabled ?? true,
            ScheduleType = req.ScheduleType.Equals("Recurring", StringComparison.OrdinalIgnoreCase)
                ? ScheduleType.Recurring
                : req.ScheduleType.Equals("Manual", StringComparison.OrdinalIgnoreCase) ? ScheduleType.Manual : ScheduleType.OneTime,
            StartDateTimeUtc = startUtc,
            TimeZone = string.IsNullOrWhiteSpace(req.TimeZone) ? "UTC" : req.TimeZone.Trim(),
            CronExpression = string.IsNullOrWhiteSpace(req.CronExpression) ? null : req.CronExpression.Trim(),
            MissedRunPolicy = ParseMissedRunPolicy(req.MissedRunPolicy),
            LastRunAt = existing?.LastRunAt,
            LastRunResult = existing?.LastRunResult,
            NextRunAt = CalculateInitialNextRun(req, startUtc, now),
            CreatedAt = existing?.CreatedAt ?? now,
            UpdatedAt = now,
            CreatedBy = updatedBy ?? existing?.CreatedBy ?? "dashboard"
        };

        // The whole row is written; fields not set above are not carried over.
        await _store.UpsertAsync(sched);
        _log.LogInformation("[Dashboard] Schedule updated for workflow {WorkflowId} by {User}. Type={Type} Cron={Cron} Next={Next}",
            wf.WorkflowId, sched.CreatedBy, sched.ScheduleType, sched.CronExpression, sched.NextRunAt);

        return (true, null, sched);
    }

    public async Task<(bool Ok, string? Error)> SetEnabledAsync(bool enabled, int? workflowId = null, string? updatedBy = null)
    {
        var wf = ResolveWorkflow(workflowId);
        var existing = await _store.GetByWorkflowIdAsync(wf.WorkflowId);
        // With no row, the exported schedule stands in so it can be enabled or disabled from the
        // dashboard.
        var sched = existing ?? TryDeserializeManifestSchedule(wf);

        if (sched is null)
            return (false, "No schedule found. Create one on this page first.");

        if (existing is null)
        {
            // Other fields keep the values deserialized from the exported JSON, and the edited
            // copy is then written as a new row.
            sched.IsEnabled = enabled;
            sched.UpdatedAt = DateTime.UtcNow;
            if (enabled)
            {
                // A NextRunAt still in the future is kept; only a missing or past one is
                // recomputed.
                if (sched.NextRunAt is null || sched.NextRunAt <= DateTime.UtcNow)
                    sched.NextRunAt = CalculateNextRunAtFromSchedule(sched, DateTime.UtcNow);
            }
            await _store.UpsertAsync(sched);
        }
        else
        {
            // With an existing row, only the flag and run times change through targeted store
            // calls; disabling leaves NextRunAt as it was.
            await _store.SetEnabledAsync(wf.WorkflowId, enabled);
            if (enabled && (sched.NextRunAt is null || sched.NextRunAt <= DateTime.UtcNow))
            {
                var nextRunAt = CalculateNextRunAtFromSchedule(sched, DateTime.UtcNow);
                // LastRunAt is passed back unchanged so only the next run time moves.
                await _store.UpdateRunTimesAsync(wf.WorkflowId, sched.LastRunAt, nextRunAt);
            }
        }

        _log.LogInformation("[Dashboard] Schedule {State} for workflow {WorkflowId} by {User}.",
            enabled ? "enabled" : "disabled", wf.WorkflowId, updatedBy ?? "dashboard");

        return (true, null);
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    public static object ToDto(WorkflowSchedule s) => new
    {
        workflowId = s.WorkflowId,
        isEnabled = s.IsEnabled,
        scheduleType = s.ScheduleType.ToString(),
        startDateTimeUtc = s.StartDateTimeUtc.ToString("O"),
        timeZone = s.TimeZone,
        cronExpression = s.CronExpression,
        missedRunPolicy = s.MissedRunPolicy.ToString(),
        lastRunAt = s.LastRunAt?.ToString("O"),
        lastRunResult = s.LastRunResult?.ToString(),
        nextRunAt = s.NextRunAt?.ToString("O"),
        updatedAt = s.UpdatedAt.ToString("O"),
        createdBy = s.CreatedBy
    };

    /// <summary>
    /// Matching is exact and case-sensitive, unlike the schedule type; null or any other text gives
    /// Skip.
    /// </summary>
    private static MissedRunPolicy ParseMissedRunPolicy(string s) => s switch
    {
        "RunImmediately" => MissedRunPolicy.RunImmediately,
        "MarkMissed" => MissedRunPolicy.MarkMissed,
        _ => MissedRunPolicy.Skip
    };

    /// <summary>
    /// Standard format means five fields with no seconds; any exception from parsing, including one
    /// for null input, yields false.
    /// </summary>
    private static bool TryParseCron(string? expression, out CronExpression? cron)
    {
        try { cron = CronExpression.Parse(expression!, CronFormat.Standard); return true; }
        catch { cron = null; return false; }
    }

    /// <summary>
    /// Example: a OneTime start of 14:00 UTC tomorrow returns that time, and a start already past
    /// returns null. For a recurring "0 14 * * *" in UTC with that future start, the inclusive
    /// search returns tomorrow's 14:00 itself.
    /// </summary>
    private static DateTime? CalculateInitialNextRun(RuntimeScheduleUpdateRequest req, DateTime startUtc, DateTime now)
    {
        // Manual schedules never fire on their own.
        if (req.ScheduleType.Equals("Manual", StringComparison.OrdinalIgnoreCase))
            return null;
        // Covers OneTime as well as a recurring request without cron, both of which run once at
        // start if it is still ahead.
        if (!req.ScheduleType.Equals("Recurring", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(req.CronExpression))
        {
            return startUtc > now ? startUtc : null;
        }

        try
        {
            var cron = CronExpression.Parse(req.CronExpression!, CronFormat.Standard);
            var tz = ResolveTimeZone(req.TimeZone);
            // Recurring runs are computed from startUtc while it lies ahead, so no run fires before
            // the start; otherwise from the current time.
            var from = startUtc > now
                ? new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc))
                : DateTimeOffset.UtcNow;
            // GetNextOccurrence returns null when the expression never fires again; parse or
            // time-zone failures are caught and also give null.
            var next = cron.GetNextOccurrence(from, tz, inclusive: startUtc > now);
            return next?.UtcDateTime;
        }
        catch { return null; }
    }

    /// <summary>
    /// Used when enabling. OneTime gives its start only while it is still ahead, and recurring
    /// gives the first occurrence strictly after fromUtc.
    /// </summary>
    private static DateTime? CalculateNextRunAtFromSchedule(WorkflowSchedule s, DateTime fromUtc)
    {
        // Manual schedules never fire on their own.
        if (s.ScheduleType == ScheduleType.Manual)
            return null;
        if (s.ScheduleType == ScheduleType.OneTime)
        {
            return s.StartDateTimeUtc > fromUtc ? s.StartDateTimeUtc : null;
        }

        if (string.IsNullOrWhiteSpace(s.CronExpression))
            return null;

        try
        {
            var cron = CronExpression.Parse(s.CronExpression, CronFormat.Standard);
            var tz = ResolveTimeZone(s.TimeZone);
            // Callers pass DateTime.UtcNow, whose UTC kind matches the zero offset required here.
            var next = cron.GetNextOccurrence(new DateTimeOffset(fromUtc, TimeSpan.Zero), tz, inclusive: false);
            return next?.UtcDateTime;
        }
        catch { return null; }
    }

    private static TimeZoneInfo ResolveTimeZone(string? timeZone)
    {
        if (string.IsNullOrWhiteSpace(timeZone))
            return TimeZoneInfo.Utc;

        try
        {
            // The id is looked up exactly as the host operating system names its zones, after
            // trimming.
            return TimeZoneInfo.FindSystemTimeZoneById(timeZone.Trim());
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.Utc;
        }
    }
}
