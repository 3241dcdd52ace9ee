/*
 * Runs one background listening loop inside the generic host for each bundled workflow whose
 * trigger configuration resolves to non-blank text, and turns each trigger event into a workflow
 * execution. StartAsync filters the bundle, creates one shared cancellation source and starts
 * RunWorkflowLoopAsync for each workflow on the thread pool. StopAsync cancels that source and
 * waits for the loops. Each loop parses the resolved trigger envelope, picks the ITrigger whose
 * TypeId matches, builds the execution policy and decrypts the graph once, then consumes the
 * trigger's async event stream. Events that arrive while the agent gate is paused are discarded,
 * and every other event runs in a detached task that shutdown does not cancel.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Security;
using Dalsavik.Core.Triggers;
using Dalsavik.Runtime.Dashboard;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Runtime;

/// <summary>
/// Hosted service that starts one trigger loop per workflow that has a resolvable trigger
/// configuration (from <see cref="RuntimeManifest.TriggerConfigJson"/> or the graph). Executions are dispatched via
/// <c>Task.Run</c> (fire-and-forget) so the listener loop continues accepting requests
/// while previous executions are still running.
/// </summary>
public sealed class RuntimeTriggerService : IHostedService, IAsyncDisposable
{
    private readonly RuntimeBundleManifest  _bundle;
    private readonly IServiceProvider       _sp;
    private readonly RuntimeAgentGate        _gate;
    private readonly ILogger<RuntimeTriggerService> _log;

    /// <summary>
    /// Created only when at least one workflow has a trigger, so StopAsync does nothing if it runs
    /// before StartAsync or when no loop was started.
    /// </summary>
    private CancellationTokenSource?        _cts;
    /// <summary>
    /// Holds only the listener loop tasks, not the per-event execution tasks, so stopping waits for
    /// listeners but not for runs already in progress.
    /// </summary>
    private readonly List<Task>             _loops = [];

    public RuntimeTriggerService(
        RuntimeBundleManifest          bundle,
        IServiceProvider               sp,
        RuntimeAgentGate               gate,
        ILogger<RuntimeTriggerService> log)
    {
        _bundle = bundle;
        _sp     = sp;
        _gate   = gate;
        _log    = log;
    }

    /// <summary>
    /// Returns at once because every loop runs through Task.Run, so a long-running ListenAsync
    /// never blocks host startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Workflows use inline triggers from GraphJson when TriggerConfigJson is omitted in the bundle.
        var withTrigger = _bundle.Workflows
            .Where(wf => !string.IsNullOrWhiteSpace(GraphTriggerConfigDeriver.Resolve(wf.TriggerConfigJson, wf.GraphJson)))
            .ToList();

        if (withTrigger.Count == 0)
        {
            _log.LogInformation("RuntimeTriggerService: no workflows with trigger configuration. Trigger loops not started.");
            return Task.CompletedTask;
        }

        _cts = new CancellationTokenSource();

        foreach (var wf in withTrigger)
        {
            // Each loop reads its token from the single shared source, so one Cancel in StopAsync
            // reaches all of them.
            var task = Task.Run(() => RunWorkflowLoopAsync(wf, _cts.Token));
            _loops.Add(task);
        }

        _log.LogInformation(
            "RuntimeTriggerService started. {Count} trigger loop(s) for: {Names}",
            withTrigger.Count,
            string.Join(", ", withTrigger.Select(w => w.WorkflowName)));

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null) return;

        // Cancelling ends each loop through the token passed to trigger.ListenAsync.
        _cts.Cancel();

        // Wait for all loops to finish; swallow cancellation exceptions.
        await Task.WhenAll(_loops.Select(t => t.ContinueWith(
            _ => { },
            CancellationToken.None)));

        // The empty continuation completes whether a loop finished, faulted or was cancelled, so
        // WhenAll above never throws. Emptying the list makes a second StopAsync await nothing.
        _loops.Clear();
        _log.LogInformation("RuntimeTriggerService stopped.");
    }

    // ── Per-workflow trigger loop ───────────────────────────────────────────

    private async Task RunWorkflowLoopAsync(RuntimeManifest wf, CancellationToken ct)
    {
        // Resolve dependencies once per workflow loop.
        var availableTriggers = _sp.GetRequiredService<IEnumerable<ITrigger>>();
        var secretService     = _sp.GetRequiredService<IWorkflowSecretService>();
        var engine            = _sp.GetRequiredService<IExecutionEngine>();
        // Used for every event to prepare the graph before it is parsed.
        var dashboardConfig   = _sp.GetRequiredService<RuntimeDashboardConfigService>();

        // ── Parse trigger config ──────────────────────────────────────────
        string triggerTypeId;
        Dictionary<string, object?> triggerConfig;
        try
        {
            // The same resolution as in StartAsync. A blank result here ends only this loop,
            // without throwing.
            var resolvedConfig = GraphTriggerConfigDeriver.Resolve(wf.TriggerConfigJson, wf.GraphJson);
            if (string.IsNullOrWhiteSpace(resolvedConfig))
            {
                _log.LogWarning(
                    "RuntimeTriggerService: no trigger config for workflow '{Name}' — loop aborted.",
                    wf.WorkflowName);
                return;
            }

            // The condition only decides whether to log. The resolved text is used in both cases.
            if (string.IsNullOrWhiteSpace(wf.TriggerConfigJson)
                || string.Equals(wf.TriggerConfigJson.Trim(), "{}", StringComparison.Ordinal))
            {
                _log.LogInformation(
                    "RuntimeTriggerService: derived trigger config from graph for workflow '{Name}'.",
                    wf.WorkflowName);
            }

            // Expects an object such as {"typeId":"x","config":{"path":"/a"}}, which gives
            // triggerTypeId "x" and a dictionary with key "path" whose value is a JsonElement. A
            // missing typeId becomes the empty string.
            var envelope = JsonSerializer.Deserialize<JsonElement>(resolvedConfig);
            triggerTypeId = envelope.TryGetProperty("typeId", out var tp)
                ? (tp.GetString() ?? string.Empty)
                : string.Empty;

            triggerConfig = envelope.TryGetProperty("config", out var cfgEl)
                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(cfgEl.GetRawText())
                  ?? new Dictionary<string, object?>()
                : new Dictionary<string, object?>();
        }
        catch (Exception ex)
        {
            // Also catches a root that is not a JSON object, because TryGetProperty throws
            // InvalidOperationException on non-object elements.
            _log.LogError(ex, "RuntimeTriggerService: invalid trigger config for workflow '{Name}' — loop aborted.", wf.WorkflowName);
            return;
        }

        // ── Resolve the trigger implementation ───────────────────────────
        var trigger = availableTriggers.FirstOrDefault(t => t.TypeId == triggerTypeId);
        // The TypeId comparison is ordinal and exact. If two triggers share a TypeId, the first
        // one registered is used.
        if (trigger is null)
        {
            _log.LogError(
                "RuntimeTriggerService: unknown trigger type '{Type}' for workflow '{Name}' — loop aborted.",
                triggerTypeId, wf.WorkflowName);
            return;
        }

        // The Stripe trigger keys its listener by the workflow id, which the webhook endpoint
        // dispatches on.
        if (trigger is Dalsavik.Connector.Stripe.IStripeWebhookDispatcher)
            triggerConfig["workflowId"] = wf.WorkflowId;

        // ── Build execution policy ────────────────────────────────────────
        ExecutionPolicy policy;
        try
        {
            // Web defaults match property names case-insensitively. A JSON literal null gives a
            // default policy, and any deserialization failure falls back to defaults below.
            policy = JsonSerializer.Deserialize<ExecutionPolicy>(wf.ExecutionPolicyJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new ExecutionPolicy();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "RuntimeTriggerService: corrupt ExecutionPolicy for '{Name}'; using defaults.", wf.WorkflowName);
            policy = new ExecutionPolicy();
        }

        var fleetCfg = _sp.GetService<IConfiguration>();
        // "Runtime:ExecutionMode" takes precedence over RUNTIME_EXECUTION_MODE. Only "DryRun", in
        // any letter case, changes the mode; any other value keeps the deserialized one.
        var executionMode = fleetCfg?["Runtime:ExecutionMode"]
            ?? fleetCfg?["RUNTIME_EXECUTION_MODE"]
            ?? string.Empty;
        if (executionMode.Equals("DryRun", StringComparison.OrdinalIgnoreCase))
        {
            // This policy object is shared by every run this loop starts.
            policy.Mode = ExecutionMode.DryRun;
            _log.LogWarning(
                "[DRY-RUN] Runtime is in Dry-Run mode for workflow '{Name}' (Id={Id}).",
                wf.WorkflowName,
                wf.WorkflowId);
        }

        // Decrypted once, before listening starts, so all events reuse the same plaintext graph
        // for the life of this loop.
        var decryptedGraph = secretService.DecryptSecrets(wf.GraphJson);

        _log.LogInformation(
            "Workflow '{Name}' (Id={Id}) — trigger '{Type}' listening.",
            wf.WorkflowName, wf.WorkflowId, triggerTypeId);

        // ── Main listen loop ─────────────────────────────────────────────
        try
        {
            await foreach (var evt in trigger.ListenAsync(triggerConfig, ct))
            {
                // Drop new work while paused. The trigger already consumed the request
                // (e.g. sent the webhook HTTP 200), so gating here means we don't buffer
                // unboundedly while paused.
                if (_gate.IsPaused)
                {
                    // The event is dropped, not queued or retried.
                    continue;
                }

                // Fire-and-forget: start execution in background; keep listening.
                // Capture loop variables to avoid closure issues.
                var payload   = evt.Payload;
                var eventId   = evt.EventId;
                var wfName    = wf.WorkflowName;
                var wfId      = wf.WorkflowId;
                var graphJson = decryptedGraph;
                var pol       = policy;

                // The task is discarded and not tracked. With CancellationToken.None, shutdown
                // neither prevents nor cancels a run that has been queued.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        WorkflowDefinition definition;
                        try
                        {
                            // Prepared and parsed again for each event, so concurrent runs never
                            // share a WorkflowDefinition instance.
                            var preparedGraph = dashboardConfig.PrepareGraphForExecution(wfId, graphJson);
                            definition = engine.ParseWorkflow(preparedGraph);
                        }
                        catch (Exception parseEx)
                        {
                            _log.LogError(parseEx,
                                "Failed to parse workflow graph for trigger event on '{Name}'. Skipping.",
                                wfName);
                            return;
                        }

                        // The manifest's id and name override whatever the parsed graph contained.
                        definition.WorkflowId = wfId;
                        definition.Name       = wfName;

                        // Passing CancellationToken.None lets a run finish even after shutdown has
                        // cancelled the listener.
                        ExecutionContext ctx = await engine.RunAsync(
                            definition,
                            payload,
                            pol,
                            eventId,
                            CancellationToken.None);

                        _log.LogInformation(
                            "Trigger run completed. Workflow='{Name}' RunId={RunId} State={State}",
                            wfName, ctx.RunId, ctx.State);
                    }
                    catch (Exception runEx)
                    {
                        // Every failure is logged here because nothing awaits this task to observe
                        // its exception.
                        _log.LogError(runEx,
                            "Trigger run threw an unhandled exception for workflow '{Name}'.",
                            wfName);
                    }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException oce) when (ct.IsCancellationRequested)
        {
            // The filter applies only when this loop's own token was cancelled. An
            // OperationCanceledException from any other source is logged as an error below.
            _log.LogDebug(oce, "RuntimeTriggerService: trigger loop for '{Name}' cancelled (shutdown).", wf.WorkflowName);
        }
        catch (Exception ex)
        {
            // The loop is not restarted, so this workflow stops receiving events.
            _log.LogError(ex, "Trigger loop for workflow '{Name}' terminated with an error.", wf.WorkflowName);
        }
    }

    /// <summary>Stops the trigger loops when DI disposes the service.</summary>
    public async ValueTask DisposeAsync()
    {
        // Safe to call after the host has stopped: cancelling an already-cancelled source has no
        // effect, and the emptied loop list makes the wait complete at once.
        await StopAsync(CancellationToken.None);
    }
}
