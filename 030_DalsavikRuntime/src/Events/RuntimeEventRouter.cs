/*
 * Turns an incoming agent event into either a new workflow run or the resumption of a run waiting
 * for a named event, and reports the outcome as an EventRouterResult. RouteAsync rejects
 * everything while the agent gate is paused, sends events with an EventName to the resume path,
 * and sends all others to the trigger path. Both paths find a workflow in the bundle, decrypt its
 * graph, let the dashboard config service adjust it, and parse it with the engine. The engine work
 * then runs on a background task so the caller gets an answer quickly.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Events;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Security;
using Dalsavik.Runtime.Dashboard;

namespace Dalsavik.Runtime.Events;

public sealed class RuntimeEventRouter : IEventRouter
{
    private readonly RuntimeBundleManifest _bundle;
    private readonly IExecutionEngine _engine;
    private readonly IWorkflowSecretService _secrets;
    private readonly IJobStore _jobs;
    private readonly RuntimeAgentGate _gate;
    private readonly IConfiguration _configuration;
    private readonly RuntimeDashboardConfigService _dashboardConfig;
    private readonly ILogger<RuntimeEventRouter> _log;

    public RuntimeEventRouter(
        RuntimeBundleManifest bundle,
        IExecutionEngine engine,
        IWorkflowSecretService secrets,
        IJobStore jobs,
        RuntimeAgentGate gate,
        IConfiguration configuration,
        RuntimeDashboardConfigService dashboardConfig,
        ILogger<RuntimeEventRouter> log)
    {
        _bundle = bundle;
        _engine = engine;
        _secrets = secrets;
        _jobs = jobs;
        _gate = gate;
        _configuration = configuration;
        _dashboardConfig = dashboardConfig;
        _log = log;
    }

    public async Task<EventRouterResult> RouteAsync(AgentIngressEvent ingress, CancellationToken ct = default)
    {
        if (_gate.IsPaused)
        {
            return EventRouterResult.Rejected("Agent is paused.");
        }

        // A non-blank EventName always means resume, even if WorkflowId or WorkflowName are also
        // set, so such an event never starts a new run.
        if (!string.IsNullOrWhiteSpace(ingress.EventName))
        {
            return await ResumeWaitingRunAsync(ingress, ct);
        }

        return await TriggerWorkflowAsync(ingress, ct);
    }

    private async Task<EventRouterResult> TriggerWorkflowAsync(AgentIngressEvent ingress, CancellationToken ct)
    {
        var matchedRoute = MatchRoute(ingress);
        // Ingress values override the matched route field by field, so an event carrying only
        // WorkflowName combines that name with the route's WorkflowId.
        var workflowId = ingress.WorkflowId ?? matchedRoute?.WorkflowId;
        var workflowName = ingress.WorkflowName ?? matchedRoute?.WorkflowName;

        var manifest = RuntimeWorkflowResolver.Resolve(_bundle, workflowId, workflowName);
        if (manifest is null)
        {
            return EventRouterResult.NotMatched(
                _bundle.IsMultiWorkflow
                    ? "Specify workflowId or workflowName, or add an event route in the bundle manifest."
                    : "Could not resolve target workflow.");
        }

        // A trimmed CorrelationId becomes the idempotency key passed to RunAsync. A blank or
        // missing one passes null.
        var idempotencyKey = string.IsNullOrWhiteSpace(ingress.CorrelationId)
            ? null
            : ingress.CorrelationId.Trim();

        var triggerPayload = BuildTriggerPayload(ingress);

        WorkflowDefinition workflow;
        ExecutionPolicy policy;
        try
        {
            // Secrets are decrypted before the dashboard config service sees the graph, and the
            // manifest's id and name overwrite whatever the parsed graph carries. Any failure in
            // this block rejects the event before a run starts.
            var graphJson = _secrets.DecryptSecrets(manifest.GraphJson);
            graphJson = _dashboardConfig.PrepareGraphForExecution(manifest.WorkflowId, graphJson);
            workflow = _engine.ParseWorkflow(graphJson);
            workflow.WorkflowId = manifest.WorkflowId;
            workflow.Name = manifest.WorkflowName;
            policy = ParsePolicy(manifest.ExecutionPolicyJson);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[EventRouter] Failed to prepare workflow '{Name}'.", manifest.WorkflowName);
            return EventRouterResult.Rejected("Workflow could not be loaded.");
        }

        // RunContinuationsAsynchronously stops the waiting caller's continuation from running
        // inline on the background thread that completes this source.
        var runIdHolder = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The run uses CancellationToken.None, so it keeps going after the caller's token is
        // cancelled or the wait below gives up. The holder gets the run id only when RunAsync
        // returns, so a run that takes longer than 250 ms yields the placeholder id.
        _ = Task.Run(async () =>
        {
            try
            {
                var run = await _engine.RunAsync(workflow, triggerPayload, policy, idempotencyKey, CancellationToken.None);
                runIdHolder.TrySetResult(run.RunId);
                _log.LogInformation("[EventRouter] Ingress run completed. Workflow='{Name}' RunId={RunId} State={State}",
                    manifest.WorkflowName, run.RunId, run.State);
            }
            catch (Exception ex)
            {
                runIdHolder.TrySetException(ex);
                _log.LogError(ex, "[EventRouter] Ingress run failed for workflow '{Name}'.", manifest.WorkflowName);
            }
        });

        string? runId;
        try
        {
            // The wait ends after 250 ms or when ct is cancelled. Both raise
            // OperationCanceledException and still produce an Accepted result with the placeholder
            // id.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            waitCts.CancelAfter(TimeSpan.FromMilliseconds(250));
            runId = await runIdHolder.Task.WaitAsync(waitCts.Token);
        }
        catch (OperationCanceledException ex)
        {
            _log.LogDebug(ex, "[EventRouter] Run start wait timed out — using placeholder runId.");
            runId = "(starting…)";
        }
        catch (Exception)
        {
            // The background run has already logged the failure.
            return EventRouterResult.Rejected("Workflow run failed.");
        }

        // A run that fails within the wait returns Rejected above. Otherwise the trigger is
        // reported as accepted, whether or not the run has finished.
        return EventRouterResult.Accepted("trigger", runId);
    }

    private async Task<EventRouterResult> ResumeWaitingRunAsync(AgentIngressEvent ingress, CancellationToken ct)
    {
        // RouteAsync only calls this method when EventName is non-blank, so the null-forgiving
        // operator holds.
        var eventName = ingress.EventName!.Trim();
        var runId = ingress.RunId?.Trim();

        if (string.IsNullOrWhiteSpace(runId))
        {
            // Without a RunId, the job store is searched by event name and the optional workflow
            // id. The error text asks for a runId for the case where the lookup cannot pick a run.
            runId = await AwaitingEventRunResolver.FindRunIdAsync(
                _jobs, eventName, ingress.WorkflowId, ct, _log);
            if (string.IsNullOrWhiteSpace(runId))
            {
                return EventRouterResult.NotMatched(
                    $"No run is awaiting event '{eventName}'. Provide runId when multiple runs may match.");
            }
        }

        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null)
        {
            return EventRouterResult.NotMatched($"Run '{runId}' not found.");
        }

        // The validator returns a ready result when the job may not be resumed with this event,
        // and null when it may.
        var jobValidation = ResumeIngressValidator.Validate(job, runId, eventName, ingress.WorkflowId, _log);
        if (jobValidation is not null)
        {
            return jobValidation;
        }

        // The workflow is taken from the stored job's WorkflowId, not from the ingress, and no
        // name lookup is used.
        var manifest = RuntimeWorkflowResolver.Resolve(_bundle, job.WorkflowId, null);
        if (manifest is null)
        {
            return EventRouterResult.NotMatched($"Workflow for run '{runId}' is not in this bundle.");
        }

        WorkflowDefinition workflow;
        try
        {
            var graphJson = _secrets.DecryptSecrets(manifest.GraphJson);
            graphJson = _dashboardConfig.PrepareGraphForExecution(manifest.WorkflowId, graphJson);
            workflow = _engine.ParseWorkflow(graphJson);
            workflow.WorkflowId = manifest.WorkflowId;
            workflow.Name = manifest.WorkflowName;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[EventRouter] Failed to load workflow for run '{RunId}'.", runId);
            return EventRouterResult.Rejected("Workflow could not be loaded.");
        }

        try
        {
            // This call uses the caller's token. Its InvalidOperationException is mapped to a
            // result below, and any other exception propagates to the caller.
            var ctx = await _engine.ResumeWithEventAsync(runId, eventName, ingress.Payload, ct);
            // Continuing runs in the background so the resume call returns at once. It only
            // continues when the resumed context is Running (the state ResumeWithEventAsync sets).
            _ = Task.Run(async () =>
            {
                try
                {
                    if (ctx.State == WorkflowRunState.Running)
                        await _engine.ContinueAsync(workflow, runId, CancellationToken.None);
                    _log.LogInformation("[EventRouter] Run {RunId} resumed with event '{EventName}'. State={State}",
                        runId, eventName, ctx.State);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "[EventRouter] ContinueAsync failed after resume for run {RunId}.", runId);
                }
            });
            // Accepted is returned as soon as the resume call succeeds, before any continuation
            // has finished.
            return EventRouterResult.Accepted("resume", runId);
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex, "[EventRouter] Resume rejected for run {RunId}.", runId);
            return MapResumeFailure(ex);
        }
    }

    /// <summary>
    /// The mapping works on message text. Messages containing "No persisted ExecutionContext" or
    /// "not found" (ignoring case) become NotMatched, and every other message becomes Conflict.
    /// </summary>
    private static EventRouterResult MapResumeFailure(InvalidOperationException ex)
    {
        var msg = ex.Message;
        if (msg.Contains("No persisted ExecutionContext", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return EventRouterResult.NotMatched(msg);
        }

        return EventRouterResult.Conflict(msg);
    }

    /// <summary>
    /// Returns the first rule in manifest order whose Source equals the ingress source name and
    /// whose Type is blank (matching any type) or equal to the ingress Type, ignoring case.
    /// </summary>
    private EventRouteRule? MatchRoute(AgentIngressEvent ingress)
    {
        if (_bundle.EventRoutes.Count == 0)
        {
            return null;
        }

        // Any source other than Http, Mqtt or File is matched as "internal".
        var source = ingress.Source switch
        {
            IngressSource.Http => "http",
            IngressSource.Mqtt => "mqtt",
            IngressSource.File => "file",
            _ => "internal"
        };

        return _bundle.EventRoutes.FirstOrDefault(rule =>
            rule.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(rule.Type) ||
             string.Equals(rule.Type, ingress.Type, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// This anonymous object is the trigger input given to RunAsync. The source is the enum name in
    /// lower case, and timestampUtc records routing time, not event time.
    /// </summary>
    private static object BuildTriggerPayload(AgentIngressEvent ingress) =>
        new
        {
            kind = "AgentEventIngress",
            source = ingress.Source.ToString().ToLowerInvariant(),
            type = ingress.Type,
            mqttTopic = ingress.MqttTopic,
            filePath = ingress.FilePath,
            payload = ingress.Payload,
            correlationId = ingress.CorrelationId,
            timestampUtc = DateTime.UtcNow
        };

    /// <summary>
    /// A JSON literal null or malformed JSON both fall back to a default policy. Configuration can
    /// only force DryRun: "Runtime:ExecutionMode" is checked before "RUNTIME_EXECUTION_MODE", and
    /// any other value leaves the policy's own Mode unchanged.
    /// </summary>
    private ExecutionPolicy ParsePolicy(string policyJson)
    {
        ExecutionPolicy policy;
        try
        {
            policy = JsonSerializer.Deserialize<ExecutionPolicy>(policyJson, JsonOpts) ?? new ExecutionPolicy();
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[EventRouter] Malformed execution policy JSON — using defaults.");
            policy = new ExecutionPolicy();
        }

        var mode = _configuration["Runtime:ExecutionMode"] ?? _configuration["RUNTIME_EXECUTION_MODE"] ?? string.Empty;
        if (mode.Equals("DryRun", StringComparison.OrdinalIgnoreCase))
        {
            policy.Mode = ExecutionMode.DryRun;
        }

        return policy;
    }

    /// <summary>
    /// Policy JSON is read with camelCase naming and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
