/*
 * Runs saved or ad-hoc workflow graphs through the execution engine and drives the later steps of
 * a run: approval, arming, cancellation and dead-letter replay. Saved-workflow paths share one
 * sequence. They load the record from the repository, require it to be Active, decrypt its graph
 * through the secret service and parse it with the engine. They copy the record's id, name and
 * version onto the parsed definition, then run or continue it under an ExecutionPolicy. Approve
 * and arm form a two-step gate: each reads the persisted ExecutionContext JSON from the job store
 * and checks its state before resuming, and arm refuses the operator who last approved the same
 * node. Results and failures are returned as ServiceResult values, and the static CtxOpts options
 * are used for every context and policy (de)serialisation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Api.Services.Workflows;

/// <summary>
/// Orchestrates workflow executions: retrieve a saved workflow, parse and
/// execute the graph, record audit events, and handle human approval gates.
/// Does NOT know about HTTP — receives pre-validated identity fields from controllers.
/// </summary>
public sealed class WorkflowRunService
{
    /// <summary>
    /// Every field is readonly and there is no other instance state, so each call works only from
    /// what the repository, job store and engine return.
    /// </summary>
    private readonly IWorkflowRepository        _repo;
    private readonly IWorkflowSecretService     _secrets;
    private readonly IExecutionEngine           _engine;
    private readonly INodeRegistry              _registry;
    private readonly IJobStore                  _jobStore;
    private readonly IExecutionNotifier         _notifier;
    private readonly SqliteAuditLog             _auditLog;
    private readonly ILogger<WorkflowRunService> _log;

    /// <summary>
    /// Each dependency is stored exactly as passed; no null checks are made here.
    /// </summary>
    public WorkflowRunService(
        IWorkflowRepository      repo,
        IWorkflowSecretService   secrets,
        IExecutionEngine         engine,
        INodeRegistry            registry,
        IJobStore                jobs,
        IExecutionNotifier       notifier,
        SqliteAuditLog           auditLog,
        ILogger<WorkflowRunService> log)
    {
        _repo     = repo;
        _secrets  = secrets;
        _engine   = engine;
        _registry = registry;
        _jobStore = jobs;
        _notifier = notifier;
        _auditLog = auditLog;
        _log      = log;
    }

    // ── Run ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs a saved workflow by id. Optional <paramref name="runtimeParams"/> are handed
    /// to the engine as the trigger payload of the run.
    /// </summary>
    public async Task<ServiceResult> RunAsync(
        int workflowId, Dictionary<string, object>? runtimeParams,
        bool dryRun, string userId, string userRole,
        CancellationToken ct)
    {
        // The lookup comes first, so an unknown id gives NotFound before any lifecycle or graph
        // work.
        var saved = await _repo.GetByIdAsync(workflowId);
        if (saved is null)
            return ServiceResult.NotFound($"Workflow {workflowId} not found.");

        // Only Active workflows may run; any other state returns a Conflict whose body also
        // carries the state name as a separate field for the caller.
        if (saved.LifecycleState != LifecycleState.Active)
            return ServiceResult.Conflict(new
            {
                error          = $"Workflow '{saved.Name}' cannot execute in state '{saved.LifecycleState}'. Activate the workflow first.",
                lifecycleState = saved.LifecycleState.ToString(),
            });

        Dalsavik.Core.Connectors.WorkflowDefinition def;
        try
        {
            // Secrets are decrypted before parsing, so a parse error message may be built from
            // decrypted graph text; it is only logged.
            def = _engine.ParseWorkflow(_secrets.DecryptSecrets(saved.GraphJson));
        }
        catch (Exception ex)
        {
            // Exception details go only to the log; the caller receives a fixed message with no
            // parser text.
            _log.LogWarning(ex, "Workflow {Id}: graph parse error", workflowId);
            return ServiceResult.BadRequest("Graph parse error.");
        }

        // Id, name and version from the saved record overwrite whatever the parsed graph carried,
        // so the run is attributed to this record.
        def.WorkflowId = workflowId;
        def.Name       = saved.Name;
        def.Version    = saved.Version;

        // For example, dryRun=true with userId "u42" runs in DryRun mode owned by "u42" in
        // workspace "u42-workspace"; a blank user id gives a null workspace id. runtimeParams may
        // be null.
        var ctx = await _engine.RunAsync(def, runtimeParams,
            policy: new ExecutionPolicy
            {
                Mode             = dryRun ? ExecutionMode.DryRun : ExecutionMode.Real,
                OwnerUserId      = userId,
                OwnerWorkspaceId = string.IsNullOrWhiteSpace(userId) ? null : $"{userId}-workspace",
            },
            ct: ct);

        // Logged after the engine returns, so State is whatever state the engine handed back for
        // this run.
        _log.LogInformation(
            "[Workflow] Run triggered for workflow #{Id} '{Name}' by {User} — RunId={RunId} State={State}",
            workflowId, saved.Name, userId, ctx.RunId, ctx.State);

        // Detail is "RunId=" plus the run id, with " [DRY-RUN]" appended for dry runs, e.g.
        // "RunId=abc [DRY-RUN]".
        _auditLog.TryRecord(new AuditEvent
        {
            Action       = "WorkflowRun",
            UserId       = userId,
            UserRole     = userRole,
            ResourceType = "Workflow",
            ResourceId   = workflowId.ToString(),
            Detail       = "RunId=" + ctx.RunId + (dryRun ? " [DRY-RUN]" : string.Empty),
        });

        // The whole execution context is returned, not a trimmed projection.
        return ServiceResult.Ok(ctx);
    }

    /// <summary>
    /// Runs an ad-hoc workflow without persisting it. Useful for testing a graph
    /// on the designer canvas before saving.
    /// </summary>
    public async Task<ServiceResult> RunAdhocAsync(
        string name, string graphJson, bool dryRun, string userId, string userRole,
        CancellationToken ct)
    {
        // Whitespace-only graphs are rejected before parsing.
        if (string.IsNullOrWhiteSpace(graphJson))
            return ServiceResult.BadRequest("GraphJson is required.");

        // Unlike the saved path, no secret decryption is applied, so the graph is parsed exactly
        // as submitted.
        Dalsavik.Core.Connectors.WorkflowDefinition def;
        try
        {
            def = _engine.ParseWorkflow(graphJson);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Adhoc workflow: graph parse error");
            // Here the parser's exception message is appended to the response text.
            return ServiceResult.BadRequest("Graph parse error: " + ex.Message);
        }

        // Only the name is set; WorkflowId and Version keep whatever the parse produced, and the
        // run receives no trigger payload (null).
        def.Name = name;
        var ctx = await _engine.RunAsync(def, null, policy: new ExecutionPolicy
        {
            Mode             = dryRun ? ExecutionMode.DryRun : ExecutionMode.Real,
            OwnerUserId      = userId,
            OwnerWorkspaceId = string.IsNullOrWhiteSpace(userId) ? null : $"{userId}-workspace",
        }, ct: ct);

        // ResourceId "adhoc" and the " (adhoc)" suffix set these entries apart from saved runs,
        // which record the numeric workflow id.
        _auditLog.TryRecord(new AuditEvent
        {
            Action       = "WorkflowRun",
            UserId       = userId,
            UserRole     = userRole,
            ResourceType = "Workflow",
            ResourceId   = "adhoc",
            Detail       = "RunId=" + ctx.RunId + (dryRun ? " [DRY-RUN]" : string.Empty) + " (adhoc)",
        });

        return ServiceResult.Ok(ctx);
    }

    // ── Approve ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Approves a node in a suspended (AwaitingApproval) workflow run, then either
    /// continues automatically (node does not require arming) or holds for Arm (node requires arming).
    /// </summary>
    public async Task<ServiceResult> ApproveRunAsync(
        int workflowId, string runId,
        string operatorId, string operatorRole, string? comment,
        CancellationToken ct)
    {
        // A blank operator id is refused before any lookup, so every approval is attributed to a
        // named operator.
        if (string.IsNullOrWhiteSpace(operatorId))
            return ServiceResult.BadRequest(new { error = "OperatorId is required for approval. Auto-approval is forbidden." });

        var wf = await _repo.GetByIdAsync(workflowId);
        if (wf is null)
            return ServiceResult.NotFound(new { error = $"Workflow {workflowId} not found." });

        if (wf.LifecycleState != LifecycleState.Active)
            return ServiceResult.Conflict(new
            {
                error          = $"Workflow '{wf.Name}' is not Active (current state: {wf.LifecycleState}).",
                lifecycleState = wf.LifecycleState.ToString(),
            });

        // The run is found by run id. A job with no stored context counts as missing, because
        // there is no suspended state to resume.
        var job = await _jobStore.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson))
            return ServiceResult.NotFound(new { error = $"No suspended run '{runId}' found for workflow {workflowId}." });

        // A run owned by a different workflow gets the same NotFound status as a missing run.
        if (job.WorkflowId != workflowId)
            return ServiceResult.NotFound(new { error = $"Run '{runId}' does not belong to workflow {workflowId}." });

        // Deserialize and validate context state before any mutation
        ExecutionContext ctxPreview;
        // These are declared outside the try because they are assigned later, after the context
        // has been read.
        Dalsavik.Core.Connectors.NodeInstance? nodeInstance;
        Dalsavik.Core.Connectors.NodeDefinition? def_node;
        try
        {
            // CtxOpts matches JSON property names case-insensitively. A literal JSON null is
            // turned into InvalidOperationException so it takes the same 500 path as malformed
            // JSON.
            ctxPreview = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, CtxOpts)
                ?? throw new InvalidOperationException("Null context.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Workflow {Id}: failed to read run context for approve, RunId={RunId}",
                workflowId, runId);
            return ServiceResult.Error(500, new { error = "Failed to read run context: " + ex.Message });
        }

        // All checks on the deserialised preview happen before ResumeAsync, so a rejected request
        // leaves the persisted run untouched.
        if (ctxPreview.State != WorkflowRunState.AwaitingApproval)
            return ServiceResult.Conflict(new
            {
                error = $"Run '{runId}' is in state '{ctxPreview.State}'. Approval is only valid for AwaitingApproval runs.",
                state = ctxPreview.State.ToString(),
            });

        // A run in AwaitingApproval with no pending node id is treated as a conflict rather than
        // guessed at.
        if (string.IsNullOrEmpty(ctxPreview.PendingApprovalNodeId))
            return ServiceResult.Conflict(new { error = $"Run '{runId}' has no pending approval node." });

        var nodeId = ctxPreview.PendingApprovalNodeId;

        // Only entries for this node with Action "Approved" and a non-empty OperatorId count.
        // Unattributed entries are ignored, so they never block a real approval.
        var alreadyApproved = ctxPreview.AuditLog.Any(e =>
            e.NodeId == nodeId && e.Action == "Approved" && !string.IsNullOrEmpty(e.OperatorId));
        if (alreadyApproved)
            return ServiceResult.Conflict(new { error = $"Node '{nodeId}' has already been approved for run '{runId}'." });

        // Resolve whether the approved node still requires a separate arm step.
        var graphJson = _secrets.DecryptSecrets(wf.GraphJson);
        // The node is looked up in the current saved graph, not the graph the run started with. If
        // the node is no longer present or its type is unregistered, requiresArm is false.
        nodeInstance  = _engine.ParseWorkflow(graphJson).Nodes.FirstOrDefault(n => n.NodeId == nodeId);
        // The registry is queried by the node's type. A null instance skips the lookup, leaving
        // def_node null and requiresArm false.
        def_node      = nodeInstance != null ? _registry.Get(nodeInstance.NodeType) : null;
        // When true, continuing stops again at the node's arm gate, so the run waits for ArmRunAsync.
        bool requiresArm = def_node?.RequiresArming ?? false;

        // The order is resume, notify, audit, then re-parse and continue. An
        // InvalidOperationException from any of these skips the remaining steps and becomes a 400
        // carrying its message.
        try
        {
            // ResumeAsync records the approval; ContinueAsync below stops at AwaitingArm if the node has RequiresArming=true.
            await _engine.ResumeAsync(runId, nodeId, operatorId, comment, operatorRole, ct);

            // Notify SignalR clients that this step was approved.
            await _notifier.StepApprovedAsync(runId, nodeId, operatorId, requiresArm);

            _auditLog.TryRecord(new AuditEvent
            {
                Action       = "WorkflowApprove",
                UserId       = operatorId,
                UserRole     = operatorRole,
                ResourceType = "Run",
                ResourceId   = runId,
                Detail       = $"WorkflowId={workflowId} NodeId={nodeId} requiresArm={requiresArm}",
            });

            // The graph is decrypted and parsed again for continuation, separately from the parse
            // used above to find requiresArm.
            Dalsavik.Core.Connectors.WorkflowDefinition defContinue;
            try
            {
                defContinue = _engine.ParseWorkflow(_secrets.DecryptSecrets(wf.GraphJson));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Workflow {Id}: graph parse error on continue after approve, RunId={RunId}",
                    workflowId, runId);
                // At this point ResumeAsync, the notification and the audit entry have already
                // run, so this 400 returns after the approval has been recorded but before
                // ContinueAsync.
                return ServiceResult.BadRequest(new { error = "Graph parse error on continue." });
            }

            defContinue.WorkflowId = workflowId;
            defContinue.Name       = wf.Name;
            defContinue.Version    = wf.Version;

            // ContinueAsync is given the run id and this definition. The returned context is the
            // state after the engine stops again or finishes.
            var after = await _engine.ContinueAsync(defContinue, runId, ct);

            // Both pending fields are returned, so the client can tell whether the run now waits
            // for an arm (pendingArmNodeId) or for another approval.
            return ServiceResult.Ok(new
            {
                runId                 = after.RunId,
                state                 = after.State.ToString(),
                pendingApprovalNodeId = after.PendingApprovalNodeId,
                pendingArmNodeId      = after.PendingArmNodeId,
                approvedNodeId        = nodeId,
                requiresArm,
                auditLog              = after.AuditLog,
            });
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex, "Workflow {Id}: approve failed for RunId={RunId}", workflowId, runId);
            return ServiceResult.BadRequest(new { error = ex.Message });
        }
    }

    // ── Arm ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Arms a suspended workflow run (both-person rule: operatorId must differ from approver)
    /// and immediately resumes execution past the arm gate.
    /// </summary>
    public async Task<ServiceResult> ArmRunAsync(
        int workflowId, string runId,
        string operatorId, string operatorRole, string? confirmationText,
        CancellationToken ct)
    {
        // Both values are checked before any lookup. The confirmation text is later passed to
        // ResumeAsync in the comment position.
        if (string.IsNullOrWhiteSpace(operatorId))
            return ServiceResult.BadRequest(new { error = "OperatorId is required for arm." });
        if (string.IsNullOrWhiteSpace(confirmationText))
            return ServiceResult.BadRequest(new { error = "ConfirmationText is required for arm." });

        var wfArm = await _repo.GetByIdAsync(workflowId);
        if (wfArm is null)
            return ServiceResult.NotFound(new { error = $"Workflow {workflowId} not found." });

        if (wfArm.LifecycleState != LifecycleState.Active)
            return ServiceResult.Conflict(new
            {
                error          = $"Workflow '{wfArm.Name}' is not Active (current state: {wfArm.LifecycleState}).",
                lifecycleState = wfArm.LifecycleState.ToString(),
            });

        // The same job lookup and ownership checks as approval apply: a missing context or a
        // foreign workflow id gives NotFound.
        var armJob = await _jobStore.GetByRunIdAsync(runId);
        if (armJob is null || string.IsNullOrEmpty(armJob.ExecutionContextJson))
            return ServiceResult.NotFound(new { error = $"No suspended run '{runId}' found for workflow {workflowId}." });

        if (armJob.WorkflowId != workflowId)
            return ServiceResult.NotFound(new { error = $"Run '{runId}' does not belong to workflow {workflowId}." });

        ExecutionContext ctxArm;
        try
        {
            // The context is deserialised with CtxOpts; a JSON null becomes
            // InvalidOperationException and is reported as a 500.
            ctxArm = JsonSerializer.Deserialize<ExecutionContext>(armJob.ExecutionContextJson, CtxOpts)
                ?? throw new InvalidOperationException("Null context.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Workflow {Id}: failed to read run context for arm, RunId={RunId}",
                workflowId, runId);
            return ServiceResult.Error(500, new { error = "Failed to read run context: " + ex.Message });
        }

        // Arm is only reachable after an approval whose continuation stopped at the arm gate; any
        // other state is a Conflict that names it.
        if (ctxArm.State != WorkflowRunState.AwaitingArm)
            return ServiceResult.Conflict(new
            {
                error = $"Run '{runId}' is in state '{ctxArm.State}'. Arm is only valid for AwaitingArm runs.",
                state = ctxArm.State.ToString(),
            });

        if (string.IsNullOrEmpty(ctxArm.PendingArmNodeId))
            return ServiceResult.Conflict(new { error = $"Run '{runId}' has no pending arm node." });

        var nodeId = ctxArm.PendingArmNodeId;

        // The duplicate guard reads the context's ArmedNodeIds set, not the audit log as approval
        // does.
        if (ctxArm.ArmedNodeIds.Contains(nodeId))
            return ServiceResult.Conflict(new { error = $"Node '{nodeId}' has already been armed for run '{runId}'." });

        // Both-person rule — operatorId must differ from the user who approved this node.
        var approveEntry = ctxArm.AuditLog.LastOrDefault(e =>
            e.NodeId == nodeId && e.Action == "Approved" && !string.IsNullOrEmpty(e.OperatorId));

        // The most recent attributed approval of this node is compared with ordinal,
        // case-sensitive string equality. For example, approved by "op1": arming as "op1" is
        // rejected, while "op2" or "OP1" proceeds. With no attributed approval entry, the check is
        // skipped.
        if (approveEntry is not null && approveEntry.OperatorId == operatorId)
        {
            _log.LogWarning(
                "[Workflow] Arm rejected for run {RunId}: same user '{Operator}' cannot approve and arm node '{NodeId}'.",
                runId, operatorId, nodeId);
            // The rejected attempt is audited with Outcome "Rejected" before the Conflict is
            // returned.
            _auditLog.TryRecord(new AuditEvent
            {
                Action       = "WorkflowArm",
                UserId       = operatorId,
                UserRole     = operatorRole,
                ResourceType = "Run",
                ResourceId   = runId,
                Outcome      = "Rejected",
                Detail       = $"Arm rejected: same user cannot approve and arm node '{nodeId}' (two-distinct-users requirement).",
            });
            return ServiceResult.Conflict(new
            {
                error      = $"ArmedRequired node '{nodeId}' was approved by '{operatorId}'. The same user cannot also arm it. A different operator must arm.",
                approvedBy = approveEntry.OperatorId,
            });
        }

        // Resume, notify, log and audit run in that order before continuation. An
        // InvalidOperationException at any step skips the rest and becomes a 400.
        try
        {
            // Mark AwaitingArm → Armed in the persisted context
            await _engine.ResumeAsync(runId, nodeId, operatorId, confirmationText, operatorRole, ct);

            // Notify SignalR clients that this step was armed.
            await _notifier.StepArmedAsync(runId, nodeId, operatorId);

            _log.LogInformation(
                "[Workflow] Run {RunId} armed — node '{NodeId}' by operator '{Operator}' ({Role})",
                runId, nodeId, operatorId, operatorRole);

            _auditLog.TryRecord(new AuditEvent
            {
                Action       = "WorkflowArm",
                UserId       = operatorId,
                UserRole     = operatorRole,
                ResourceType = "Run",
                ResourceId   = runId,
                Detail       = $"WorkflowId={workflowId} NodeId={nodeId}",
            });

            // Continue execution past the arm gate
            Dalsavik.Core.Connectors.WorkflowDefinition defArm;
            // The graph is parsed from the current saved record again, independent of the parse
            // done at approval time.
            try
            {
                defArm = _engine.ParseWorkflow(_secrets.DecryptSecrets(wfArm.GraphJson));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Workflow {Id}: graph parse error on continue after arm, RunId={RunId}",
                    workflowId, runId);
                // The arm has already been resumed, notified and audited when this 400 is
                // returned.
                return ServiceResult.BadRequest(new { error = "Graph parse error on continue." });
            }

            defArm.WorkflowId = workflowId;
            defArm.Name       = wfArm.Name;
            defArm.Version    = wfArm.Version;

            // Continuation runs past the arm gate and may stop at a later gate; the pending fields
            // in the response show where.
            var ctx2 = await _engine.ContinueAsync(defArm, runId, ct);

            // armedNodeId echoes the node taken from the context, not any node id supplied by the
            // caller.
            return ServiceResult.Ok(new
            {
                runId                 = ctx2.RunId,
                state                 = ctx2.State.ToString(),
                pendingApprovalNodeId = ctx2.PendingApprovalNodeId,
                pendingArmNodeId      = ctx2.PendingArmNodeId,
                armedNodeId           = nodeId,
                auditLog              = ctx2.AuditLog,
            });
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex, "Workflow {Id}: arm failed for RunId={RunId}", workflowId, runId);
            return ServiceResult.BadRequest(new { error = ex.Message });
        }
    }

    // ── Cancel ───────────────────────────────────────────────────────────────

    /// <summary>Cancels a queued, claimed, or active job and updates its execution context state.</summary>
    public async Task<ServiceResult> CancelJobAsync(int workflowId, string jobId)
    {
        // The job is fetched by its own id; workflowId is only compared afterwards, and a mismatch
        // reads as not found. No lifecycle check is made here.
        var job = await _jobStore.GetAsync(jobId);
        if (job is null || job.WorkflowId != workflowId)
            return ServiceResult.NotFound("Job not found.");

        // Only Queued, Claimed, Leased, Running and Suspended jobs can be cancelled. Any other
        // state, including an already Cancelled job, returns BadRequest.
        if (job.State is not (JobState.Queued or JobState.Claimed
            or JobState.Leased or JobState.Running or JobState.Suspended))
            return ServiceResult.BadRequest(
                $"Job is in state '{job.State}' and cannot be cancelled.");

        // These changes are in memory only until UpdateAsync below writes the job.
        job.State       = JobState.Cancelled;
        job.CompletedAt = DateTime.UtcNow;

        // Update context if available
        if (!string.IsNullOrEmpty(job.ExecutionContextJson))
        {
            try
            {
                // The stored context is brought in line with the job: state Cancelled, the same
                // CompletedAt, and an "engine" audit entry. It is then written back into the job.
                // CtxOpts' case-insensitivity affects reading only, so properties are written with
                // their declared names.
                var ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, CtxOpts);
                if (ctx is not null)
                {
                    ctx.State       = WorkflowRunState.Cancelled;
                    ctx.CompletedAt = job.CompletedAt;
                    ctx.Audit("engine", "Cancelled", "Run cancelled by operator via API.", false);
                    job.ExecutionContextJson = JsonSerializer.Serialize(ctx, CtxOpts);
                }
            }
            catch (Exception ex)
            {
                // The old context text is kept unchanged in this case, and the job is still
                // cancelled.
                _log.LogWarning(ex, "Job {JobId}: corrupt execution context JSON during cancel", jobId);
                // Context JSON is corrupt — cancel still applies
            }
        }

        // A single write persists both the job state and, if updated, the new context JSON.
        await _jobStore.UpdateAsync(job);
        return ServiceResult.Ok(job);
    }

    // ── DLQ Replay ───────────────────────────────────────────────────────────

    /// <summary>
    /// Re-executes the graph that produced a dead-letter entry using the trigger payload from that entry.
    /// </summary>
    public async Task<ServiceResult> ReplayDlqAsync(
        int workflowId, long dlqId, string userId, string userRole,
        CancellationToken ct)
    {
        // Replay follows the same lookup and Active check as RunAsync.
        var w = await _repo.GetByIdAsync(workflowId);
        if (w is null)
            return ServiceResult.NotFound($"Workflow {workflowId} not found.");

        if (w.LifecycleState != LifecycleState.Active)
            return ServiceResult.Conflict(new
            {
                error          = $"Workflow '{w.Name}' cannot execute in state '{w.LifecycleState}'. Activate the workflow first.",
                lifecycleState = w.LifecycleState.ToString(),
            });

        // Only the first 500 entries the store returns are searched, so an entry beyond that count
        // is reported as not found.
        var dlqEntries = await _jobStore.GetDeadLetterAsync(workflowId, 500);
        var entry      = dlqEntries.FirstOrDefault(e => e.Id == dlqId);
        if (entry is null)
            return ServiceResult.NotFound(
                $"DLQ entry {dlqId} not found for workflow {workflowId}.");

        // Extract trigger payload from stored job payload JSON
        object? triggerPayload = null;
        // Deserialize<object> yields a JsonElement, not a dictionary. "triggerPayload" is checked
        // first and wins if both keys are present. A root that is not an object, e.g. "[1,2]",
        // makes TryGetProperty throw, so that payload is replayed as its raw string.
        try
        {
            using var doc = JsonDocument.Parse(entry.Payload);
            // Payloads wrapped as {"triggerPayload": ...} or the engine's {"originalTriggerPayload": ...}
            // are unwrapped. Any other JSON is replayed whole, and non-JSON is passed on as the raw string.
            if (doc.RootElement.TryGetProperty("triggerPayload", out var tp) || doc.RootElement.TryGetProperty("originalTriggerPayload", out tp))
                triggerPayload = JsonSerializer.Deserialize<object>(tp.GetRawText());
            else
                triggerPayload = JsonSerializer.Deserialize<object>(entry.Payload);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DLQ replay {DlqId}: payload parse failed, using raw string", dlqId);
            triggerPayload = entry.Payload;
        }

        ExecutionPolicy policy;
        try
        {
            // The workflow's stored policy is the base, so the replay's mode and settings come
            // from it rather than from a dry-run flag. A blank value, JSON null or unreadable JSON
            // all fall back to a default ExecutionPolicy.
            policy = string.IsNullOrWhiteSpace(w.ExecutionPolicyJson)
                ? new ExecutionPolicy()
                : JsonSerializer.Deserialize<ExecutionPolicy>(w.ExecutionPolicyJson, CtxOpts)
                  ?? new ExecutionPolicy();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DLQ replay {DlqId}: corrupt execution policy, using defaults", dlqId);
            policy = new ExecutionPolicy();
        }

        Dalsavik.Core.Connectors.WorkflowDefinition def;
        try
        {
            // Decryption and parsing match RunAsync, so the replay uses the current saved graph.
            def = _engine.ParseWorkflow(_secrets.DecryptSecrets(w.GraphJson));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Workflow {Id}: graph parse error on DLQ replay", workflowId);
            return ServiceResult.BadRequest("Graph parse error.");
        }

        def.WorkflowId = workflowId;
        def.Name       = w.Name;
        def.Version    = w.Version;
        // Owner fields are overwritten after the stored policy is read, so the replay is always
        // owned by the requesting user; e.g. "u42" gives "u42-workspace".
        policy.OwnerUserId      = userId;
        policy.OwnerWorkspaceId = string.IsNullOrWhiteSpace(userId) ? null : $"{userId}-workspace";

        // The extracted payload is passed as the trigger payload of a new run; the audit detail
        // below records the resulting run id.
        var ctx = await _engine.RunAsync(def, triggerPayload, policy, ct: ct);

        _log.LogInformation(
            "[Workflow] DLQ replay for workflow #{Id} entry {DlqId} by {User} — RunId={RunId} State={State}",
            workflowId, dlqId, userId, ctx.RunId, ctx.State);

        _auditLog.TryRecord(new AuditEvent
        {
            Action       = "DlqReplay",
            UserId       = userId,
            UserRole     = userRole,
            ResourceType = "Workflow",
            ResourceId   = workflowId.ToString(),
            Detail       = $"DlqId={dlqId} NewRunId={ctx.RunId} State={ctx.State}",
        });

        // The engine's error message is returned with the new run id and state, so the caller can
        // see whether the replay failed again.
        return ServiceResult.Ok(new
        {
            dlqId,
            runId   = ctx.RunId,
            state   = ctx.State.ToString(),
            error   = ctx.ErrorMessage,
        });
    }

    // ── Shared ───────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions CtxOpts = new() { PropertyNameCaseInsensitive = true };
}
