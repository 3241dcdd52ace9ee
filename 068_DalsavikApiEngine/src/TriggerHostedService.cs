/*
 * Runs one trigger listener loop per active workflow, each on its own task with its own
 * cancellation source, and tracks them in _active under _lock. StartAsync loads the active
 * workflows at host start. Activate and DeactivateAsync add or stop single loops while the host
 * runs, and StopAsync cancels every loop and waits for all of them. Each loop decrypts the graph,
 * resolves the trigger type and config, then starts a separate workflow run for every event the
 * trigger yields. Runs use CancellationToken.None, so stopping a loop ends listening but doesn't
 * cancel runs already started.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Engine;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Api.Engine;

public class TriggerHostedService : IHostedService, IAsyncDisposable
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<TriggerHostedService> _logger;
    /// <summary>
    /// Maps a workflow id to its loop's cancellation source and task, with at most one loop per id;
    /// every read and write happens under _lock.
    /// </summary>
    private readonly Dictionary<int, (CancellationTokenSource Cts, Task Task)> _active = new();
    private readonly object _lock = new();

    public TriggerHostedService(IServiceProvider sp, ILogger<TriggerHostedService> logger)
    {
        _sp     = sp;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var repo = _sp.GetRequiredService<IWorkflowRepository>();
            var workflows = await repo.GetActiveAsync();

            // StartLoop takes the lock itself and skips ids that already have a loop. Version
            // falls back to its default of 1 here.
            foreach (var wf in workflows)
                StartLoop(wf.Id, wf.Name, wf.GraphJson, wf.ExecutionPolicyJson, wf.TriggerConfigJson);

            _logger.LogInformation("TriggerHostedService started. Active workflows: {Count}", workflows.Count);
        }
        catch (Exception ex)
        {
            // A missing/locked DB or bad row must not abort Host.StartAsync — Kestrel would never bind.
            _logger.LogError(ex, "TriggerHostedService failed to start trigger loops — continuing without active triggers.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        List<Task> tasks;
        // Cancels and clears under the lock, so a later Activate for the same id can start a fresh
        // loop; the waiting happens outside the lock.
        lock (_lock)
        {
            foreach (var (cts, _) in _active.Values)
                cts.Cancel();
            tasks = [.. _active.Values.Select(v => v.Task)];
            _active.Clear();
        }
        // ContinueWith turns each task into one that completes whatever the outcome, so a faulted
        // or cancelled loop can't make WhenAll throw before the stop is logged.
        await Task.WhenAll(tasks.Select(t => t.ContinueWith(_ => { })));
        _logger.LogInformation("TriggerHostedService stopped.");
    }

    /// <summary>
    /// After StopAsync has already run the map is empty, so disposal only logs the stop again.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None);

    // ── Public hot-load API ───────────────────────────────────────────────────

    public void Activate(int workflowId, string workflowName, string graphJson, string executionPolicyJson, string triggerConfigJson,
        int workflowVersion = 1)
    {
        // The lock is held across StartLoop; Monitor locks are reentrant, so StartLoop's own lock
        // on the same object doesn't block.
        lock (_lock)
        {
            // Activating an id that already has a loop does nothing, even when the graph or config
            // changed; DeactivateAsync must remove it first.
            if (_active.ContainsKey(workflowId)) return;
            StartLoop(workflowId, workflowName, graphJson, executionPolicyJson, triggerConfigJson, workflowVersion);
        }
    }

    public async Task DeactivateAsync(int workflowId)
    {
        CancellationTokenSource? cts = null;
        Task? loopTask = null;
        lock (_lock)
        {
            // The entry is removed under the lock but cancelled and awaited outside it, so other
            // callers aren't blocked while the loop winds down.
            if (_active.TryGetValue(workflowId, out var entry))
            {
                cts      = entry.Cts;
                loopTask = entry.Task;
                _active.Remove(workflowId);
            }
        }
        if (cts is not null)
        {
            cts.Cancel();
            // Waits for the loop to finish before disposing its source; ContinueWith swallows the
            // loop's outcome.
            if (loopTask is not null)
                await loopTask.ContinueWith(_ => { });
            cts.Dispose();
        }
    }

    // ── Internal ──────────────────────────────────────────────────────────────

    private void StartLoop(int workflowId, string workflowName, string graphJson, string executionPolicyJson, string triggerConfigJson,
        int workflowVersion = 1)
    {
        var cts  = new CancellationTokenSource();
        // The loop task starts before the duplicate check below, so a losing duplicate may run
        // briefly before its token is cancelled.
        var task = Task.Run(() => RunLoopAsync(workflowId, workflowName, graphJson, executionPolicyJson, triggerConfigJson, workflowVersion, cts.Token));
        lock (_lock)
        {
            if (_active.ContainsKey(workflowId))
            {
                cts.Cancel();
                cts.Dispose();
                return;
            }
            _active[workflowId] = (cts, task);
        }
    }

    private async Task RunLoopAsync(
        int workflowId,
        string workflowName,
        string graphJson,
        string executionPolicyJson,
        string triggerConfigJson,
        int workflowVersion,
        CancellationToken ct)
    {
        // Every registered trigger is a candidate, matched by TypeId below.
        var triggers = _sp.GetRequiredService<IEnumerable<ITrigger>>();
        var secrets  = _sp.GetRequiredService<IWorkflowSecretService>();
        var engine   = _sp.GetRequiredService<IExecutionEngine>();

        // Decrypt secrets once at loop start; the trigger config and all runs share the decrypted graph.
        var decryptedGraph = secrets.DecryptSecrets(graphJson);

        string triggerTypeId;
        Dictionary<string, object> triggerConfigObj;
        try
        {
            // Resolve gets the stored trigger config and the decrypted graph; an empty result ends
            // this loop with nothing to listen on.
            var resolvedTriggerJson = GraphTriggerConfigDeriver.Resolve(triggerConfigJson, decryptedGraph);
            if (string.IsNullOrWhiteSpace(resolvedTriggerJson))
            {
                _logger.LogWarning("Workflow {Id} has no trigger config — skipping.", workflowId);
                return;
            }

            var envelope   = JsonSerializer.Deserialize<JsonElement>(resolvedTriggerJson);
            // The envelope holds typeId and config. A missing typeId becomes an empty string,
            // which only matches a trigger whose TypeId is empty. Config values deserialize as
            // JsonElement because the target type is object.
            triggerTypeId  = envelope.TryGetProperty("typeId", out var t) ? t.GetString() ?? "" : "";
            triggerConfigObj = envelope.TryGetProperty("config", out var c)
                ? JsonSerializer.Deserialize<Dictionary<string, object>>(c.GetRawText()) ?? []
                : [];
        }
        catch
        {
            // Reached on malformed JSON, a non-string typeId or a non-object config; the loop ends
            // without listening.
            _logger.LogWarning("Workflow {Id} has invalid trigger config — skipping.", workflowId);
            return;
        }

        var trigger = triggers.FirstOrDefault(t => t.TypeId == triggerTypeId);
        if (trigger is null)
        {
            _logger.LogWarning("Workflow {Id}: unknown trigger type '{Type}'.", workflowId, triggerTypeId);
            return;
        }

        ExecutionPolicy policy;
        try
        {
            // Web defaults make property matching case-insensitive; a JSON null gives the default
            // policy, and unparseable text is caught below.
            policy = JsonSerializer.Deserialize<ExecutionPolicy>(executionPolicyJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new ExecutionPolicy();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Workflow {Id}: corrupt ExecutionPolicy JSON, using defaults.", workflowId);
            policy = new ExecutionPolicy();
        }

        _logger.LogInformation(
            "Workflow {Id} ({Name}) — trigger '{T}' listening.",
            workflowId, workflowName, triggerTypeId);

        try
        {
            // A trigger that honours ct ends this enumeration on cancel, usually with the
            // OperationCanceledException caught below.
            await foreach (var evt in trigger.ListenAsync(triggerConfigObj, ct))
            {
                var eventId   = evt.EventId;
                var eventPayload = evt.Payload;
                var wfId      = workflowId;
                var wfName    = workflowName;
                var wfVersion = workflowVersion;

                // Each run is started without awaiting, so the loop keeps listening and several
                // runs of the same workflow can overlap.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        WorkflowDefinition wfDef;
                        // The graph is parsed for every event, so each run gets its own
                        // WorkflowDefinition to stamp with id, name and version.
                        try { wfDef = engine.ParseWorkflow(decryptedGraph); }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Workflow {Id}: failed to parse graph.", wfId);
                            return;
                        }

                        wfDef.WorkflowId = wfId;
                        wfDef.Name       = wfName;
                        wfDef.Version    = wfVersion;

                        // The event id serves as the idempotency key, and CancellationToken.None
                        // lets the run continue after its loop is cancelled.
                        await engine.RunAsync(wfDef,
                            eventPayload, policy,
                            idempotencyKey: eventId,
                            ct: CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // Logged here because nothing awaits or observes this task.
                        _logger.LogError(ex, "Workflow {Id} run failed for event {EventId}.", wfId, eventId);
                    }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Trigger loop for workflow {Id} cancelled (shutdown).", workflowId);
        }
        catch (Exception ex)
        {
            // Any other failure ends the loop for good. The _active entry remains until
            // deactivation or stop, so Activate for this id does nothing until then.
            _logger.LogError(ex, "Trigger loop for workflow {Id} crashed.", workflowId);
        }
    }
}
