/*
 * Checks whether a stored job can be resumed by a named event for the given run. It returns null
 * when the job can be resumed, and otherwise an EventRouterResult describing the first failed
 * check. The checks run in a fixed order: the job's workflow, the presence and parsing of the
 * execution context, the run id, the context's workflow, the AwaitingEvent state, then the pending
 * event name. A missing or unreadable context and a run id mismatch give NotMatched; every
 * workflow, state or event mismatch gives Conflict.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

internal static class ResumeIngressValidator
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static EventRouterResult? Validate(
        Job job,
        string runId,
        string eventName,
        int? requestedWorkflowId,
        ILogger? log = null)
    {
        // The workflow check applies only when the caller names a workflow; null skips it here and
        // below.
        if (requestedWorkflowId.HasValue && job.WorkflowId != requestedWorkflowId.Value)
        {
            return EventRouterResult.Conflict(
                $"Run '{runId}' belongs to workflow {job.WorkflowId}, not {requestedWorkflowId.Value}.");
        }

        if (string.IsNullOrWhiteSpace(job.ExecutionContextJson))
        {
            return EventRouterResult.NotMatched($"Run '{runId}' has no persisted execution context.");
        }

        Dalsavik.Core.Engine.ExecutionContext context;
        try
        {
            // A JSON null deserializes to null, which is turned into JsonException so it is
            // reported like malformed JSON.
            context = JsonSerializer.Deserialize<Dalsavik.Core.Engine.ExecutionContext>(job.ExecutionContextJson, JsonOpts)
                      ?? throw new JsonException("Deserialized context was null.");
        }
        catch (JsonException ex)
        {
            log?.LogDebug(ex, "[EventRouter] Run '{RunId}' has invalid execution context JSON.", runId);
            return EventRouterResult.NotMatched($"Run '{runId}' has invalid execution context.");
        }

        // Run ids compare case-insensitively.
        if (!string.Equals(context.RunId, runId, StringComparison.OrdinalIgnoreCase))
        {
            return EventRouterResult.NotMatched($"Run '{runId}' was not found in the persisted execution context.");
        }

        if (requestedWorkflowId.HasValue && context.WorkflowId != requestedWorkflowId.Value)
        {
            return EventRouterResult.Conflict(
                $"Run '{runId}' belongs to workflow {context.WorkflowId}, not {requestedWorkflowId.Value}.");
        }

        if (context.State != WorkflowRunState.AwaitingEvent)
        {
            return EventRouterResult.Conflict(
                $"Run '{runId}' is in state '{context.State}'. Resume requires AwaitingEvent.");
        }

        if (!string.Equals(context.PendingEventName, eventName, StringComparison.OrdinalIgnoreCase))
        {
            return EventRouterResult.Conflict(
                $"Run '{runId}' is waiting for event '{context.PendingEventName}', not '{eventName}'.");
        }

        return null;
    }
}
