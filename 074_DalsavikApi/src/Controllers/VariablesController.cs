/*
 * Serves HTTP endpoints that read and delete the stored variables of one workflow, with the
 * workflow id taken from the route. Every action first resolves the caller through
 * AuthorizationHelper.Require and then loads the workflow, so an unknown workflow yields 404
 * before the variable store is touched. The two read actions return data directly. The two delete
 * actions ask for the Designer or Admin role, change the store through IVariableStore and then
 * write an audit event naming the actor, the request IP and the workflow name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/workflows/{workflowId:int}/variables")]
public class VariablesController : ControllerBase
{
    private readonly IVariableStore         _variableStore;
    private readonly IWorkflowRepository    _workflowRepo;
    private readonly IUserSessionService    _sessions;
    private readonly SqliteAuditLog         _auditLog;
    private readonly ILogger<VariablesController> _logger;

    public VariablesController(
        IVariableStore variableStore,
        IWorkflowRepository workflowRepo,
        IUserSessionService sessions,
        SqliteAuditLog auditLog,
        ILogger<VariablesController> logger)
    {
        _variableStore = variableStore;
        _workflowRepo  = workflowRepo;
        _sessions      = sessions;
        _auditLog      = auditLog;
        _logger        = logger;
    }

    /// <summary>List all persisted variables for a workflow.</summary>
    [HttpGet]
    public async Task<IActionResult> List(int workflowId, CancellationToken ct)
    {
        // No role list is passed here, unlike the delete actions, which name Designer and Admin.
        // If Require gives neither a failure result nor an actor, a 401 is built locally, so the
        // action never goes on with a null actor.
        var (actor, authFail) = AuthorizationHelper.Require(Request, _sessions);
        if (authFail != null || actor == null)
            return authFail ?? Unauthorized(new { error = "Authentication required." });

        // The workflow lookup takes no cancellation token; only the variable store calls below
        // receive ct.
        var wf = await _workflowRepo.GetByIdAsync(workflowId);
        if (wf == null)
            return NotFound(new { error = $"Workflow {workflowId} not found." });

        var vars = await _variableStore.ListAsync(workflowId, ct);
        // Projects each entry to key, value and updatedAt, so the response shape does not depend
        // on the stored type's other members.
        var dto  = vars.Select(v => new { key = v.Key, value = v.Value, updatedAt = v.UpdatedAt });
        return Ok(dto);
    }

    /// <summary>Get a single variable by key.</summary>
    [HttpGet("{key}")]
    public async Task<IActionResult> Get(int workflowId, string key, CancellationToken ct)
    {
        var (actor, authFail) = AuthorizationHelper.Require(Request, _sessions);
        if (authFail != null || actor == null)
            return authFail ?? Unauthorized(new { error = "Authentication required." });

        var wf = await _workflowRepo.GetByIdAsync(workflowId);
        if (wf == null)
            return NotFound(new { error = $"Workflow {workflowId} not found." });

        // A null result is treated as a missing key and answered with a 404 that names both the
        // key and the workflow.
        var value = await _variableStore.GetAsync(workflowId, key, ct);
        if (value == null)
            return NotFound(new { error = $"Variable '{key}' not found for workflow {workflowId}." });

        return Ok(new { key, value });
    }

    /// <summary>Delete a single variable.</summary>
    [HttpDelete("{key}")]
    public async Task<IActionResult> Delete(int workflowId, string key, CancellationToken ct)
    {
        // Logged before authorization, so rejected delete attempts also appear in the log.
        _logger.LogInformation("[Variables] Delete workflowId={WorkflowId} key='{Key}'", workflowId, key);

        var (actor, authFail) = AuthorizationHelper.Require(Request, _sessions,
            UserRole.Designer, UserRole.Admin);
        if (authFail != null || actor == null)
            return authFail ?? Unauthorized(new { error = "Authentication required." });

        var wf = await _workflowRepo.GetByIdAsync(workflowId);
        if (wf == null)
            return NotFound(new { error = $"Workflow {workflowId} not found." });

        // Checked before deleting so that deleting an absent key answers 404 rather than 204.
        var existing = await _variableStore.GetAsync(workflowId, key, ct);
        if (existing == null)
            return NotFound(new { error = $"Variable '{key}' not found for workflow {workflowId}." });

        await _variableStore.DeleteAsync(workflowId, key, ct);

        // Written only after DeleteAsync returns. The ResourceId joins workflow and key, so
        // workflow 7 with key retries is recorded as 7/retries. A null remote address is stored as
        // unknown.
        _auditLog.TryRecord(new AuditEvent
        {
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            Action       = "VariableDelete",
            ResourceType = "WorkflowVariable",
            ResourceId   = $"{workflowId}/{key}",
            IpAddress    = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Outcome      = "Success",
            Detail       = $"Deleted variable '{key}' from workflow {workflowId} ('{wf.Name}').",
        });

        return NoContent();
    }

    /// <summary>Delete all variables for a workflow.</summary>
    [HttpDelete]
    public async Task<IActionResult> DeleteAll(int workflowId, CancellationToken ct)
    {
        _logger.LogInformation("[Variables] DeleteAll workflowId={WorkflowId}", workflowId);

        var (actor, authFail) = AuthorizationHelper.Require(Request, _sessions,
            UserRole.Designer, UserRole.Admin);
        if (authFail != null || actor == null)
            return authFail ?? Unauthorized(new { error = "Authentication required." });

        var wf = await _workflowRepo.GetByIdAsync(workflowId);
        if (wf == null)
            return NotFound(new { error = $"Workflow {workflowId} not found." });

        // Each listed key is deleted by its own DeleteAsync call, and the calls are awaited one
        // after another. An empty list deletes nothing, yet still records an audit event and
        // returns cleared = 0.
        var vars = await _variableStore.ListAsync(workflowId, ct);
        foreach (var v in vars)
            await _variableStore.DeleteAsync(workflowId, v.Key, ct);

        _auditLog.TryRecord(new AuditEvent
        {
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            Action       = "VariableClearAll",
            ResourceType = "WorkflowVariable",
            ResourceId   = workflowId.ToString(),
            IpAddress    = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Outcome      = "Success",
            Detail       = $"Cleared {vars.Count} variable(s) from workflow {workflowId} ('{wf.Name}').",
        });

        // The count comes from the list read before deleting, so with 3 listed keys the response
        // reports cleared = 3.
        return Ok(new { workflowId, cleared = vars.Count });
    }
}
