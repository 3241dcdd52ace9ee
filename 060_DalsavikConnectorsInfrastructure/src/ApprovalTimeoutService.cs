using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// Polls jobs paused on an approval, arm or event wait. Runs whose
/// <see cref="ApprovalTimeoutPolicy"/> has elapsed are escalated once and, when the
/// policy says so, aborted.
/// </summary>
public sealed class ApprovalTimeoutService : BackgroundService
{
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private readonly IJobStore _jobs;
    private readonly IExecutionNotifier _notifier;
    private readonly ILogger<ApprovalTimeoutService> _log;
    private readonly TimeSpan _pollInterval;

    public ApprovalTimeoutService(
        IJobStore jobs,
        IExecutionNotifier notifier,
        ILogger<ApprovalTimeoutService> log,
        IConfiguration config)
    {
        _jobs = jobs;
        _notifier = notifier;
        _log = log;
        // Zero or negative values are passed to Task.Delay unvalidated; zero gives back-to-back
        // ticks.
        _pollInterval = TimeSpan.FromSeconds(
            config.GetValue<int>("ApprovalTimeout:PollIntervalSeconds", 30));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation(
            "ApprovalTimeoutService started (poll interval: {Interval}s).",
            _pollInterval.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException ex) when (stoppingToken.IsCancellationRequested)
            {
                _log.LogDebug(ex,
                    "[ApprovalTimeout] Tick cancelled during shutdown.");
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "ApprovalTimeoutService: unhandled error during tick.");
            }

            try
            {
                await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                _log.LogDebug(ex,
                    "[ApprovalTimeout] Delay cancelled during shutdown.");
                break;
            }
        }

        _log.LogInformation("ApprovalTimeoutService stopped.");
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Each state is capped at 500 jobs per tick; further jobs are left for later ticks.
        var awaitingApproval = await _jobs.ListAsync(state: JobState.AwaitingApproval, limit: 500);
        var awaitingArm = await _jobs.ListAsync(state: JobState.AwaitingArm, limit: 500);
        var awaitingEvent = await _jobs.ListAsync(state: JobState.AwaitingEvent, limit: 500);
        var candidateJobs = awaitingApproval
            .Concat(awaitingArm)
            .Concat(awaitingEvent);

        foreach (var job in candidateJobs)
        {
            ct.ThrowIfCancellationRequested();

            // Jobs without context cannot carry a timeout policy, so they are skipped silently.
            if (string.IsNullOrEmpty(job.ExecutionContextJson)) continue;

            ExecutionContext ctx;
            try
            {
                ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, _jsonOpts)
                      ?? throw new InvalidOperationException("Null context.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "ApprovalTimeoutService: failed to deserialize context for job {JobId}. Skipping.", job.JobId);
                continue;
            }

            var policy = ctx.ApprovalTimeoutPolicy;
            if (policy is null || policy.Mode == ApprovalTimeoutMode.None) continue;

            var timeoutAt = ctx.ApprovalTimeoutAt;
            // Nothing happens until the deadline has passed by UTC comparison; a missing deadline
            // means the run never times out.
            if (!timeoutAt.HasValue || DateTime.UtcNow < timeoutAt.Value) continue;

            // ── Step 1: Escalate once ─────────────────────────────────────────
            if (!ctx.ApprovalTimeoutEscalated)
            {
                var escalation = new EscalationEvent
                {
                    RunId  = ctx.RunId,
                    NodeId = ctx.PendingApprovalNodeId ?? ctx.PendingArmNodeId ?? string.Empty,
                    Target = policy.EscalationTarget,
                };

                await _notifier.ApprovalTimeoutEscalatedAsync(escalation);

                ctx.ApprovalTimeoutEscalated = true;
                job.ExecutionContextJson = JsonSerializer.Serialize(ctx, _jsonOpts);
                await _jobs.UpdateAsync(job);

                _log.LogWarning(
                    "Approval timeout escalated for run {RunId}. NodeId={NodeId}",
                    ctx.RunId, escalation.NodeId);
            }

            // ── Step 2: Abort (re-fetch so an operator response that landed meanwhile wins)
            if (policy.Mode != ApprovalTimeoutMode.Abort)
                continue;

            // Re-reading the job avoids overwriting an operator's approval that landed after the
            // list query.
            var fresh = await _jobs.GetAsync(job.JobId);
            if (fresh is null) continue;
            if (fresh.State is not (JobState.AwaitingApproval or JobState.AwaitingArm or JobState.AwaitingEvent))
                continue; // operator already responded

            var pendingNodeId = ctx.PendingApprovalNodeId
                                ?? ctx.PendingArmNodeId
                                ?? ctx.PendingEventNodeId
                                ?? string.Empty;

            // Any abort state other than Cancelled, including unknown values, maps to Failed.
            var failedState = policy.AbortState == ApprovalTimeoutAbortState.Cancelled
                ? WorkflowRunState.Cancelled
                : WorkflowRunState.Failed;
            var terminalJobState = policy.AbortState == ApprovalTimeoutAbortState.Cancelled
                ? JobState.Cancelled
                : JobState.Failed;

            var abortMessage = $"Approval timeout ({policy.TimeoutSeconds}s) elapsed with no operator response. "
                               + $"Run aborted with state '{failedState}'.";

            ExecutionContext latestCtx;
            try
            {
                // The latest stored context is preferred so fields changed since the list query
                // are kept; a null result falls back to the earlier one.
                latestCtx = JsonSerializer.Deserialize<ExecutionContext>(fresh.ExecutionContextJson ?? string.Empty, _jsonOpts) ?? ctx;
            }
            catch (JsonException ex)
            {
                _log.LogDebug(ex,
                    "[ApprovalTimeout] Corrupt execution context for job {JobId}; using prior ctx.", fresh.JobId);
                latestCtx = ctx;
            }

            latestCtx.State                    = failedState;
            latestCtx.ErrorMessage             = abortMessage;
            latestCtx.CompletedAt              = DateTime.UtcNow;
            // Clearing the deadline and flag keeps the terminal run from matching timeout checks
            // again.
            latestCtx.ApprovalTimeoutAt        = null;
            latestCtx.ApprovalTimeoutEscalated = false;
            latestCtx.Audit(pendingNodeId, "ApprovalTimeoutAborted", abortMessage, true, "", "");

            fresh.State                = terminalJobState;
            fresh.UpdatedAt            = DateTime.UtcNow;
            fresh.CompletedAt          = DateTime.UtcNow;
            fresh.ErrorMessage         = abortMessage;
            fresh.ExecutionContextJson = JsonSerializer.Serialize(latestCtx, _jsonOpts);

            await _jobs.UpdateAsync(fresh);
            // Notification goes out only after the store update, so listeners see a persisted
            // terminal state.
            await _notifier.ApprovalTimeoutAbortedAsync(ctx.RunId, pendingNodeId, terminalJobState.ToString());
            _log.LogError(
                "Run {RunId} ABORTED due to approval timeout. Transitioned to {State}.",
                ctx.RunId, terminalJobState);
        }
    }
}
