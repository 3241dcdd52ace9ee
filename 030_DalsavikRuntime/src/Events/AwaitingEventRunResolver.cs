/*
 * Finds which run an incoming event should resume when the caller gave only an event name. It asks
 * the job store for AwaitingEvent jobs and reads each job's persisted execution context. It keeps
 * only the runs whose context is still awaiting the named event.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Events;

internal static class AwaitingEventRunResolver
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static async Task<string?> FindRunIdAsync(
        IJobStore jobs,
        string eventName,
        int? workflowId,
        CancellationToken ct,
        ILogger? log = null)
    {
        var awaiting = await jobs.ListAsync(workflowId, JobState.AwaitingEvent, 100);
        string? match = null;

        foreach (var job in awaiting.OrderByDescending(j => j.UpdatedAt))
        {
            if (string.IsNullOrWhiteSpace(job.ExecutionContextJson))
                continue;

            try
            {
                var context = JsonSerializer.Deserialize<Dalsavik.Core.Engine.ExecutionContext>(job.ExecutionContextJson, JsonOpts);
                if (context is null or { State: not WorkflowRunState.AwaitingEvent })
                    continue;

                // Event names compare case-insensitively, so "Approved" matches "approved".
                if (!string.Equals(context.PendingEventName, eventName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var runId = context.RunId;
                if (string.IsNullOrWhiteSpace(runId))
                    continue;

                // Two jobs awaiting the same event under different run ids make the match
                // ambiguous, so no run is chosen; several jobs for one run id are accepted.
                if (match != null && !string.Equals(match, runId, StringComparison.Ordinal))
                    return null;

                match = runId;
            }
            catch (JsonException ex)
            {
                // A malformed context only skips its job, and the search continues.
                log?.LogDebug(ex, "[EventRouter] Skipping job {JobId} with malformed execution context.", job.JobId);
            }
        }

        return match;
    }
}
