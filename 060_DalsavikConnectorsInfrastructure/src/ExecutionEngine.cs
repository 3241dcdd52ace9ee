/*
 * Turns a JSON node-and-edge graph into a workflow definition and runs its nodes one at a time in
 * dependency order. It persists an ExecutionContext into the job store so a run can stop and later
 * carry on. A run starts in RunAsync, which handles idempotency claims and validation and then
 * hands over to ExecuteRemainingAsync. That loop suspends on approval, arm or event waits, retries
 * failed steps and dead-letters steps it cannot recover. ResumeAsync and ResumeWithEventAsync only
 * record the operator's decision or the event and set the run back to Running. ContinueAsync then
 * reloads the context and re-enters the loop, skipping nodes that already have outputs.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using System.Text.Json;
namespace Dalsavik.Connectors.Infrastructure;
/// <summary>
/// Holds no per-run state of its own, because every field is an injected service. All of a run's
/// state lives in the ExecutionContext passed between methods and in the job store, so one instance
/// can drive many runs.
/// </summary>
public class ExecutionEngine : IExecutionEngine {
    private readonly INodeRegistry _registry;
    private readonly ICapabilityExecutorResolver _executors;
    private readonly IDeviceInstanceRegistry _devices;
    private readonly IExecutionNotifier _notifier;
    private readonly IJobStore _jobs;
    private readonly IVariableStore _variables;
    private readonly ILogger<ExecutionEngine> _log;

    public ExecutionEngine(
        INodeRegistry registry,
        ICapabilityExecutorResolver executors,
        IDeviceInstanceRegistry devices,
        IExecutionNotifier notifier,
        IJobStore jobs,
        IVariableStore variables,
        ILogger<ExecutionEngine> logger) {
        _registry = registry;
        _executors = executors;
        _devices = devices;
        _notifier = notifier;
        _jobs = jobs;
        _variables = variables;
        _log = logger;
    }

    /// <summary>
    /// Restored contexts get the same variable store as fresh ones. Every place that deserializes a
    /// context calls this before using it.
    /// </summary>
    private void AttachVariableStore(ExecutionContext ctx) => ctx.VariableStore = _variables;

    /// <summary>
    /// Accepts node properties either at the top level or nested under a 'data' object (see
    /// ParseNode). A graph without 'nodes' is rejected, while a missing 'edges' array gives a graph
    /// with no connections. Malformed JSON throws from JsonDocument.Parse, and a 'nodes' value that
    /// is not an array throws from EnumerateArray.
    /// </summary>
    public WorkflowDefinition ParseWorkflow(string graphJson) {
        using var doc = JsonDocument.Parse(graphJson);
        var root = doc.RootElement;
        if (!root.TryGetProperty("nodes", out var nodesEl)) throw new InvalidOperationException("Workflow graph has no 'nodes' array.");
        // ToList forces parsing now, because the JsonElements are only valid until the
        // using-declared document is disposed when this method returns.
        var nodes = nodesEl.EnumerateArray().Select(ParseNode).ToList();
        var edges = root.TryGetProperty("edges", out var edgesEl) ? edgesEl.EnumerateArray().Select(ParseEdge).ToList() : new List<WorkflowEdge>();
        // Fills each node's Inputs and Outputs from the edge list. Duplicate node ids make the
        // ToDictionary inside throw, and this includes several nodes that lack an 'id' and so all
        // get an empty one.
        WireConnections(nodes, edges);
        return new WorkflowDefinition { Nodes = nodes, Edges = edges };
    }

    /// <summary>
    /// Starts a new run or, for a repeated idempotency key, hands back the run that already holds
    /// that key. A validation failure ends as a persisted Faulted context rather than an exception.
    /// Otherwise the run goes into ExecuteRemainingAsync, whose returned context may be Completed,
    /// DeadLettered or suspended.
    /// </summary>
    public async Task<ExecutionContext> RunAsync(
        WorkflowDefinition workflow,
        object? triggerPayload,
        ExecutionPolicy policy,
        string? idempotencyKey = null,
        CancellationToken ct = default) {
        // First check: a job already recorded under this key with a readable context is returned
        // as it is, without executing anything. An unreadable context is only logged, and a new
        // run is attempted.
        if (!string.IsNullOrEmpty(idempotencyKey)) {
            var existing = await _jobs.GetByIdempotencyKeyAsync(workflow.WorkflowId, idempotencyKey);
            if (existing?.ExecutionContextJson is not null) {
                try {
                    var restored = JsonSerializer.Deserialize<ExecutionContext>(existing.ExecutionContextJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (restored is not null) { AttachVariableStore(restored); return restored; }
                } catch (Exception ex) { _log.LogDebug(ex, "[ExecutionEngine] Existing context deserialization failed — starting new run."); }
            }
        }

        // RunId is not set here, so it comes from ExecutionContext's own initialisation. The claim
        // below and all persistence key on it.
        var ctx = new ExecutionContext {
            WorkflowId = workflow.WorkflowId, WorkflowName = workflow.Name, WorkflowVersion = workflow.Version,
            TriggerPayload = triggerPayload, IdempotencyKey = idempotencyKey,
            State = WorkflowRunState.Pending,
            ApprovalTimeoutPolicy = policy.ApprovalTimeout, ExecutionMode = policy.Mode,
            UserId = policy.OwnerUserId, WorkspaceId = policy.OwnerWorkspaceId
        };
        AttachVariableStore(ctx);

        // Second check, for a concurrent start with the same key: a Created job is written with
        // this run's id and a stub context holding only the run id. A returned job whose JobId
        // differs from ctx.RunId is treated as the key being held by another run, and the code
        // either returns that run's context or throws.
        if (!string.IsNullOrEmpty(idempotencyKey)) {
            var claim = await _jobs.CreateAsync(new Job {
                JobId = ctx.RunId, WorkflowId = ctx.WorkflowId, WorkflowName = ctx.WorkflowName,
                WorkflowVersion = ctx.WorkflowVersion, State = JobState.Created,
                TriggerPayload = JsonSerializer.Serialize(triggerPayload),
                IdempotencyKey = idempotencyKey,
                ExecutionContextJson = JsonSerializer.Serialize(new { runId = ctx.RunId })
            });
            if (!string.Equals(claim.JobId, ctx.RunId, StringComparison.Ordinal)) {
                if (claim.ExecutionContextJson is not null) {
                    try {
                        var existing = JsonSerializer.Deserialize<ExecutionContext>(claim.ExecutionContextJson,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (existing is not null) {
                            AttachVariableStore(existing);
                            _log.LogInformation("[ExecutionEngine] Idempotency key '{Key}' already active — returning run {RunId}.", idempotencyKey, existing.RunId);
                            return existing;
                        }
                    } catch (Exception ex) { _log.LogDebug(ex, "[ExecutionEngine] Concurrent idempotency claim returned unreadable context."); }
                }
                // Reached when the other run's stored context is missing, null or fails to
                // deserialize. The caller then gets an error instead of a duplicate run.
                throw new InvalidOperationException($"Idempotency key '{idempotencyKey}' is already in use by run '{claim.JobId}'.");
            }
        }

        // A validation failure is recorded rather than thrown: the context is set to Faulted,
        // audited and persisted. Faulted maps to a terminal job state, so persisting also clears
        // the idempotency key and the same key can start a fresh run.
        var validationErrors = _registry.ValidateWorkflow(workflow);
        if (validationErrors.Count > 0) {
            ctx.State = WorkflowRunState.Faulted;
            ctx.ErrorMessage = "Validation failed: " + string.Join("; ", validationErrors);
            ctx.CompletedAt = DateTime.UtcNow;
            ctx.Audit("engine", "ValidationFailed", ctx.ErrorMessage, isError: true);
            _log.LogWarning("[Engine] Workflow '{Name}' failed pre-run validation: {Errors}", workflow.Name, ctx.ErrorMessage);
            await PersistContextAsync(ctx);
            return ctx;
        }

        // Nodes are visited in topological order; BuildExecutionOrder describes what happens to
        // nodes on a cycle.
        var ordered = BuildExecutionOrder(workflow);
        var nodeById = workflow.Nodes.ToDictionary(n => n.NodeId);
        ctx.State = WorkflowRunState.Running;
        ctx.StartedAt = DateTime.UtcNow;
        // The trigger payload is exposed to executors as a node output under a reserved key.
        ctx.NodeOutputs["__trigger__"] = triggerPayload;
        // Dry-run only changes labels here. Its effect on behaviour in this class is that failed
        // steps are not retried and no dead-letter entry is pushed.
        var dryPfx = ctx.ExecutionMode == ExecutionMode.DryRun ? "[DRY-RUN] " : string.Empty;
        ctx.Audit("engine", "WorkflowStarted",
            $"{dryPfx}{workflow.Name} - {ordered.Count} steps" + (ctx.ExecutionMode == ExecutionMode.DryRun ? " (no side effects will occur)" : string.Empty));
        _log.LogInformation("[Engine] {DryRun}Run {RunId} started — workflow '{Name}' ({StepCount} steps)", dryPfx, ctx.RunId, workflow.Name, ordered.Count);
        await _notifier.WorkflowStartedAsync(ctx.RunId, workflow.Name, ordered.Count);
        return await ExecuteRemainingAsync(workflow, ordered, nodeById, ctx, policy, ct);
    }

    /// <summary>
    /// Re-enters the step loop for a run that ResumeAsync or ResumeWithEventAsync set back to
    /// Running. The stored context must be Running and must pass CheckResumeCompatibility against
    /// the supplied workflow. Deserialization problems are wrapped in InvalidOperationException
    /// together with the run id.
    /// </summary>
    public async Task<ExecutionContext> ContinueAsync(WorkflowDefinition workflow, string runId, CancellationToken ct = default) {
        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson)) throw new InvalidOperationException($"No persisted ExecutionContext found for run '{runId}'.");

        ExecutionContext ctx;
        try {
            ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? throw new InvalidOperationException("Deserialized context was null.");
        } catch (Exception ex) {
            throw new InvalidOperationException($"Failed to deserialize ExecutionContext for run '{runId}': {ex.Message}", ex);
        }
        AttachVariableStore(ctx);

        if (ctx.State != WorkflowRunState.Running)
            throw new InvalidOperationException($"Run '{runId}' is in state '{ctx.State}'. ContinueAsync requires Running state.");

        var compatError = ctx.CheckResumeCompatibility(workflow);
        if (compatError is not null)
            throw new InvalidOperationException($"Cannot continue run '{runId}': {compatError} Save the current workflow version and re-approve to resume.");

        ctx.Audit("engine", "WorkflowResumed", "Execution continuing from node '" + ctx.CurrentNodeId + "'.");
        _log.LogInformation("[Engine] Run {RunId} resuming — workflow '{Name}'", ctx.RunId, workflow.Name);
        // Only the mode and the approval timeout are taken from the context. Retry settings come
        // from a freshly constructed ExecutionPolicy, not from the policy the run was started
        // with.
        var policy = new ExecutionPolicy { Mode = ctx.ExecutionMode, ApprovalTimeout = ctx.ApprovalTimeoutPolicy };
        // The order is rebuilt from the supplied workflow. The loop skips nodes that already have
        // outputs in the context, so execution continues after the last finished step.
        var ordered = BuildExecutionOrder(workflow);
        var nodeById = workflow.Nodes.ToDictionary(n => n.NodeId);

        return await ExecuteRemainingAsync(workflow, ordered, nodeById, ctx, policy, ct);
    }

    /// <summary>
    /// Step loop shared by new and continued runs. Each node is either skipped, suspended on, run,
    /// retried or dead-lettered. It is skipped when it already has an output or every input comes
    /// from a blocked node or handle, and suspended on for approval, arm or event waits. Only
    /// reaching the end of the order completes the run. Cancellation is checked before each node
    /// and surfaces as OperationCanceledException without persisting.
    /// </summary>
    private async Task<ExecutionContext> ExecuteRemainingAsync(
        WorkflowDefinition workflow,
        List<string> ordered,
        Dictionary<string, NodeInstance> nodeById,
        ExecutionContext ctx,
        ExecutionPolicy policy,
        CancellationToken ct) {
        // stepIndex is the progress number sent to the notifier. It counts nodes that are already
        // done and nodes that are processed, but not nodes skipped as downstream of a block.
        var stepIndex = 0;
        for (var i = 0; i < ordered.Count; i++) {
            ct.ThrowIfCancellationRequested();
            if (!nodeById.TryGetValue(ordered[i], out var node)) continue;
            // A node with a stored output is treated as done. This lets ContinueAsync skip
            // finished steps, and lets the event output written by ResumeWithEventAsync stand in
            // for the waiting node.
            if (ctx.NodeOutputs.ContainsKey(node.NodeId)) { stepIndex++; continue; }
            // Blocking spreads: the skipped node is itself marked blocked, so its own descendants
            // are skipped too whenever all of their inputs are blocked.
            if (IsDownstreamOfBlocked(node, ctx)) { ctx.BlockedNodeIds.Add(node.NodeId); continue; }

            var def = _registry.Get(node.NodeType);
            // An unknown node type ends the whole run through the dead-letter path.
            if (def is null) return await DeadLetterAsync(ctx, node, $"Unknown nodeType '{node.NodeType}'.", ct);
            var title = string.IsNullOrEmpty(node.Label) ? def.DisplayName : node.Label;
            ctx.CurrentNodeId = node.NodeId;

            // Approval gate before execution. IsApproved looks for an 'Approved' audit entry with
            // an operator for this node, which ResumeAsync writes. Until that entry exists, the
            // run is suspended and persisted, and this method returns.
            if (def.RequiresApproval && !IsApproved(node, ctx)) {
                ctx.State = WorkflowRunState.AwaitingApproval;
                ctx.PendingApprovalNodeId = node.NodeId;
                // The deadline is null when the policy disables timeouts; see
                // ComputeTimeoutDeadline.
                ctx.ApprovalTimeoutAt = ComputeTimeoutDeadline(policy.ApprovalTimeout);
                ctx.ApprovalTimeoutEscalated = false;
                ctx.Audit(node.NodeId, "AwaitingApproval", $"'{def.DisplayName}' requires operator approval.");
                _log.LogInformation("[Engine] Run {RunId} suspended — awaiting approval for node '{NodeId}' ({NodeType})", ctx.RunId, node.NodeId, node.NodeType);
                await _notifier.StepAwaitingApprovalAsync(ctx.RunId, ctx.WorkflowId, node.NodeId, def.DisplayName);
                await PersistContextAsync(ctx);
                return ctx;
            }

            // Arming works the same way, but is remembered in ArmedNodeIds, which ResumeAsync
            // fills for the armed node.
            if (def.RequiresArming && !ctx.ArmedNodeIds.Contains(node.NodeId)) {
                ctx.State = WorkflowRunState.AwaitingArm;
                ctx.PendingArmNodeId = node.NodeId;
                ctx.ApprovalTimeoutAt = ComputeTimeoutDeadline(policy.ApprovalTimeout);
                ctx.ApprovalTimeoutEscalated = false;
                ctx.Audit(node.NodeId, "AwaitingArm", $"'{def.DisplayName}' requires arm signal.");
                _log.LogInformation("[Engine] Run {RunId} suspended — awaiting arm for node '{NodeId}' ({NodeType})", ctx.RunId, node.NodeId, node.NodeType);
                await _notifier.StepAwaitingArmAsync(ctx.RunId, ctx.WorkflowId, node.NodeId, def.DisplayName);
                await PersistContextAsync(ctx);
                return ctx;
            }

            var contract = _registry.GetContract(node.NodeType);
            // A missing precondition variable dead-letters the run without calling the executor
            // and without any retry.
            var preError = EvaluatePreconditions(contract, node, ctx);
            if (preError is not null) {
                ctx.Audit(node.NodeId, "PreconditionFailed", preError, isError: true);
                _log.LogWarning("[Engine] Run {RunId} precondition failed for '{NodeId}': {Error}", ctx.RunId, node.NodeId, preError);
                await _notifier.StepCompletedAsync(ctx.RunId, node.NodeId, node.NodeType, title, false, null, preError, stepIndex, ordered.Count);
                return await DeadLetterAsync(ctx, node, preError, ct);
            }

            // Observability nodes run without being awaited. The loop moves on at once, no
            // StepStarted notice is sent and nothing is written to NodeOutputs. ExecuteSafeAsync
            // catches its own exceptions and records them in the audit log.
            if (def.CapabilityType == CapabilityType.Observability) {
                _ = ExecuteSafeAsync(node, def, ctx, ct)
                    .ContinueWith(t => ctx.Audit(node.NodeId, "ObservabilityFault", t.Exception?.GetBaseException().Message ?? "Unknown fault", isError: true),
                        TaskContinuationOptions.OnlyOnFaulted);
                stepIndex++;
                continue;
            }

            await _notifier.StepStartedAsync(ctx.RunId, node.NodeId, node.NodeType, title, stepIndex, ordered.Count);
            ctx.Audit(node.NodeId, "StepStarted", title);
            _log.LogDebug("[Engine] Run {RunId} step {Step}/{Total} — '{Title}' ({NodeType})", ctx.RunId, stepIndex + 1, ordered.Count, title, node.NodeType);

            // The executor is resolved only after the gates. An approval or arm wait can therefore
            // happen for a node type that has no executor, and the missing executor then
            // dead-letters the run.
            var executor = _executors.Resolve(node.NodeType);
            if (executor is null) {
                var msg = $"No executor registered for '{node.NodeType}'.";
                ctx.Audit(node.NodeId, "ExecutorMissing", msg, true);
                await _notifier.StepCompletedAsync(ctx.RunId, node.NodeId, node.NodeType, title, false, null, msg, stepIndex, ordered.Count);
                return await DeadLetterAsync(ctx, node, msg, ct);
            }

            // A node with no device id, or whose id the registry does not resolve, runs against
            // DeviceInstance.Unbound.
            var device = node.DeviceInstanceId is not null ? _devices.Get(node.DeviceInstanceId) : null;
            device ??= DeviceInstance.Unbound;

            // Health gate for bound devices: any status other than Healthy or Unknown blocks this
            // node instead of failing the run. Nodes downstream of it are then skipped when all
            // their inputs are blocked, while the rest of the workflow continues. An unresolved
            // device id has already become Unbound, so it passes this check.
            if (node.DeviceInstanceId is not null
                && device.DeviceInstanceId != DeviceInstance.Unbound.DeviceInstanceId
                && device.HealthStatus is not (DeviceHealthStatus.Healthy or DeviceHealthStatus.Unknown)) {
                var healthErr = $"Device '{device.DisplayName}' is {device.HealthStatus}. " +
                                $"Execution of '{title}' is blocked until the device is Healthy.";
                ctx.Audit(node.NodeId, "DeviceUnhealthyBlocked", healthErr, isError: true);
                await _notifier.StepCompletedAsync(ctx.RunId, node.NodeId, node.NodeType, title, false, null, healthErr, stepIndex, ordered.Count);
                ctx.BlockedNodeIds.Add(node.NodeId);
                stepIndex++;
                continue;
            }

            StepOutcome outcome;
            // An executor exception becomes a Failed outcome with a generic message, and the
            // exception detail goes only to the log. The step then follows the normal retry and
            // dead-letter path.
            try { outcome = await executor.ExecuteAsync(node, device, ctx, ct); }
            catch (Exception ex) {
                _log.LogError(ex, "[Engine] Run {RunId} executor threw for '{NodeType}': {Message}", ctx.RunId, node.NodeType, ex.Message);
                outcome = StepOutcome.Fail(node.NodeId, node.NodeType, title, "An unexpected error occurred while running this step. Check the workflow logs for details.");
            }

            // The audit action is 'StepSucceeded' on success and the status name otherwise;
            // BuildStepResultsJson later maps these action names back to step statuses. The detail
            // is the error message if there is one, otherwise the output's ToString text.
            ctx.Audit(node.NodeId, outcome.Status == StepStatus.Succeeded ? "StepSucceeded" : outcome.Status.ToString(),
                outcome.ErrorMessage ?? outcome.Output?.ToString() ?? string.Empty, outcome.Status is StepStatus.Failed or StepStatus.Blocked);
            if (outcome.Status == StepStatus.Succeeded)
                _log.LogDebug("[Engine] Run {RunId} step '{Title}' succeeded", ctx.RunId, title);
            else
                _log.LogWarning("[Engine] Run {RunId} step '{Title}' finished with status {Status}: {Error}", ctx.RunId, title, outcome.Status, outcome.ErrorMessage);
            await _notifier.StepCompletedAsync(ctx.RunId, node.NodeId, node.NodeType, title, outcome.Success, outcome.Output, outcome.ErrorMessage, stepIndex, ordered.Count);

            switch (outcome.Status) {
                case StepStatus.Succeeded:
                    // Storing the output marks the node as done for the loop's skip check and
                    // makes it visible to later nodes.
                    ctx.NodeOutputs[node.NodeId] = outcome.Output;
                    // A succeeded branching node can name output handles it did not take. Those
                    // handles are added to a case-insensitive set for that node, and
                    // IsDownstreamOfBlocked treats connections leaving through them as blocked.
                    if (outcome.BlockedSourceHandles is { Count: > 0 } blockedHandles) {
                        if (!ctx.BlockedBranchHandles.TryGetValue(node.NodeId, out var branchBlocked)) {
                            branchBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            ctx.BlockedBranchHandles[node.NodeId] = branchBlocked;
                        }
                        foreach (var h in blockedHandles) branchBlocked.Add(h);
                    }
                    break;
                // A Blocked step does not stop the run. The node counts as done because it has an
                // output, and its descendants may be skipped.
                case StepStatus.Blocked:
                    ctx.BlockedNodeIds.Add(node.NodeId);
                    ctx.NodeOutputs[node.NodeId] = outcome.Output;
                    break;
                // Executors can ask for the same suspensions as the definition gates. No output is
                // stored for the node, so after ResumeAsync and ContinueAsync the loop calls this
                // executor again.
                case StepStatus.AwaitingApproval:
                    ctx.State = WorkflowRunState.AwaitingApproval;
                    ctx.PendingApprovalNodeId = node.NodeId;
                    ctx.ApprovalTimeoutAt = ComputeTimeoutDeadline(policy.ApprovalTimeout);
                    ctx.ApprovalTimeoutEscalated = false;
                    ctx.Audit(node.NodeId, "AwaitingApproval", "Executor requested operator approval.");
                    await _notifier.StepAwaitingApprovalAsync(ctx.RunId, ctx.WorkflowId, node.NodeId, title);
                    await PersistContextAsync(ctx);
                    return ctx;
                case StepStatus.AwaitingArm:
                    ctx.State = WorkflowRunState.AwaitingArm;
                    ctx.PendingArmNodeId = node.NodeId;
                    ctx.ApprovalTimeoutAt = ComputeTimeoutDeadline(policy.ApprovalTimeout);
                    ctx.ApprovalTimeoutEscalated = false;
                    ctx.Audit(node.NodeId, "AwaitingArm", "Executor requested arm signal.");
                    await _notifier.StepAwaitingArmAsync(ctx.RunId, ctx.WorkflowId, node.NodeId, title);
                    await PersistContextAsync(ctx);
                    return ctx;
                // An executor waiting for an external event returns the event name in
                // ErrorMessage. It is stored as PendingEventName, which ResumeWithEventAsync must
                // match. The deadline for this wait reuses the approval timeout policy.
                case StepStatus.AwaitingEvent:
                    ctx.State = WorkflowRunState.AwaitingEvent;
                    ctx.PendingEventNodeId = node.NodeId;
                    ctx.PendingEventName = outcome.ErrorMessage;
                    ctx.ApprovalTimeoutAt = ComputeTimeoutDeadline(policy.ApprovalTimeout);
                    ctx.ApprovalTimeoutEscalated = false;
                    ctx.Audit(node.NodeId, "AwaitingEvent", $"Waiting for event '{outcome.ErrorMessage}'.");
                    _log.LogInformation("[Engine] Run {RunId} suspended — awaiting event '{Event}' at node '{NodeId}'", ctx.RunId, outcome.ErrorMessage, node.NodeId);
                    await _notifier.StepAwaitingEventAsync(ctx.RunId, node.NodeId, title, outcome.ErrorMessage ?? string.Empty);
                    await PersistContextAsync(ctx);
                    return ctx;
                // Failed, and any other status not handled above, lands here. The step is retried
                // while TryRetryStepFailureAsync allows it; otherwise the run is dead-lettered.
                default: {
                    if (await TryRetryStepFailureAsync(ctx, node, policy, outcome.ErrorMessage ?? "Step failed.", ct)) {
                        // Decrementing i makes the loop's increment land on the same node again,
                        // so the node is executed anew after the retry delay.
                        i--;
                        stepIndex--;
                        continue;
                    }
                    return await DeadLetterAsync(ctx, node, outcome.ErrorMessage ?? "Step failed.", ct);
                }
            }

            stepIndex++;
        }

        // Reached only when every node in the order was done, skipped or blocked, so blocked nodes
        // still end in a Completed run.
        ctx.State = WorkflowRunState.Completed;
        ctx.CompletedAt = DateTime.UtcNow;
        ctx.Audit("engine", "WorkflowCompleted", "All steps completed.");
        _log.LogInformation("[Engine] Run {RunId} completed — workflow '{Name}'", ctx.RunId, workflow.Name);
        await PersistContextAsync(ctx);
        await _notifier.WorkflowCompletedAsync(ctx.RunId, workflow.Name, true);
        return ctx;
    }

    /// <summary>
    /// Records an operator's approval or arming for a run suspended at one of those gates, sets the
    /// run back to Running and persists it. It executes no nodes; that is left to ContinueAsync,
    /// which requires the Running state set here. An empty approvedByNodeId skips the node check,
    /// while a non-empty one must equal the pending node.
    /// </summary>
    public async Task<ExecutionContext> ResumeAsync(string runId, string? approvedByNodeId, string operatorId, string? comment = null, string operatorRole = "", CancellationToken ct = default) {
        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson)) throw new InvalidOperationException($"No persisted ExecutionContext found for run '{runId}'.");

        ExecutionContext ctx;
        try {
            ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? throw new InvalidOperationException("Deserialized context was null.");
        } catch (Exception ex) {
            throw new InvalidOperationException($"Failed to deserialize ExecutionContext for run '{runId}': {ex.Message}", ex);
        }

        AttachVariableStore(ctx);

        if (ctx.State is not (WorkflowRunState.AwaitingApproval or WorkflowRunState.AwaitingArm))
            throw new InvalidOperationException($"Run '{runId}' is in state '{ctx.State}'. " +
                "ResumeAsync only accepts AwaitingApproval or AwaitingArm.");

        // The pending node id is read from whichever gate the run is waiting on.
        var expectedNodeId = ctx.State == WorkflowRunState.AwaitingApproval ? ctx.PendingApprovalNodeId : ctx.PendingArmNodeId;
        if (!string.IsNullOrEmpty(approvedByNodeId) && approvedByNodeId != expectedNodeId)
            throw new InvalidOperationException($"approvedByNodeId '{approvedByNodeId}' does not match pending node '{expectedNodeId}'.");

        if (ctx.State == WorkflowRunState.AwaitingApproval) {
            // IsApproved later looks for this entry by node id, the 'Approved' action and a
            // non-empty operator id. An empty operatorId would therefore not open the gate.
            ctx.Audit(expectedNodeId ?? string.Empty, "Approved",
                $"Operator '{operatorId}' approved node '{expectedNodeId}'. {comment ?? string.Empty}".TrimEnd(), false, operatorId, operatorRole);
            _log.LogInformation("[Engine] Run {RunId} — operator '{Operator}' ({Role}) approved node '{NodeId}'", runId, operatorId, operatorRole, expectedNodeId);
            ctx.PendingApprovalNodeId = null;
        } else {
            ctx.Audit(expectedNodeId ?? string.Empty, "Armed",
                $"Operator '{operatorId}' armed node '{expectedNodeId}'. {comment ?? string.Empty}".TrimEnd(), false, operatorId, operatorRole);
            _log.LogInformation("[Engine] Run {RunId} — operator '{Operator}' ({Role}) armed node '{NodeId}'", runId, operatorId, operatorRole, expectedNodeId);
            // ArmedNodeIds is what the arm gate in ExecuteRemainingAsync checks.
            if (expectedNodeId is not null) ctx.ArmedNodeIds.Add(expectedNodeId);
            ctx.PendingArmNodeId = null;
        }

        // Clearing the deadline and the escalation flag ends the timeout for the wait that just
        // finished.
        ctx.State = WorkflowRunState.Running;
        ctx.ApprovalTimeoutAt = null;
        ctx.ApprovalTimeoutEscalated = false;

        // The job already loaded is updated directly, so no second lookup is needed.
        await PersistContextAsync(ctx, existingJob: job);
        return ctx;
    }

    /// <summary>
    /// Delivers a named event to a run in AwaitingEvent, matching the name without regard to case.
    /// On success the event becomes the waiting node's output, the run returns to Running and is
    /// persisted. ContinueAsync then carries on after that node.
    /// </summary>
    public async Task<ExecutionContext> ResumeWithEventAsync(string runId, string eventName, object? eventPayload, CancellationToken ct = default) {
        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson))
            throw new InvalidOperationException($"No persisted ExecutionContext found for run '{runId}'.");

        ExecutionContext ctx;
        try {
            ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? throw new InvalidOperationException("Deserialized context was null.");
        } catch (Exception ex) {
            throw new InvalidOperationException($"Failed to deserialize ExecutionContext for run '{runId}': {ex.Message}", ex);
        }

        AttachVariableStore(ctx);

        if (ctx.State != WorkflowRunState.AwaitingEvent)
            throw new InvalidOperationException($"Run '{runId}' is in state '{ctx.State}'. ResumeWithEventAsync requires AwaitingEvent.");
        if (!string.Equals(ctx.PendingEventName, eventName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Run '{runId}' is waiting for event '{ctx.PendingEventName}', not '{eventName}'.");

        var waitNodeId = ctx.PendingEventNodeId ?? string.Empty;
        // The output holds the event name, the payload and an ISO 8601 round-trip receipt time. If
        // no waiting node id was recorded, the output is stored under an empty key.
        ctx.NodeOutputs[waitNodeId] = new { eventName, payload = eventPayload, receivedAt = DateTime.UtcNow.ToString("O") };
        ctx.PendingEventNodeId = null;
        ctx.PendingEventName = null;
        ctx.State = WorkflowRunState.Running;
        ctx.Audit(waitNodeId, "EventReceived", $"Event '{eventName}' received. Resuming execution.");
        _log.LogInformation("[Engine] Run {RunId} — event '{Event}' received, resuming from node '{NodeId}'", runId, eventName, waitNodeId);

        await PersistContextAsync(ctx, existingJob: job);
        return ctx;
    }

    // ── Persistence ───────────────────────────────────────────────────────────

    private async Task PersistContextAsync(ExecutionContext ctx, Job? existingJob = null, JobState? stateOverride = null) {
        var json = JsonSerializer.Serialize(ctx, new JsonSerializerOptions {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        var stepResults = BuildStepResultsJson(ctx);
        var auditLog = JsonSerializer.Serialize(ctx.AuditLog, new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        if (existingJob is not null) {
            ApplyContextToJob(existingJob, ctx, json, stepResults, auditLog, stateOverride);
            await _jobs.UpdateAsync(existingJob);
            return;
        }

        // Falls back to a lookup by job id, which for jobs created in this class equals the run
        // id.
        var job = await _jobs.GetByRunIdAsync(ctx.RunId)
                  ?? await _jobs.GetAsync(ctx.RunId);
        if (job is not null) {
            ApplyContextToJob(job, ctx, json, stepResults, auditLog, stateOverride);
            await _jobs.UpdateAsync(job);
            return;
        }

        await _jobs.CreateAsync(new Job {
            JobId = ctx.RunId,
            WorkflowId = ctx.WorkflowId,
            WorkflowName = ctx.WorkflowName,
            WorkflowVersion = ctx.WorkflowVersion,
            State = stateOverride ?? MapRunState(ctx.State),
            TriggerPayload = JsonSerializer.Serialize(ctx.TriggerPayload),
            StepResults = stepResults,
            AuditLog = auditLog,
            AttemptNumber = ctx.AttemptNumber,
            IdempotencyKey = IsTerminalJobState(stateOverride ?? MapRunState(ctx.State)) ? null : ctx.IdempotencyKey,
            PendingApprovalNodeId = ctx.PendingApprovalNodeId,
            PendingArmNodeId = ctx.PendingArmNodeId,
            ErrorMessage = ctx.ErrorMessage,
            ExecutionContextJson = json,
            StartedAt = ctx.StartedAt,
            CompletedAt = ctx.CompletedAt
        });
    }

    /// <summary>
    /// Builds the step result list only from the audit log, one entry per audit record whose action
    /// maps to a status, so a node can appear more than once. Example: with MaxAttempts 2, a step
    /// that fails, is retried, fails again and is dead-lettered gives three Failed entries.
    /// Durations are not tracked and are written as 0.
    /// </summary>
    private static string BuildStepResultsJson(ExecutionContext ctx) {
        var nodeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Display names come from StepStarted entries, whose detail is the step title. The last
        // entry per node wins, and the lookup ignores case.
        foreach (var a in ctx.AuditLog.Where(e => e.Action == "StepStarted" && !string.IsNullOrWhiteSpace(e.Detail)))
            nodeNames[a.NodeId] = a.Detail;

        var steps = new List<object>();
        foreach (var a in ctx.AuditLog) {
            var status = a.Action switch {
                "StepSucceeded"          => "Succeeded",
                "Failed"                 => "Failed",
                "Blocked"                => "Blocked",
                "DeadLettered"           => "Failed",
                "PreconditionFailed"     => "Failed",
                "ExecutorMissing"        => "Failed",
                "DeviceUnhealthyBlocked" => "Blocked",
                "Skipped"                => "Skipped",
                _ => null
            };
            // Engine-level entries and entries without a node id are left out.
            if (status is null || a.NodeId is "engine" or "") continue;
            object? output = null;
            // A succeeded step reports its stored node output. The audit detail is used only when
            // no output was stored.
            if (status == "Succeeded" && ctx.NodeOutputs.TryGetValue(a.NodeId, out var outVal))
                output = outVal;
            else if (!a.IsError && !string.IsNullOrEmpty(a.Detail) && status == "Succeeded")
                output = a.Detail;
            steps.Add(new {
                nodeId = a.NodeId,
                nodeName = nodeNames.TryGetValue(a.NodeId, out var name) ? name : a.NodeId,
                status,
                output,
                error = a.IsError ? a.Detail : null,
                durationMs = 0L
            });
        }
        return JsonSerializer.Serialize(steps, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    /// <summary>
    /// Terminal states are the ones that release an idempotency key when a job is written.
    /// </summary>
    private static bool IsTerminalJobState(JobState state) =>
        state is JobState.Completed or JobState.Faulted or JobState.Cancelled or JobState.DeadLettered;

    /// <summary>
    /// Any run state not listed maps to Faulted.
    /// </summary>
    private static JobState MapRunState(WorkflowRunState s) => s switch {
        WorkflowRunState.Pending          => JobState.Created,
        WorkflowRunState.Running          => JobState.Running,
        WorkflowRunState.AwaitingApproval => JobState.AwaitingApproval,
        WorkflowRunState.AwaitingArm      => JobState.AwaitingArm,
        WorkflowRunState.AwaitingEvent    => JobState.AwaitingEvent,
        WorkflowRunState.Completed        => JobState.Completed,
        WorkflowRunState.Faulted          => JobState.Faulted,
        WorkflowRunState.Cancelled        => JobState.Cancelled,
        WorkflowRunState.DeadLettered     => JobState.DeadLettered,
        _                                 => JobState.Faulted
    };

    /// <summary>
    /// There is no deadline when the timeout mode is None or the seconds are zero or negative.
    /// Example: a 300-second timeout set at 10:00:00 UTC gives 10:05:00 UTC.
    /// </summary>
    private static DateTime? ComputeTimeoutDeadline(ApprovalTimeoutPolicy p) =>
        p.Mode != ApprovalTimeoutMode.None && p.TimeoutSeconds > 0
            ? DateTime.UtcNow.AddSeconds(p.TimeoutSeconds)
            : null;

    /// <summary>
    /// A node is skipped only when every input is blocked. An input is blocked when its source node
    /// is blocked, or when the connection leaves through a handle its source marked as not taken.
    /// Example: a node fed by blocked A and healthy B still runs. Root nodes with no inputs never
    /// count as blocked.
    /// </summary>
    private static bool IsDownstreamOfBlocked(NodeInstance node, ExecutionContext ctx) {
        if (node.Inputs.Count == 0) return false;
        return node.Inputs.All(c =>
            ctx.BlockedNodeIds.Contains(c.SourceNodeId) ||
            (c.SourceHandle is not null &&
             ctx.BlockedBranchHandles.TryGetValue(c.SourceNodeId, out var blocked) &&
             blocked.Contains(c.SourceHandle)));
    }

    /// <summary>
    /// Approval is read from the audit log, so it survives persistence as long as the log does.
    /// </summary>
    private static bool IsApproved(NodeInstance node, ExecutionContext ctx) =>
        ctx.AuditLog.Any(e => e.NodeId == node.NodeId && e.Action == "Approved" && !string.IsNullOrEmpty(e.OperatorId));

    /// <summary>
    /// Preconditions are names of variables that must exist; their values are not inspected. The
    /// first missing name produces the error text, and null means that all are present.
    /// </summary>
    private static string? EvaluatePreconditions(CapabilityContract contract, NodeInstance node, ExecutionContext ctx) {
        foreach (var pre in contract.Preconditions)
            if (!ctx.Variables.ContainsKey(pre)) return $"Precondition '{pre}' not satisfied.";
        return null;
    }

    /// <summary>
    /// Runs an observability node in the background. If there is no executor, nothing happens. Any
    /// exception, including cancellation, is recorded as an audit error rather than thrown. The
    /// outcome's status is not examined; only its output text is audited.
    /// </summary>
    private async Task ExecuteSafeAsync(NodeInstance node, NodeDefinition def, ExecutionContext ctx, CancellationToken ct) {
        try {
            var executor = _executors.Resolve(node.NodeType);
            if (executor is null) return;
            var device = node.DeviceInstanceId is not null ? _devices.Get(node.DeviceInstanceId) : null;
            device ??= DeviceInstance.Unbound;
            var outcome = await executor.ExecuteAsync(node, device, ctx, ct);
            ctx.Audit(node.NodeId, "ObservabilityStep", outcome.Output?.ToString() ?? string.Empty);
        } catch (Exception ex) { ctx.Audit(node.NodeId, "ObservabilityStepError", ex.Message, isError: true); }
    }

    /// <summary>
    /// Counts failures per node in ctx.Variables under a reserved key, so the count is persisted
    /// with the context and appears in dead-letter payloads. With MaxAttempts 3 the node runs at
    /// most three times: failures one and two return true, and the third reaches attempt 3 and
    /// returns false. A MaxAttempts below 1 is treated as 1, meaning no retry, and dry runs never
    /// retry.
    /// </summary>
    private async Task<bool> TryRetryStepFailureAsync(ExecutionContext ctx, NodeInstance node, ExecutionPolicy policy, string error, CancellationToken ct) {
        var maxAttempts = Math.Max(1, policy.Retry.MaxAttempts);
        var attemptKey = "__step_retry_" + node.NodeId;
        var attempt = 0;
        // Parsing the value's text instead of casting accepts the count whether it is still a
        // boxed int or came back from JSON in another form.
        if (ctx.Variables.TryGetValue(attemptKey, out var attemptVal) && int.TryParse(attemptVal?.ToString(), out var a)) attempt = a;
        attempt++;
        ctx.Variables[attemptKey] = attempt;
        if (attempt >= maxAttempts || ctx.ExecutionMode == ExecutionMode.DryRun) return false;
        var delayMs = ComputeRetryDelayMs(policy.Retry, attempt);
        // Cancellation during the delay throws out of the step loop.
        if (delayMs > 0) await Task.Delay(delayMs, ct);
        ctx.Audit(node.NodeId, "StepRetry", $"Retrying step (attempt {attempt + 1}/{maxAttempts}) after failure: {error}");
        _log.LogWarning("[Engine] Run {RunId} retrying node '{NodeId}' — attempt {Next}/{Max}: {Error}",
            ctx.RunId, node.NodeId, attempt + 1, maxAttempts, error);
        // Persisted as RetryScheduled while ctx.State stays Running; the loop then re-runs the
        // node straight away.
        await PersistContextAsync(ctx, stateOverride: JobState.RetryScheduled);
        return true;
    }

    /// <summary>
    /// Ends the run as DeadLettered at the given node and increments AttemptNumber. Outside dry
    /// runs an entry is pushed to the dead-letter store. A failed push is only logged, so the
    /// context is still audited, persisted and reported as unsuccessful. DeadLettered is terminal,
    /// so persisting clears the idempotency key.
    /// </summary>
    private async Task<ExecutionContext> DeadLetterAsync(ExecutionContext ctx, NodeInstance node, string error, CancellationToken ct) {
        ctx.State = WorkflowRunState.DeadLettered;
        ctx.ErrorMessage = error;
        ctx.CompletedAt = DateTime.UtcNow;
        ctx.CurrentNodeId = node.NodeId;
        ctx.AttemptNumber++;
        if (ctx.ExecutionMode != ExecutionMode.DryRun) {
            try {
                await _jobs.PushDeadLetterAsync(new DeadLetterEntry {
                    JobId = ctx.RunId, WorkflowId = ctx.WorkflowId, StepId = node.NodeId,
                    StepType = node.NodeType, Payload = BuildDlqPayload(ctx, node),
                    ErrorMessage = error, AttemptNumber = ctx.AttemptNumber, CreatedAt = DateTime.UtcNow
                });
            } catch (Exception ex) {
                _log.LogError(ex, "[Engine] Run {RunId} failed to push DLQ entry for node '{NodeId}'", ctx.RunId, node.NodeId);
            }
        }
        ctx.Audit(node.NodeId, "DeadLettered", error, isError: true);
        _log.LogError("[Engine] Run {RunId} dead-lettered at node '{NodeId}': {Error}", ctx.RunId, node.NodeId, error);

        await PersistContextAsync(ctx);
        await _notifier.WorkflowCompletedAsync(ctx.RunId, ctx.WorkflowName, false, error);
        return ctx;
    }

    /// <summary>
    /// The payload carries what a re-submission needs: the original trigger payload, the failing
    /// node's identity and the variables at the time of failure. It also includes a fixed replay
    /// note.
    /// </summary>
    private static string BuildDlqPayload(ExecutionContext ctx, NodeInstance node) =>
        JsonSerializer.Serialize(new {
            originalTriggerPayload = ctx.TriggerPayload,
            failedNodeId = node.NodeId, failedNodeType = node.NodeType,
            failedNodeLabel = node.Label, variables = ctx.Variables,
            replayNote = "Use POST /api/workflows/{workflowId}/dlq/{dlqId}/replay to re-submit triggerPayload."
        }, new JsonSerializerOptions { WriteIndented = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

    /// <summary>
    /// Delay in milliseconds for a given attempt number. With BaseDelaySeconds 2 and exponential
    /// backoff, attempt 1 gives 2 s, attempt 2 gives 4 s and attempt 3 gives 8 s, each capped at
    /// MaxDelaySeconds. Without backoff every attempt waits the base delay, and a base of zero or
    /// less means no delay.
    /// </summary>
    private static int ComputeRetryDelayMs(RetryPolicy retry, int attempt) {
        if (retry.BaseDelaySeconds <= 0) return 0;
        var delaySec = retry.ExponentialBackoff
            ? retry.BaseDelaySeconds * Math.Pow(2, attempt - 1)
            : retry.BaseDelaySeconds;
        // Clamping to int.MaxValue before the cast keeps a very large doubled delay from
        // overflowing the millisecond count.
        return (int)Math.Min(Math.Min(delaySec, retry.MaxDelaySeconds) * 1000, int.MaxValue);
    }

    /// <summary>
    /// Topological sort by in-degree: nodes with no incoming edges start the queue, and a node is
    /// enqueued once all its incoming edges have been consumed. Example: edges A→B, A→C and B→C
    /// give in-degrees A0, B1, C2 and the order A, B, C. Nodes on a cycle, and everything after
    /// them, never reach zero and are left out, so the loop never runs them. Edges whose target is
    /// not a node add to no in-degree.
    /// </summary>
    private static List<string> BuildExecutionOrder(WorkflowDefinition workflow) {
        var adj = workflow.Edges.GroupBy(e => e.Source).ToDictionary(g => g.Key, g => g.Select(e => e.Target).ToList());
        var inDegree = workflow.Nodes.ToDictionary(n => n.NodeId, _ => 0);
        foreach (var edge in workflow.Edges)
            if (inDegree.ContainsKey(edge.Target)) inDegree[edge.Target]++;
        var queue = new Queue<string>(inDegree.Where(k => k.Value == 0).Select(k => k.Key));
        var result = new List<string>();
        while (queue.Count > 0) {
            var current = queue.Dequeue();
            result.Add(current);
            if (adj.TryGetValue(current, out var children))
                foreach (var child in children) { inDegree[child]--; if (inDegree[child] == 0) queue.Enqueue(child); }
        }
        return result;
    }

    /// <summary>
    /// Each edge is recorded twice, as an output of its source and as an input of its target, with
    /// the source handle kept on both. A side whose node id is unknown is skipped.
    /// IsDownstreamOfBlocked reads the Inputs built here.
    /// </summary>
    private static void WireConnections(List<NodeInstance> nodes, List<WorkflowEdge> edges) {
        var nodeById = nodes.ToDictionary(n => n.NodeId);
        foreach (var edge in edges) {
            if (nodeById.TryGetValue(edge.Source, out var src))
                src.Outputs.Add(new NodeConnection { SourceNodeId = edge.Source, TargetNodeId = edge.Target, SourceHandle = edge.SourceHandle });
            if (nodeById.TryGetValue(edge.Target, out var tgt))
                tgt.Inputs.Add(new NodeConnection { SourceNodeId = edge.Source, TargetNodeId = edge.Target, SourceHandle = edge.SourceHandle });
        }
    }

    /// <summary>
    /// Reads id, type, label and device id from the element, then lets values under 'data' override
    /// them. A null type or label in 'data' keeps the earlier value, but a null deviceInstanceId
    /// there clears it.
    /// </summary>
    private static NodeInstance ParseNode(JsonElement el) {
        var node = new NodeInstance {
            NodeId = el.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
            NodeType = el.TryGetProperty("type", out var typ) ? typ.GetString() ?? string.Empty : string.Empty,
            Label = el.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? string.Empty : string.Empty,
            DeviceInstanceId = el.TryGetProperty("deviceInstanceId", out var did) ? did.GetString() : null
        };
        if (el.TryGetProperty("data", out var data)) {
            node.NodeType = data.TryGetProperty("nodeType", out var dt) ? dt.GetString() ?? node.NodeType : node.NodeType;
            node.Label = data.TryGetProperty("label", out var dl) ? dl.GetString() ?? node.Label : node.Label;
            node.DeviceInstanceId = data.TryGetProperty("deviceInstanceId", out var ddid) ? ddid.GetString() : node.DeviceInstanceId;
            // Settings are stored as strings: string values as their text, anything else as raw
            // JSON. Example: a count of 3 is stored as "3", and a nested object is stored as its
            // JSON text.
            if (data.TryGetProperty("settings", out var stg) && stg.ValueKind == JsonValueKind.Object)
                foreach (var prop in stg.EnumerateObject())
                    node.Settings[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString()! : prop.Value.GetRawText();
        }
        // Missing coordinates default to 0, and a non-numeric value makes GetDouble throw.
        if (el.TryGetProperty("position", out var pos))
            node.Position = new NodeCanvasPosition {
                X = pos.TryGetProperty("x", out var px) ? px.GetDouble() : 0,
                Y = pos.TryGetProperty("y", out var py) ? py.GetDouble() : 0
            };
        return node;
    }

    /// <summary>
    /// A missing id, source or target becomes an empty string, and handles stay null when absent.
    /// </summary>
    private static WorkflowEdge ParseEdge(JsonElement el) => new() {
        Id = el.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
        Source = el.TryGetProperty("source", out var src) ? src.GetString() ?? string.Empty : string.Empty,
        Target = el.TryGetProperty("target", out var tgt) ? tgt.GetString() ?? string.Empty : string.Empty,
        SourceHandle = el.TryGetProperty("sourceHandle", out var sh) ? sh.GetString() : null,
        TargetHandle = el.TryGetProperty("targetHandle", out var th) ? th.GetString() : null
    };

    /// <summary>
    /// Copies the serialized context and the derived fields onto an existing job. JobId, WorkflowId
    /// and TriggerPayload keep the values they had when the job was created.
    /// </summary>
    private static void ApplyContextToJob(Job j, ExecutionContext ctx, string json,
        string stepResults, string auditLog, JobState? stateOverride) {
        j.ExecutionContextJson = json; j.StepResults = stepResults; j.AuditLog = auditLog;
        j.WorkflowName = ctx.WorkflowName; j.WorkflowVersion = ctx.WorkflowVersion;
        j.State = stateOverride ?? MapRunState(ctx.State);
        j.PendingApprovalNodeId = ctx.PendingApprovalNodeId;
        j.PendingArmNodeId = ctx.PendingArmNodeId;
        j.ErrorMessage = ctx.ErrorMessage; j.AttemptNumber = ctx.AttemptNumber;
        j.StartedAt = ctx.StartedAt; j.CompletedAt = ctx.CompletedAt;
        // Release idempotency key on any terminal state so the key can be reused for new runs.
        if (IsTerminalJobState(j.State)) j.IdempotencyKey = null;
    }
}
