/*
 * Operator actions on saved workflows and their runs: replaying a dead-letter entry as a new run,
 * cancelling a job, resuming a run at an approval or arm step, and switching a workflow active or
 * inactive. Each action loads the SavedWorkflow and/or Job and checks lifecycle and run state. It
 * then returns a CloudServiceResult (NotFound, Conflict, BadRequest or Ok) rather than throwing. A
 * run's state is kept on its Job as ExecutionContext JSON. Runs execute against a
 * WorkflowDefinition that BuildWorkflow parses from the decrypted graph. Approve and arm call
 * ResumeAsync and then ContinueAsync. The exception is an approved node that requires arming:
 * there the run stops until ArmRunAsync is called. Replay, approve and arm each record an audit
 * event.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Services.Audit;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Cloud.Services.Workflows;

/// <summary>
/// Cloud-side workflow run operations: DLQ replay, cancel, approve, arm, activate, deactivate.
/// </summary>
public sealed class CloudWorkflowRunService
{
    private readonly IWorkflowRepository _repo;
    private readonly IWorkflowSecretService _secrets;
    private readonly IExecutionEngine _engine;
    private readonly INodeRegistry _registry;
    private readonly IJobStore _jobs;
    private readonly IExecutionNotifier _notifier;
    private readonly EfCoreAuditLog _audit;
    private readonly ILogger<CloudWorkflowRunService> _log;

    /// <summary>
    /// Case-insensitive matching applies when reading contexts and policies; the same options are
    /// reused when the cancelled context is written back.
    /// </summary>
    private static readonly JsonSerializerOptions CtxOpts = new() { PropertyNameCaseInsensitive = true };

    public CloudWorkflowRunService(
        IWorkflowRepository repo,
        IWorkflowSecretService secrets,
        IExecutionEngine engine,
        INodeRegistry registry,
        IJobStore jobs,
        IExecutionNotifier notifier,
        EfCoreAuditLog audit,
        ILogger<CloudWorkflowRunService> log)
    {
        _repo = repo; _secrets = secrets; _engine = engine; _registry = registry;
        _jobs = jobs; _notifier = notifier; _audit = audit; _log = log;
    }

    public async Task<CloudServiceResult> ReplayDlqAsync(
        int workflowId, long dlqId, string userId, string operatorRole, CancellationToken ct)
    {
        SavedWorkflow? w = await _repo.GetByIdAsync(workflowId);
        if (w is null) return CloudServiceResult.NotFound(new { error = $"Workflow {workflowId} not found." });
        // Only Active workflows may replay; any other lifecycle state returns Conflict with the
        // current state.
        if (w.LifecycleState != LifecycleState.Active)
            return CloudServiceResult.Conflict(new { error = $"Workflow '{w.Name}' cannot execute in state '{w.LifecycleState}'.", state = w.LifecycleState.ToString() });

        // Only the first 500 entries the store returns are searched, so an id outside them is
        // reported as NotFound.
        IReadOnlyList<DeadLetterEntry> dlq = await _jobs.GetDeadLetterAsync(workflowId, 500);
        DeadLetterEntry? d = dlq.FirstOrDefault(e => e.Id == dlqId);
        if (d is null) return CloudServiceResult.NotFound(new { error = $"DLQ entry {dlqId} not found." });

        // Run input comes from the entry payload. If the payload is not valid JSON, the raw
        // payload string is used as input instead.
        object? input = null;
        try
        {
            using var doc = JsonDocument.Parse(d.Payload);
            // A triggerPayload property is preferred, then originalTriggerPayload, otherwise the
            // whole payload. For example, {"triggerPayload":{"a":1},"error":"x"} gives input
            // {"a":1} as a JsonElement.
            if (doc.RootElement.TryGetProperty("triggerPayload", out JsonElement tp) || doc.RootElement.TryGetProperty("originalTriggerPayload", out tp))
                input = JsonSerializer.Deserialize<object>(tp.GetRawText());
            else
                input = JsonSerializer.Deserialize<object>(d.Payload);
        }
        catch (Exception ex) { _log.LogWarning(ex, "DLQ replay {DlqId}: payload parse failed", dlqId); input = d.Payload; }

        ExecutionPolicy policy;
        try
        {
            // A blank policy, a JSON null or JSON that fails to parse all fall back to a default
            // ExecutionPolicy.
            policy = !string.IsNullOrWhiteSpace(w.ExecutionPolicyJson)
                ? JsonSerializer.Deserialize<ExecutionPolicy>(w.ExecutionPolicyJson, CtxOpts) ?? new()
                : new();
        }
        catch (Exception ex) { _log.LogWarning(ex, "DLQ replay {DlqId}: corrupt execution policy", dlqId); policy = new(); }

        // The replaying user becomes the run owner, and the workspace id is derived from it. For
        // example, "u42" gives "u42-workspace", while a blank user id gives a null workspace.
        policy.OwnerUserId      = userId;
        policy.OwnerWorkspaceId = string.IsNullOrWhiteSpace(userId) ? null : userId + "-workspace";

        // The replay runs as a fresh engine run, and its new RunId, state and error message are
        // what the caller receives.
        ExecutionContext ctx = await _engine.RunAsync(BuildWorkflow(w, workflowId), input, policy, null, ct);
        _audit.TryRecord(new AuditEvent { Action = "DlqReplay", UserId = userId, UserRole = operatorRole, ResourceType = "Workflow", ResourceId = workflowId.ToString(), Detail = $"DlqId={dlqId} NewRunId={ctx.RunId} State={ctx.State}" });
        return CloudServiceResult.Ok(new { dlqId, newRunId = ctx.RunId, state = ctx.State.ToString(), error = ctx.ErrorMessage });
    }

    public async Task<CloudServiceResult> CancelJobAsync(int workflowId, string jobId)
    {
        Job? job = await _jobs.GetAsync(jobId);
        // A job that belongs to a different workflow is treated the same as a missing one.
        if (job is null || job.WorkflowId != workflowId) return CloudServiceResult.NotFound();
        // Only Pending, Running, Queued and AwaitingApproval jobs can be cancelled; any other
        // state returns BadRequest naming that state.
        if (job.State != JobState.Pending && job.State != JobState.Running && job.State != JobState.Queued && job.State != JobState.AwaitingApproval)
            return CloudServiceResult.BadRequest(new { error = $"Job is in state '{job.State}' and cannot be cancelled." });

        // The job is marked Cancelled even if its stored context cannot be parsed. In that case
        // the old context JSON is kept unchanged.
        job.State = JobState.Cancelled; job.CompletedAt = DateTime.UtcNow;
        if (!string.IsNullOrEmpty(job.ExecutionContextJson))
        {
            try
            {
                var ec = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, CtxOpts);
                if (ec is not null)
                {
                    ec.State = WorkflowRunState.Cancelled; ec.CompletedAt = job.CompletedAt;
                    // The cancellation is appended to the run's own audit trail inside the context
                    // before it is re-serialized.
                    ec.Audit("engine", "Cancelled", "Run cancelled by operator via API.", false);
                    job.ExecutionContextJson = JsonSerializer.Serialize(ec, CtxOpts);
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "CancelJob: bad context for {JobId}", jobId); }
        }
        await _jobs.UpdateAsync(job);
        return CloudServiceResult.Ok(job);
    }

    /// <summary>
    /// Approve a pending approval node and resume the run.
    /// </summary>
    public async Task<CloudServiceResult> ApproveRunAsync(
        int workflowId, string runId, string operatorId, string operatorRole,
        string? comment, CancellationToken ct)
    {
        SavedWorkflow? w = await _repo.GetByIdAsync(workflowId);
        if (w is null) return CloudServiceResult.NotFound(new { error = $"Workflow {workflowId} not found." });
        if (w.LifecycleState != LifecycleState.Active)
            return CloudServiceResult.Conflict(new { error = "Workflow not Active.", state = w.LifecycleState.ToString() });

        // The run must exist, carry a stored context and belong to this workflow; otherwise the
        // result is NotFound.
        Job? job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson) || job.WorkflowId != workflowId)
            return CloudServiceResult.NotFound(new { error = $"Run '{runId}' not found." });

        ExecutionContext? ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, CtxOpts);
        if (ctx!.State != WorkflowRunState.WaitingForApproval)
            return CloudServiceResult.Conflict(new { error = $"Run state is '{ctx.State}'.", currentState = ctx.State.ToString() });

        if (string.IsNullOrEmpty(ctx.PendingApprovalNodeId))
            return CloudServiceResult.Conflict(new { error = "No pending approval node." });

        string nodeId = ctx.PendingApprovalNodeId;
        // The pending node is looked up in the current graph to learn whether its type requires
        // arming. A node missing from the graph, or an unknown type, counts as not requiring
        // arming.
        var wf = _engine.ParseWorkflow(_secrets.DecryptSecrets(w.GraphJson));
        var inst = wf.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
        var def = inst != null ? _registry.Get(inst.NodeType) : null;
        bool arm = def?.RequiresArming == true;

        // ResumeAsync records the approval, and the context it returns is reported as-is when
        // arming follows.
        ExecutionContext paused = await _engine.ResumeAsync(runId, nodeId, operatorId, comment, operatorRole, ct);
        // The notifier is told whether an arm step comes next.
        await _notifier.StepApprovedAsync(runId, nodeId, operatorId, arm);
        _audit.TryRecord(new AuditEvent { Action = "WorkflowApprove", UserId = operatorId, UserRole = operatorRole, ResourceType = "Run", ResourceId = runId });

        // When arming is required, the run is not continued here. The response reports armRequired
        // and the pending arm node, and ArmRunAsync must be called next.
        if (arm)
            return CloudServiceResult.Ok(new
            {
                runId = paused.RunId, state = paused.State.ToString(), pendingApprovalNodeId = paused.PendingApprovalNodeId,
                pendingArmNodeId = paused.PendingArmNodeId, approvedNodeId = nodeId, armRequired = true, auditLog = paused.AuditLog
            });

        // Execution continues until the next pause point or the end of the run, and that final
        // context is returned.
        ExecutionContext final = await _engine.ContinueAsync(BuildWorkflow(w, workflowId), runId, ct);
        return CloudServiceResult.Ok(new
        {
            runId = final.RunId, state = final.State.ToString(), pendingApprovalNodeId = final.PendingApprovalNodeId,
            pendingArmNodeId = final.PendingArmNodeId, approvedNodeId = nodeId, armRequired = false, auditLog = final.AuditLog
        });
    }

    /// <summary>
    /// Arm a run that is waiting for arm confirmation.
    /// </summary>
    public async Task<CloudServiceResult> ArmRunAsync(
        int workflowId, string runId, string operatorId, string confirmationText, CancellationToken ct)
    {
        // Any non-blank confirmation text is accepted; it is passed to ResumeAsync as the comment.
        if (string.IsNullOrWhiteSpace(confirmationText))
            return CloudServiceResult.BadRequest(new { error = "ConfirmationText is required." });

        SavedWorkflow? w = await _repo.GetByIdAsync(workflowId);
        if (w is null) return CloudServiceResult.NotFound(new { });
        if (w.LifecycleState != LifecycleState.Active)
            return CloudServiceResult.Conflict(new { error = "Workflow not Active." });

        Job? job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || string.IsNullOrEmpty(job.ExecutionContextJson) || job.WorkflowId != workflowId)
            return CloudServiceResult.NotFound(new { });

        ExecutionContext ctx = JsonSerializer.Deserialize<ExecutionContext>(job.ExecutionContextJson, CtxOpts)!;
        // Arming requires both the AwaitingArm state and a pending arm node id; anything else
        // returns Conflict.
        if (ctx.State != WorkflowRunState.AwaitingArm || string.IsNullOrEmpty(ctx.PendingArmNodeId))
            return CloudServiceResult.Conflict(new { error = "Run not awaiting arm." });

        string nodeId = ctx.PendingArmNodeId;
        // The role is fixed as "Admin" both for the resume call and for the audit event below.
        await _engine.ResumeAsync(runId, nodeId, operatorId, confirmationText, "Admin", ct);
        await _notifier.StepArmedAsync(runId, nodeId, operatorId);
        _audit.TryRecord(new AuditEvent { Action = "WorkflowArm", UserId = operatorId, UserRole = "Admin", ResourceType = "Run", ResourceId = runId });

        ExecutionContext final = await _engine.ContinueAsync(BuildWorkflow(w, workflowId), runId, ct);
        return CloudServiceResult.Ok(new { runId = final.RunId, state = final.State.ToString(), armedNodeId = nodeId, auditLog = final.AuditLog });
    }

    public async Task<CloudServiceResult> ActivateAsync(int id, string? executionPolicyJson, string? triggerConfigJson)
    {
        SavedWorkflow? w = await _repo.GetByIdAsync(id);
        if (w is null) return CloudServiceResult.NotFound(new { });
        // Activation is allowed from Draft, or again from Active to replace the policy and trigger
        // config. Any other state, including Inactive, returns Conflict.
        if (w.LifecycleState != LifecycleState.Draft && w.LifecycleState != LifecycleState.Active)
            return CloudServiceResult.Conflict(new { error = $"Cannot activate from state '{w.LifecycleState}'.", state = w.LifecycleState.ToString() });
        // The active flag and configuration are written first, then the lifecycle state is set to
        // Active.
        await _repo.SetActiveAsync(id, true, executionPolicyJson, triggerConfigJson);
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Active);
        return CloudServiceResult.Ok(new { isActive = true, lifecycleState = LifecycleState.Active.ToString() });
    }

    public async Task<CloudServiceResult> DeactivateAsync(int id)
    {
        // There is no state check, so any existing workflow can be deactivated. The lifecycle
        // state is set before the active flag is cleared.
        if (await _repo.GetByIdAsync(id) is null) return CloudServiceResult.NotFound(new { });
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Inactive);
        await _repo.SetActiveAsync(id, false);
        return CloudServiceResult.Ok(new { isActive = false, lifecycleState = LifecycleState.Inactive.ToString() });
    }

    /// <summary>
    /// Id, name and version are stamped from the stored record onto the parsed graph, so runs carry
    /// them whatever the graph JSON contains.
    /// </summary>
    private WorkflowDefinition BuildWorkflow(SavedWorkflow w, int workflowId)
    {
        var def = _engine.ParseWorkflow(_secrets.DecryptSecrets(w.GraphJson));
        def.WorkflowId = workflowId; def.Name = w.Name; def.Version = w.Version;
        return def;
    }
}
