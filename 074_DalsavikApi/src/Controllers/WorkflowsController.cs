/*
 * Serves the HTTP API for saved workflows. It covers saving, export and import, running and
 * approving runs, a Draft, Validated, Approved and Active lifecycle, job and dead-letter queries,
 * and read-only catalogs of node types, connectors and triggers. Endpoints that change stored
 * workflows or runs first call AuthorizationHelper.Require with the allowed roles and return its
 * error result unchanged when one comes back. Run and replay endpoints instead identify the caller
 * through Caller, which falls back to anonymous. Before each activation, deactivation or delete,
 * the workflow's triggers are stopped through TriggerHostedService, and they are started only
 * after the repository holds the Active state. Run, approve, arm, cancel and replay work goes to
 * WorkflowRunService, whose result ToActionResult turns into a response; posted graphs are parsed
 * and inspected through IExecutionEngine and INodeRegistry without touching storage.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Models;
using Dalsavik.Api.Services.RateLimiting;
using Dalsavik.Api.Services.Workflows;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/workflows")]
public class WorkflowsController : ControllerBase
{
    /// <summary>
    /// Holds workflow rows, their lifecycle state, the IsActive flag and the version list.
    /// Lifecycle endpoints write here and then re-read before answering.
    /// </summary>
    private readonly IWorkflowRepository  _repo;
    /// <summary>
    /// Used only to pass an incoming graph through EncryptSecrets before it is stored, on both save
    /// and import.
    /// </summary>
    private readonly IWorkflowSecretService _secrets;
    /// <summary>
    /// Injected as the concrete hosted service. DeactivateAsync and Activate are keyed by workflow
    /// id.
    /// </summary>
    private readonly TriggerHostedService _triggerService;
    /// <summary>
    /// Only used to parse posted JSON into a WorkflowDefinition for validation and safety analysis.
    /// </summary>
    private readonly IExecutionEngine     _engine;
    /// <summary>
    /// Serves the node catalog, connector list, structural inspection and safety analysis.
    /// </summary>
    private readonly INodeRegistry        _registry;
    /// <summary>
    /// Job and dead-letter storage, read by run id, by job id or by workflow id.
    /// </summary>
    private readonly IJobStore            _jobs;
    /// <summary>
    /// Every trigger type registered for injection; only GetTriggers reads it.
    /// </summary>
    private readonly IEnumerable<ITrigger> _triggerDefs;
    /// <summary>
    /// Passed to AuthorizationHelper.Require and used directly by Caller to resolve a bearer token.
    /// </summary>
    private readonly IUserSessionService  _sessions;
    /// <summary>
    /// Records save, import and rate-limited arm events through TryRecord.
    /// </summary>
    private readonly SqliteAuditLog       _auditLog;
    /// <summary>
    /// Only ArmRun uses it, with a per-user key.
    /// </summary>
    private readonly InProcessRateLimiter _rateLimiter;
    /// <summary>
    /// Owns run, ad-hoc run, approve, arm, cancel and replay logic; each result is mapped to HTTP
    /// by ToActionResult.
    /// </summary>
    private readonly WorkflowRunService   _runs;
    private readonly ILogger<WorkflowsController> _log;

    public WorkflowsController(
        IWorkflowRepository repo,
        IWorkflowSecretService secrets,
        TriggerHostedService triggerService,
        IExecutionEngine engine,
        INodeRegistry nodeRegistry,
        IJobStore jobs,
        IEnumerable<ITrigger> triggerDefs,
        IUserSessionService sessions,
        SqliteAuditLog auditLog,
        InProcessRateLimiter rateLimiter,
        WorkflowRunService runService,
        ILogger<WorkflowsController> logger)
    {
        _repo            = repo;
        _secrets         = secrets;
        _triggerService  = triggerService;
        _engine          = engine;
        _registry        = nodeRegistry;
        _jobs            = jobs;
        _triggerDefs     = triggerDefs;
        _sessions        = sessions;
        _auditLog        = auditLog;
        _rateLimiter     = rateLimiter;
        _runs            = runService;
        _log             = logger;
    }

    /// <summary>
    /// Lists all saved workflows.
    /// Supports optional pagination (<c>page</c> + <c>pageSize</c>), full-text search
    /// over Name/Category (<c>search</c>) and lifecycle state filter (<c>lifecycleState</c>).
    /// Without any query parameters the controller returns a plain array (backwards compatible).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(
        [FromQuery] int    page           = 0,
        [FromQuery] int    pageSize       = 0,
        [FromQuery] string search         = "",
        [FromQuery] string lifecycleState = "",
        [FromQuery] string sort           = "modified")
    {
        // Use the unchanged list path when no pagination/search params are supplied.
        var usePaged = page > 0 || pageSize > 0 || !string.IsNullOrWhiteSpace(search) || !string.IsNullOrWhiteSpace(lifecycleState);

        // Example: GET with no query returns a bare array, while page=1 or search=x returns an
        // object with items and counts. Sort alone never switches modes because it has a default
        // and is left out of usePaged.
        if (!usePaged)
        {
            var all = await _repo.GetAllAsync();
            // Leaves out GraphJson, TriggerConfigJson and ExecutionPolicyJson, and sends
            // LifecycleState as the enum name rather than its number.
            return Ok(all.Select(w => new { w.Id, w.Name, w.IsActive, w.CreatedAt, w.UpdatedAt,
                w.Version, LifecycleState = w.LifecycleState.ToString(), w.ValidatedAt }));
        }

        // Query values go through unchecked, so search=x with no page reaches GetPagedAsync with
        // Page and PageSize of 0.
        var paged = await _repo.GetPagedAsync(new WorkflowQuery { Search = search, LifecycleState = lifecycleState, Page = page, PageSize = pageSize, Sort = sort });
        var items = paged.Items.Select(w => new { w.Id, w.Name, w.IsActive, w.CreatedAt, w.UpdatedAt,
            w.Version, LifecycleState = w.LifecycleState.ToString(), w.ValidatedAt });
        // Items have the same shape as the unpaged branch, wrapped with TotalCount, Page, PageSize
        // and TotalPages from the repository result.
        return Ok(new { items, paged.TotalCount, paged.Page, paged.PageSize, paged.TotalPages });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetOne(int id)
    {
        var w = await _repo.GetByIdAsync(id);
        // Returns the stored entity as is, including GraphJson in the form it was stored after
        // EncryptSecrets.
        return w is null ? NotFound() : Ok(w);
    }

    [HttpPost]
    public async Task<IActionResult> Save([FromBody] SaveWorkflowRequest req)
    {
        // Only Operator or Administrator may save. On failure the helper's result is returned
        // before anything is written.
        var (actor, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        // A null Id becomes 0 here. Trigger config and policy accept either a JSON string holding
        // JSON or an inline JSON value: a string is stored unwrapped, any other kind as its raw
        // text, and absent as "{}". Example: "{\"cron\":1}" and {"cron":1} store the same text.
        // Every save sets Draft, so the workflow must pass validate, approve and activate again.
        var saved = await _repo.SaveAsync(new SavedWorkflow
        {
            Id             = req.Id ?? 0,
            Name           = req.Name,
            GraphJson      = _secrets.EncryptSecrets(req.GraphJson),
            TriggerConfigJson = req.TriggerConfig is { } tc
                ? (tc.ValueKind == System.Text.Json.JsonValueKind.String ? tc.GetString()! : tc.GetRawText())
                : "{}",
            ExecutionPolicyJson = req.ExecutionPolicy is { } ep
                ? (ep.ValueKind == System.Text.Json.JsonValueKind.String ? ep.GetString()! : ep.GetRawText())
                : "{}",
            LifecycleState = Dalsavik.Core.Engine.LifecycleState.Draft,   // always reset lifecycle on save
        });

        // The null-forgiving operator relies on Require returning an actor whenever err is null.
        _log.LogInformation("[Workflow] Saved workflow #{Id} '{Name}' by {User}", saved.Id, saved.Name, actor!.UserId);
        // The audit entry ties the stored id to the acting user's id and role name.
        _auditLog.TryRecord(new Dalsavik.Api.Data.Audit.AuditEvent
        {
            Action       = "WorkflowSave",
            UserId       = actor!.UserId,
            UserRole     = actor.Role.ToString(),
            ResourceType = "Workflow",
            ResourceId   = saved.Id.ToString(),
            Detail       = "Saved as '" + saved.Name + "'",
        });
        return Ok(saved);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var (deleteActor, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;
        // Triggers are stopped before the row is removed, so no trigger is left running for a
        // deleted workflow id.
        await _triggerService.DeactivateAsync(id);
        await _repo.DeleteAsync(id);
        _log.LogInformation("[Workflow] Deleted workflow #{Id} by {User}", id, deleteActor?.UserId ?? "unknown");
        return NoContent();
    }

    [HttpGet("{id:int}/export-json")]
    public async Task<IActionResult> ExportJson(int id)
    {
        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null)
            return NotFound($"Workflow {id} not found.");

        // Wraps the workflow with exportFormatVersion 1 and a UTC timestamp, and GraphJson goes
        // out exactly as stored. ASP.NET Core's default serializer camel-cases these names, so
        // exports usually carry graphJson; ImportJson accepts both casings and both the wrapper
        // and the bare inner object.
        return Ok(new
        {
            exportFormatVersion = 1,
            exportedAt = DateTime.UtcNow,
            workflow = new
            {
                workflow.Id,
                workflow.Name,
                workflow.GraphJson,
                workflow.ExecutionPolicyJson,
                workflow.TriggerConfigJson,
                workflow.Version,
                LifecycleState = workflow.LifecycleState.ToString(),
                workflow.ValidatedAt,
                workflow.SafetyConfirmationRef,
            },
        });
    }

    [HttpPost("import")]
    public async Task<IActionResult> ImportJson([FromBody] System.Text.Json.JsonElement body)
    {
        // Import creates a new row, so it needs the same roles as Save.
        var (actor, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        System.Text.Json.JsonElement wfElem;
        // The export wrapper is recognised by its "workflow" property; otherwise the body itself
        // is taken as the workflow object.
        if (body.TryGetProperty("workflow", out var inner))
            wfElem = inner;
        else
            wfElem = body;

        // Both casings are tried because TryGetProperty matches names case-sensitively.
        if (!wfElem.TryGetProperty("GraphJson", out var graphJsonEl)
            && !wfElem.TryGetProperty("graphJson", out graphJsonEl))
            return BadRequest("Missing 'GraphJson' field in import payload.");

        // GetString returns null for a JSON null, which the next check then rejects as empty.
        string? graphJson = graphJsonEl.GetString();
        if (string.IsNullOrWhiteSpace(graphJson))
            return BadRequest("GraphJson must not be empty.");

        // Reject the import if GraphJson is not valid JSON.
        try
        {
            // GraphJson is a string that itself holds JSON, so it is parsed only to prove it is
            // well formed, and the document is disposed at once.
            using var _check = System.Text.Json.JsonDocument.Parse(graphJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _log.LogWarning(ex, "[Workflows] Import rejected: GraphJson is not valid JSON.");
            return BadRequest("GraphJson is not valid JSON: " + ex.Message);
        }

        try
        {
            using var _check = System.Text.Json.JsonDocument.Parse(graphJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _log.LogWarning(ex, "[Workflows] Import rejected: GraphJson is not valid JSON (duplicate check).");
            return BadRequest("GraphJson is not valid JSON: " + ex.Message);
        }

        // Name falls back to "Imported Workflow" when neither casing is present. It falls back
        // again at assignment when the property exists but holds JSON null.
        string? name = wfElem.TryGetProperty("Name", out var nameEl) ? nameEl.GetString()
                     : wfElem.TryGetProperty("name", out var nameEl2) ? nameEl2.GetString()
                     : "Imported Workflow";

        // Return values are ignored on purpose: a missing property leaves default(JsonElement),
        // whose ValueKind is Undefined, and the checks below map that to "{}".
        wfElem.TryGetProperty("ExecutionPolicyJson", out var ep);
        wfElem.TryGetProperty("TriggerConfigJson",   out var tc);

        // Unlike Save, only string-valued policy and trigger config are kept, and any other kind
        // becomes "{}". The exported Id, Version, ValidatedAt and SafetyConfirmationRef are not
        // copied, and the state is forced to Draft.
        var wf = new SavedWorkflow
        {
            Name               = name ?? "Imported Workflow",
            GraphJson          = _secrets.EncryptSecrets(graphJson),
            ExecutionPolicyJson = ep.ValueKind == System.Text.Json.JsonValueKind.String ? ep.GetString() : "{}",
            TriggerConfigJson   = tc.ValueKind == System.Text.Json.JsonValueKind.String ? tc.GetString() : "{}",
            LifecycleState = Dalsavik.Core.Engine.LifecycleState.Draft,
        };

        var saved = await _repo.SaveAsync(wf);

        _log.LogInformation("[Workflow] Imported workflow #{Id} '{Name}' by {User}",
            saved.Id, saved.Name, actor!.UserId);
        _auditLog.TryRecord(new Dalsavik.Api.Data.Audit.AuditEvent
        {
            Action       = "WorkflowImport",
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            ResourceType = "Workflow",
            ResourceId   = saved.Id.ToString(),
            Detail       = "Imported as '" + saved.Name + "' (Draft)",
        });

        // Answers with the new Id, Name and Draft state plus a hint for the next lifecycle steps,
        // not the full stored row.
        return Ok(new
        {
            saved.Id,
            saved.Name,
            LifecycleState = saved.LifecycleState.ToString(),
            message = "Workflow imported in Draft state. Re-configure masked secrets then validate and activate.",
        });
    }

    [HttpPost("{id:int}/run")]
    public async Task<IActionResult> Run(int id, [FromBody] RunWorkflowRequest? req, CancellationToken ct)
    {
        // No role is required here; Caller yields the session's user or ("anonymous",
        // "anonymous").
        var (userId, userRole) = Caller();
        // When no body is sent, req is null: RuntimeParams then goes through as null despite the
        // null-forgiving operator, and DryRun defaults to false.
        return (await _runs.RunAsync(id, req?.RuntimeParams!, req?.DryRun ?? false, userId, userRole, ct)).ToActionResult();
    }

    /// <summary>
    /// Runs an unsaved (ad-hoc) workflow definition immediately without persisting it.
    /// Useful for testing from the UI before saving.
    /// </summary>
    [HttpPost("run")]
    public async Task<IActionResult> RunAdhoc([FromBody] SaveWorkflowRequest req, CancellationToken ct)
    {
        var (userId, userRole) = Caller();
        // Name defaults to "<ad-hoc>". The graph goes straight to RunAdhocAsync without
        // EncryptSecrets or storage.
        return (await _runs.RunAdhocAsync(req.Name ?? "<ad-hoc>", req.GraphJson, req.DryRun, userId, userRole, ct)).ToActionResult();
    }

    /// <summary>
    /// Approves a step that is paused at <see cref="Dalsavik.Core.Engine.JobState.WaitingApproval"/>.
    /// </summary>
    [HttpPost("{workflowId:int}/runs/{runId}/approve")]
    public async Task<IActionResult> ApproveRun(
        int workflowId,
        string runId,
        [FromBody] ApproveRunRequest? req,
        CancellationToken ct)
    {
        var (actor, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;
        // The approver's id and role name come from the authorized actor, not the request body,
        // and Comment may be null.
        return (await _runs.ApproveRunAsync(workflowId, runId, actor!.UserId, actor.Role.ToString(), req?.Comment, ct)).ToActionResult();
    }

    /// <summary>
    /// Arms a run paused at a guarded step. Calls are rate-limited per user.
    /// </summary>
    [HttpPost("{workflowId:int}/runs/{runId}/arm")]
    public async Task<IActionResult> ArmRun(
        int workflowId,
        string runId,
        [FromBody] ArmRunRequest req,
        CancellationToken ct)
    {
        var (actor, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        // The key "arm:" plus UserId gives each user a separate budget, with Max and Window taken
        // from RateLimitPolicy.WorkflowArm. The limit is checked after authorization, so rejected
        // callers never use up a budget.
        if (!_rateLimiter.TryAcquire(
                "arm:" + actor!.UserId,
                RateLimitPolicy.WorkflowArm.Max,
                RateLimitPolicy.WorkflowArm.Window))
        {
            // A rejected attempt is audited with Outcome RateLimited before the 429 is returned;
            // allowed attempts write no audit entry here.
            _auditLog.TryRecord(new Dalsavik.Api.Data.Audit.AuditEvent
            {
                Action       = "WorkflowArm",
                UserId       = actor.UserId,
                UserRole     = actor.Role.ToString(),
                ResourceType = "Run",
                ResourceId   = runId,
                Outcome      = "RateLimited",
            });
            return StatusCode(StatusCodes.Status429TooManyRequests,
                new { error = "Rate limit exceeded for workflow arm." });
        }

        _log.LogInformation(
            "[Workflow] ArmRun requested — workflow={WorkflowId} runId={RunId} by {Operator}",
            workflowId, runId, actor.UserId);
        // ConfirmationText is forwarded without any check in this method.
        return (await _runs.ArmRunAsync(workflowId, runId, actor.UserId, actor.Role.ToString(), req.ConfirmationText, ct)).ToActionResult();
    }

    /// <summary>
    /// Returns the current state of a specific run for the "Run in progress" progress tracker.
    /// </summary>
    [HttpGet("{workflowId:int}/runs/{runId}")]
    public async Task<IActionResult> GetRun(int workflowId, string runId)
    {
        // Looks up by run id alone, then requires the run to belong to the workflow in the route.
        // A mismatch gives the same 404 as a missing run, so one workflow's route cannot read
        // another's run.
        var job = await _jobs.GetByRunIdAsync(runId);
        if (job is null || job.WorkflowId != workflowId)
            return NotFound($"Run '{runId}' not found.");

        // Returns only the fields the tracker needs. pendingApprovalNodeId and pendingArmNodeId
        // name the step a paused run waits on.
        return Ok(new
        {
            jobId               = job.JobId,
            workflowId          = job.WorkflowId,
            state               = job.State.ToString(),
            pendingApprovalNodeId = job.PendingApprovalNodeId,
            pendingArmNodeId    = job.PendingArmNodeId,
            errorMessage        = job.ErrorMessage,
            startedAt           = job.StartedAt,
            completedAt         = job.CompletedAt,
        });
    }

    // ── PASUL 2: Lifecycle — Validate ─────────────────────────────────────────

    /// <summary>
    /// Marks a workflow as "Validated" after the operator has confirmed the
    /// Graph JSON and Configuration JSON match per policy (PASUL 2 of the flow).
    /// </summary>
    [HttpPost("{id:int}/lifecycle/validate")]
    public async Task<IActionResult> LifecycleValidate(int id, [FromBody] LifecycleTransitionRequest req)
    {
        // Operator or Administrator may validate, while the later steps need Administrator.
        var (_, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null)
            return NotFound($"Workflow {id} not found.");

        // Example: a workflow in Approved gets 409 with current "Approved"; only Draft moves to
        // Validated.
        if (workflow.LifecycleState != LifecycleState.Draft)
            return Conflict(new
            {
                error   = $"Transition Draft?Validated is only allowed from Draft state. Current state: {workflow.LifecycleState}.",
                current = workflow.LifecycleState.ToString(),
            });

        // A client-sent ValidatedAt is taken as given; when it is absent, the server's UTC time is
        // used.
        var validatedAt = req.ValidatedAt ?? DateTime.UtcNow;
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Validated, validatedAt);

        // Re-read so the response shows what the repository actually stored.
        var updated = await _repo.GetByIdAsync(id);
        return Ok(new { updated!.Id, updated.Name, LifecycleState = updated.LifecycleState.ToString(), updated.ValidatedAt });
    }

    // ── PASUL 3: Lifecycle — Approve ──────────────────────────────────────────

    /// <summary>
    /// Marks a workflow as "Approved" after the operator has recorded the
    /// pre-run safety confirmation (PASUL 3 — Safety Checklist).
    /// </summary>
    [HttpPost("{id:int}/lifecycle/approve")]
    public async Task<IActionResult> LifecycleApprove(int id, [FromBody] LifecycleTransitionRequest req)
    {
        // Approval is limited to Administrator.
        var (approver, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null)
            return NotFound($"Workflow {id} not found.");

        // Only Validated may move to Approved, so Draft must pass validate first.
        if (workflow.LifecycleState != LifecycleState.Validated)
            return Conflict(new
            {
                error   = $"Transition Validated?Approved is only allowed from Validated state. Current state: {workflow.LifecycleState}.",
                current = workflow.LifecycleState.ToString(),
            });

        // Checked after the state check, so a workflow not in Validated gets 409 even when the ref
        // is empty.
        if (string.IsNullOrWhiteSpace(req.SafetyConfirmationRef))
            return BadRequest(new { error = "SafetyConfirmationRef is required for the Approve transition (PASUL 3 must be completed first)." });

        await _repo.SetLifecycleStateAsync(id, LifecycleState.Approved, safetyConfirmationRef: req.SafetyConfirmationRef);
        var updated = await _repo.GetByIdAsync(id);
        return Ok(new { updated!.Id, updated.Name, LifecycleState = updated.LifecycleState.ToString(), updated.SafetyConfirmationRef });
    }

    // ── PASUL 5: Lifecycle — Activate (production) ────────────────────────────

    /// <summary>
    /// Promotes an "Approved" workflow to "Active" (production), enabling trigger execution.
    /// Also accepts optional updated execution-policy and trigger-config overrides.
    /// </summary>
    [HttpPost("{id:int}/lifecycle/activate")]
    public async Task<IActionResult> LifecycleActivate(int id, [FromBody] LifecycleTransitionRequest req)
    {
        // Activation is limited to Administrator.
        var (activator, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null)
            return NotFound($"Workflow {id} not found.");

        // Only Approved is accepted here, while the Activate endpoint also accepts Active.
        if (workflow.LifecycleState != LifecycleState.Approved)
            return Conflict(new
            {
                error   = $"Transition Approved?Active is only allowed from Approved state. Current state: {workflow.LifecycleState}. Complete JSON validation (PASUL 1) and Safety Checklist (PASUL 3) first.",
                current = workflow.LifecycleState.ToString(),
            });

        // Triggers already started for this id are stopped before new ones are started from the
        // stored definition.
        await _triggerService.DeactivateAsync(id);
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Active);

        // Overrides are written only when at least one is non-empty; otherwise IsActive is set
        // without touching the stored JSON. If only one is given, the other goes through as it
        // arrived.
        if (!string.IsNullOrEmpty(req.ExecutionPolicyJson) || !string.IsNullOrEmpty(req.TriggerConfigJson))
            await _repo.SetActiveAsync(id, true, req.ExecutionPolicyJson, req.TriggerConfigJson);
        else
            await _repo.SetActiveAsync(id, true);

        // Reloaded after both writes, so the trigger service starts with the current graph,
        // policy, trigger config and version.
        workflow = await _repo.GetByIdAsync(id);
        _triggerService.Activate(id, workflow!.Name, workflow.GraphJson,
            workflow.ExecutionPolicyJson, workflow.TriggerConfigJson, workflow.Version);

        _log.LogInformation("[Lifecycle] Workflow #{Id} '{Name}' activated", id, workflow.Name);
        // IsActive is reported as true from the write above rather than read back from the
        // reloaded row.
        return Ok(new { workflow.Id, workflow.Name, LifecycleState = workflow.LifecycleState.ToString(), IsActive = true });
    }

    // ── Design-state transition ──────────────────────────────────────────────

    [HttpPost("{id:int}/lifecycle/promote")]
    public async Task<IActionResult> LifecyclePromote(int id)
    {
        // Only Administrator may call this endpoint.
        var (promoter, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null) return NotFound($"Workflow {id} not found.");

        // SavedWorkflow stores no design flag, so no workflow takes the design shortcut that skips
        // the Validated/Approved gates; promotion leaves the state unchanged.

        workflow = await _repo.GetByIdAsync(id);
        // IsDesign is always false and the state is echoed as read; nothing is written.
        return Ok(new { workflow!.Id, workflow.Name, IsDesign = false, LifecycleState = workflow.LifecycleState.ToString() });
    }

    // ── Version history ──────────────────────────────────────────────────────

    [HttpGet("{id:int}/versions")]
    public async Task<IActionResult> ListVersions(int id)
    {
        // The existence check comes first, so an unknown id gives 404 rather than an empty list.
        var wf = await _repo.GetByIdAsync(id);
        if (wf is null) return NotFound($"Workflow {id} not found.");
        var versions = await _repo.ListVersionsAsync(id);
        // Each entry carries only Version, SavedAt and Name, never the saved graph.
        return Ok(versions.Select(v => new { v.Version, v.SavedAt, v.Name }));
    }

    // ── PASUL 4: Lifecycle — Deactivate (disable) ─────────────────────────────

    /// <summary>
    /// Returns the workflow to "Draft" and stops all active trigger executions.
    /// </summary>
    [HttpPost("{id:int}/lifecycle/deactivate")]
    public async Task<IActionResult> LifecycleDeactivate(int id)
    {
        var (deactivator, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null)
            return NotFound($"Workflow {id} not found.");

        // Triggers stop first, then the state returns to Draft, then IsActive is cleared.
        await _triggerService.DeactivateAsync(id);
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Draft);
        await _repo.SetActiveAsync(id, false);

        _log.LogInformation("[Lifecycle] Workflow #{Id} '{Name}' deactivated", id, workflow.Name);
        // The response is built from the values set here rather than re-read.
        return Ok(new { workflow.Id, workflow.Name, LifecycleState = LifecycleState.Draft.ToString(), IsActive = false });
    }

    // ── Legacy activate/deactivate (direct IsActive flag) ─────────────────────

    /// <summary>
    /// Activates a workflow (start auto-execution). Requires state Approved or Active.
    /// </summary>
    [HttpPost("{id:int}/activate")]
    public async Task<IActionResult> Activate(int id, [FromBody] ActivateWorkflowRequest req)
    {
        var (activator, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null) return NotFound($"Workflow {id} not found.");

        // Approved or Active are accepted, so calling this on an Active workflow restarts its
        // triggers with any new overrides.
        if (workflow.LifecycleState is not (LifecycleState.Approved or LifecycleState.Active))
            return Conflict(new
            {
                error   = $"Cannot activate: workflow is in state '{workflow.LifecycleState}'. Complete PASUL 1–3 first.",
                current = workflow.LifecycleState.ToString(),
            });

        // Stops the current trigger set before overrides are written and triggers restart.
        await _triggerService.DeactivateAsync(id);
        // Unlike LifecycleActivate, both override values are always passed, even when null.
        await _repo.SetActiveAsync(id, true, req.ExecutionPolicyJson, req.TriggerConfigJson);
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Active);
        // Reloaded so Activate receives the values just written.
        workflow = await _repo.GetByIdAsync(id);
        _triggerService.Activate(id, workflow!.Name, workflow.GraphJson,
            workflow.ExecutionPolicyJson, workflow.TriggerConfigJson, workflow.Version);
        // The response carries only the new flag and state, not the workflow itself.
        return Ok(new { isActive = true, lifecycleState = LifecycleState.Active.ToString() });
    }

    /// <summary>
    /// Deactivates a workflow and stops any active trigger executions.
    /// </summary>
    [HttpPost("{id:int}/deactivate")]
    public async Task<IActionResult> Deactivate(int id)
    {
        var (deactivator, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;

        var workflow = await _repo.GetByIdAsync(id);
        // Gives a plain 404 with no message, unlike the lifecycle endpoint.
        if (workflow is null) return NotFound();

        await _triggerService.DeactivateAsync(id);
        // Same effect as LifecycleDeactivate, with the two repository writes in the opposite
        // order.
        await _repo.SetActiveAsync(id, false);
        await _repo.SetLifecycleStateAsync(id, LifecycleState.Draft);
        return Ok(new { isActive = false, lifecycleState = LifecycleState.Draft.ToString() });
    }

    // ── Task Scheduling: manual trigger (run-now) ─────────────────────────────

    /// <summary>
    /// Manually trigger an active SavedWorkflow — useful for "Run now" in the dashboard.
    /// The workflow must be in <c>Active</c> state (IsActive = true).
    /// </summary>
    [HttpPost("{id:int}/trigger")]
    public async Task<IActionResult> TriggerManual(int id, [FromBody] RunWorkflowRequest? req, CancellationToken ct)
    {
        var workflow = await _repo.GetByIdAsync(id);
        if (workflow is null) return NotFound($"Workflow {id} not found.");
        // Only IsActive is checked here, not LifecycleState.
        if (!workflow.IsActive)
            return Conflict($"Workflow '{workflow.Name}' is not active. Activate it first.");

        Dictionary<string, object>? triggerPayload = null;
        // Only an object payload is converted; any other JSON kind leaves triggerPayload null.
        if (req?.TriggerPayload is { } payloadElem && payloadElem.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            triggerPayload = new Dictionary<string, object>();
            foreach (var prop in payloadElem.EnumerateObject())
            {
                // Example: {"n":3,"x":1.5,"s":"a","o":{}} gives n as long 3, x as double 1.5, s as
                // string "a" and o as null. Arrays and nested objects are not carried over, and a
                // repeated name keeps the last value.
                triggerPayload[prop.Name] = prop.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => prop.Value.GetString(),
                    System.Text.Json.JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                    System.Text.Json.JsonValueKind.True   => true,
                    System.Text.Json.JsonValueKind.False  => false,
                    _                                     => null!
                };
            }
        }

        // Dry run is off, and the run is credited to user "manual" with role "system" rather than
        // to the session caller.
        return (await _runs.RunAsync(id, triggerPayload, dryRun: false, userId: "manual", userRole: "system", ct)).ToActionResult();
    }

    // ── Jobs: query execution history ─────────────────────────────────────────

    /// <summary>
    /// List executions (jobs) for a specific saved workflow.
    /// Optional query params: <c>state</c> (Running/Completed/Failed/Cancelled) and <c>limit</c>.
    /// </summary>
    [HttpGet("{id:int}/jobs")]
    public async Task<IActionResult> ListJobs(
        int id,
        [FromQuery] string? state,
        [FromQuery] int limit = 50)
    {
        JobState? jobState = null;
        // An unparseable state is ignored rather than rejected, so every state is listed.
        // Enum.TryParse also accepts numeric strings such as "2".
        if (!string.IsNullOrEmpty(state) && Enum.TryParse<JobState>(state, ignoreCase: true, out var parsed))
            jobState = parsed;

        // The limit is passed through unchecked, with 50 as the default.
        var jobs = await _jobs.ListAsync(id, jobState, limit);
        return Ok(jobs);
    }

    /// <summary>Get a single execution by jobId.</summary>
    [HttpGet("{id:int}/jobs/{jobId}")]
    public async Task<IActionResult> GetJob(int id, string jobId)
    {
        var job = await _jobs.GetAsync(jobId);
        // The job is found by jobId alone; the workflow id in the route must also match, or the
        // response is 404.
        if (job is null || job.WorkflowId != id) return NotFound();
        return Ok(job);
    }

    /// <summary>Cancel a running execution by jobId (best-effort — node must observe CancellationToken).</summary>
    [HttpPost("{id:int}/jobs/{jobId}/cancel")]
    public async Task<IActionResult> CancelJob(int id, string jobId)
    {
        var (_, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;
        // Cancellation only works if the node observes the token, so a completed call does not
        // prove the job stopped.
        var result = await _runs.CancelJobAsync(id, jobId);
        return result.ToActionResult();
    }

    // ── Workflow Design Governance: Dead Letter Queue ──────────────────────────

    /// <summary>List recent dead-letter entries for this workflow.</summary>
    [HttpGet("{id:int}/dlq")]
    public async Task<IActionResult> GetDlq(int id, [FromQuery] int limit = 50)
    {
        // The limit is passed through unchecked, with 50 as the default.
        var entries = await _jobs.GetDeadLetterAsync(id, limit);
        return Ok(entries);
    }

    /// <summary>Delete a single DLQ entry of this workflow by its Id.</summary>
    [HttpDelete("{id:int}/dlq/{dlqId:long}")]
    public async Task<IActionResult> DeleteDlq(int id, long dlqId)
    {
        var (_, err) = AuthorizationHelper.Require(Request, _sessions,
            Dalsavik.Core.Engine.UserRole.Operator, Dalsavik.Core.Engine.UserRole.Administrator);
        if (err is not null) return err;
        // Ownership check: loads every entry for this workflow (limit int.MaxValue) and looks for
        // dlqId. An entry belonging to another workflow therefore gets 404 instead of being
        // deleted.
        if (!(await _jobs.GetDeadLetterAsync(id, int.MaxValue)).Any(e => e.Id == dlqId))
            return NotFound($"DLQ entry {dlqId} not found for workflow {id}.");
        // Deletes by entry id alone, which is why ownership is confirmed first.
        await _jobs.DeleteDeadLetterAsync(dlqId);
        return NoContent();
    }

    /// <summary>
    /// Replays a dead-letter entry by re-queuing it as a new job using the saved graph.
    /// </summary>
    [HttpPost("{id:int}/dlq/{dlqId:long}/replay")]
    public async Task<IActionResult> ReplayDlq(int id, long dlqId, CancellationToken ct)
    {
        // The replay is credited to the bearer's session or to anonymous.
        var (userId, userRole) = Caller();
        return (await _runs.ReplayDlqAsync(id, dlqId, userId, userRole, ct)).ToActionResult();
    }

    /// <summary>The signed-in caller when a valid bearer is sent; runs are otherwise anonymous.</summary>
    private (string UserId, string Role) Caller()
    {
        // A missing or malformed Authorization header gives a null token. A token with no session
        // also falls back to anonymous rather than returning 401.
        var token = BearerAuthHelper.TryExtractBearerToken(Request.Headers.Authorization.ToString());
        var session = token is null ? null : _sessions.GetSession(token);
        return session is null ? ("anonymous", "anonymous") : (session.UserId, session.Role.ToString());
    }

    // ── Node catalog ──────────────────────────────────────────────────────────

    /// <summary>Returns the catalog of available node types and their configuration properties.</summary>
    [HttpGet("/api/workflow/nodes")]
    public IActionResult GetNodeDefinitions() => Ok(_registry.GetAll().Where(d => d.Enabled));

    /// <summary>Returns node definitions for a comma-separated list of type names (and aliases).</summary>
    [HttpGet("/api/workflow/nodes/by-types")]
    public IActionResult GetNodeDefinitionsByTypes([FromQuery] string? types)
    {
        // Empty or whitespace input gives an empty array instead of a 400.
        if (string.IsNullOrWhiteSpace(types)) return Ok(Array.Empty<NodeDefinition>());
        // Example: "a, b,,a" splits to a, b and a, and Distinct keeps a and b. Unknown or disabled
        // types are dropped without error, and because the comparison is ordinal, "A" and "a" both
        // reach the registry.
        var list = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Distinct(StringComparer.Ordinal)
                        .Select(t => _registry.Get(t))
                        .Where(d => d is not null && d.Enabled)
                        .ToList();
        return Ok(list);
    }

    /// <summary>Returns the definition for a single node type.</summary>
    [HttpGet("/api/workflow/nodes/{nodeType}")]
    public IActionResult GetNodeDefinition(string nodeType)
    {
        // Unlike the catalog endpoints, this one returns a definition even when it is disabled.
        var def = _registry.Get(nodeType);
        return def is null ? NotFound($"No node definition for '{nodeType}'.") : Ok(def);
    }

    // ── Federated connectors ──────────────────────────────────────────────────

    /// <summary>Returns all registered device connectors (PLC protocols, ERP systems, etc.).</summary>
    [HttpGet("/api/workflow/connectors")]
    public IActionResult GetConnectors() =>
        Ok(_registry.GetConnectors().Select(c => new
        {
            id           = c.ConnectorId,
            name         = c.DisplayName,
            icon         = c.Icon,
            color        = c.Color,
            description  = c.Description,
            capabilities = c.Capabilities.Count,
        }));

    // ── Validation ───────────────────────────────────────────────────────────

    /// <summary>
    /// Parses and validates a workflow definition JSON.
    /// Returns a structured <see cref="ValidationResult"/>: properly parsed workflows
    /// get HTTP 200 with the flat lists populated; workflows that fail structural
    /// validation get HTTP 422 with the errors. Parse failures still get HTTP 422 with
    /// a single "JSON parse error: …" entry under <c>errors</c>.
    /// Uses <see cref="INodeRegistry.InspectWorkflow"/>.
    /// </summary>
    [HttpPost("/api/workflow/validate")]
    public IActionResult ValidateWorkflow([FromBody] ValidateWorkflowRequest req)
    {
        // Missing JSON gives 400, while unparseable JSON gives 422.
        if (string.IsNullOrWhiteSpace(req.WorkflowJson))
            return BadRequest(new ValidationResult { IsValid = false, Errors = ["WorkflowJson is required."], Summary = "Invalid. WorkflowJson is required." });

        WorkflowDefinition wf;
        try
        {
            // Any exception from parsing, not only JsonException, is reported as a parse error.
            wf = _engine.ParseWorkflow(req.WorkflowJson);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Workflows] Validate failed: JSON parse error.");
            return UnprocessableEntity(new ValidationResult
            {
                IsValid = false,
                Errors = [$"JSON parse error: {ex.Message}"],
                Summary = "Invalid. Workflow JSON could not be parsed.",
            });
        }

        // Inspection copies errors, warnings, dangerous nodes and armed-required nodes into the
        // response.
        var inspection = _registry.InspectWorkflow(wf);
        var result = new ValidationResult
        {
            IsValid = inspection.IsValid,
            Errors = inspection.Errors,
            Warnings = inspection.Warnings,
            DangerousNodes = inspection.DangerousNodes,
            ArmedRequiredNodes = inspection.ArmedRequiredNodes,
            Summary = inspection.Summary,
        };

        // The same body is returned either way; only the status code tells validity apart.
        return inspection.IsValid ? Ok(result) : UnprocessableEntity(result);
    }

    /// <summary>
    /// Legacy validation endpoint — accepts a SaveWorkflowRequest, parses and validates,
    /// and returns a flat errors array. Kept for backward compatibility;
    /// new clients should use POST /api/workflow/validate.
    /// </summary>
    [HttpPost("/api/workflow/validate-legacy")]
    public IActionResult ValidateWorkflowLegacy([FromBody] SaveWorkflowRequest req)
    {
        // Missing GraphJson gives 400 as plain text rather than the structured result.
        if (string.IsNullOrWhiteSpace(req.GraphJson))
            return BadRequest("GraphJson is required.");

        try
        {
            // Uses the flat ValidateWorkflow error list rather than InspectWorkflow, so no
            // warnings or node lists are returned.
            var wf     = _engine.ParseWorkflow(req.GraphJson);
            var errors = _registry.ValidateWorkflow(wf);
            return errors.Count == 0
                ? Ok(new { valid = true,  nodeCount = wf.Nodes.Count })
                : UnprocessableEntity(new { valid = false, errors });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Workflows] Legacy validate failed: JSON parse error.");
            // Any exception from parsing or validation lands here, and its message becomes the
            // only error.
            return UnprocessableEntity(new { valid = false, errors = new[] { ex.Message } });
        }
    }

    // ── Component legacy endpoint ──────────────────────────────────────────────
    // Kept for external integrations — delegates to the same NodeDefinition catalog.

    /// <summary>Legacy component-catalog endpoint — delegates to <c>GET /api/workflow/nodes</c>.</summary>
    [HttpGet("/api/components")]
    public IActionResult GetComponentsLegacy() => GetNodeDefinitions();

    private bool IsKnownTriggerFilter(string t) => _registry.Get(t) is not null;

    // ── Workflow Design Governance: Safety Analysis ───────────────────────────

    /// <summary>
    /// Analyses a workflow for safety-relevant characteristics: dangerous nodes,
    /// armed-required nodes, side-effect-heavy nodes and required confirmations.
    /// The workflow must be structurally valid before this endpoint will succeed.
    /// </summary>
    [HttpPost("/api/workflow/safety-analysis")]
    public IActionResult AnalyzeSafety([FromBody] SafetyAnalysisRequest req)
    {
        // Missing JSON gives 400, while parse failures and invalid workflows give 422.
        if (string.IsNullOrWhiteSpace(req.WorkflowJson))
            return BadRequest(new { error = "WorkflowJson is required." });

        WorkflowDefinition wf;
        try
        {
            wf = _engine.ParseWorkflow(req.WorkflowJson);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Workflows] Safety analysis failed: JSON parse error.");
            return UnprocessableEntity(new { error = $"JSON parse error: {ex.Message}" });
        }

        var inspection = _registry.InspectWorkflow(wf);
        // Analysis runs only on a workflow that passes the same inspection as ValidateWorkflow;
        // otherwise the response is 422 with those errors.
        if (!inspection.IsValid)
            return UnprocessableEntity(new { error = "Workflow must be valid before safety analysis can be performed.", errors = inspection.Errors });

        // The safety report is copied field by field into the API response model.
        var report = _registry.AnalyzeWorkflowSafety(wf);
        var resp = new Dalsavik.Api.Models.SafetyReportResponse
        {
            IsSafe              = report.IsSafe,
            RiskSummary         = report.RiskSummary,
            DangerousNodes      = report.DangerousNodes,
            ArmedRequiredNodes  = report.ArmedRequiredNodes,
            SideEffectNodes     = report.SideEffectNodes,
            ExternalIntegrationNodes = report.ExternalIntegrationNodes,
            RequiredConfirmations    = report.RequiredConfirmations,
        };
        return Ok(resp);
    }

    // ── Task Scheduling: trigger type catalog ────────────────────────────────

    /// <summary>Returns all available trigger type definitions for the Flutter task-panel UI.</summary>
    [HttpGet("/api/triggers")]
    public IActionResult GetTriggers() =>
        Ok(_triggerDefs.Select(t => new
        {
            id          = t.TypeId,
            title       = t.Title,
            icon        = t.Icon,
            color       = t.Color,
            description = t.Description,
            properties  = t.Properties,
        }));
}
