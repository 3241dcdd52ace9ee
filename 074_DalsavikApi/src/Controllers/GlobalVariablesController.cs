/*
 * Serves HTTP endpoints that list, read, set, delete and clear global variables, all kept in the
 * variable store under the one scope id GlobalVariableScope.WorkflowId. Each action first resolves
 * the caller with AuthorizationHelper.Require. Reads accept any signed-in user, while the three
 * write actions also pass the ReadWrite and Admin roles. Each write action records an audit event
 * only after its store call returns.
 */
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Microsoft.AspNetCore.Mvc;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// CRUD for global workflow variables — shared across all workflows.
/// Write operations require an authenticated user with a write-capable role.
/// </summary>
[ApiController]
[Route("api/global-variables")]
public class GlobalVariablesController : ControllerBase
{
    private IVariableStore                            _variableStore;
    private IUserSessionService                       _sessions;
    private SqliteAuditLog                            _auditLog;
    private ILogger<GlobalVariablesController>         _logger;

    public GlobalVariablesController(
        IVariableStore variableStore,
        IUserSessionService sessions,
        SqliteAuditLog auditLog,
        ILogger<GlobalVariablesController> logger)
    {
        _variableStore = variableStore;
        _sessions      = sessions;
        _auditLog      = auditLog;
        _logger        = logger;
    }

    // ── List global variables ─────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var (actor, forbid) = AuthorizationHelper.Require(Request, _sessions);
        // If Require produced a result, that result is returned as is. Unauthorized with a JSON
        // error is the fallback when there is neither a result nor an actor.
        if (forbid is not null || actor is null) return forbid ?? Unauthorized(new { error = "Authentication required." });

        // Only key, value and updatedAt are sent back, projected from each stored entry.
        var vars = await _variableStore.ListAsync(GlobalVariableScope.WorkflowId, ct);
        return Ok(vars.Select(v => new { key = v.Key, value = v.Value, updatedAt = v.UpdatedAt }));
    }

    // ── Get one variable ──────────────────────────────────────────────────

    [HttpGet("{key}")]
    public async Task<IActionResult> Get(string key, CancellationToken ct)
    {
        var (actor, forbid) = AuthorizationHelper.Require(Request, _sessions);
        if (forbid is not null || actor is null) return forbid ?? Unauthorized(new { error = "Authentication required." });

        var val = await _variableStore.GetAsync(GlobalVariableScope.WorkflowId, key, ct);
        // A null from the store means the key is absent. An empty string value is still a hit and
        // returns 200.
        return val is null ? NotFound() : Ok(new { key, value = val, scope = "global" });
    }

    // ── Set a variable ────────────────────────────────────────────────────

    [HttpPut("{key}")]
    public async Task<IActionResult> Set(
        string key, [FromBody] SetVariableRequest body, CancellationToken ct)
    {
            var (actor, forbid) = AuthorizationHelper.Require(Request, _sessions,
                Dalsavik.Core.Engine.UserRole.ReadWrite, Dalsavik.Core.Engine.UserRole.Admin);
            if (forbid is not null || actor is null) return forbid ?? Unauthorized(new { error = "Authentication required." });

        // This check runs after authorization, so an unauthenticated caller gets the auth result
        // even for a blank key.
        if (string.IsNullOrWhiteSpace(key)) return BadRequest(new { error = "Key is required." });

        // A missing body or a null Value stores an empty string, so a bodyless PUT blanks the
        // variable instead of failing.
        var value = body?.Value ?? string.Empty;
        // Only the stored key is trimmed. The log, audit and response use the key as sent, and Get
        // and Delete do not trim. For example, " a " is stored as "a" but reported back as " a ".
        await _variableStore.SetAsync(GlobalVariableScope.WorkflowId, key.Trim(), value, ct);

        _logger.LogInformation("[GlobalVariables] Set key='{Key}' by {User}", key, actor.UserId);
        // The IP address falls back to "unknown" when the connection has no remote address.
        _auditLog.TryRecord(new AuditEvent
        {
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            Action       = "GlobalVariableSet",
            ResourceType = "GlobalVariable",
            ResourceId   = key,
            IpAddress    = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Outcome      = "Success",
            Detail       = $"Set global variable '{key}'.",
        });

        return Ok(new { key, value, scope = "global" });
    }

    // ── Delete a variable ─────────────────────────────────────────────────

    [HttpDelete("{key}")]
    public async Task<IActionResult> Delete(string key, CancellationToken ct)
    {
            var (actor, forbid) = AuthorizationHelper.Require(Request, _sessions,
                Dalsavik.Core.Engine.UserRole.ReadWrite, Dalsavik.Core.Engine.UserRole.Admin);
            if (forbid is not null || actor is null) return forbid ?? Unauthorized(new { error = "Authentication required." });

        // The lookup comes first so that a missing key yields 404 with a message rather than a
        // 204.
        var existing = await _variableStore.GetAsync(GlobalVariableScope.WorkflowId, key, ct);
        if (existing is null) return NotFound(new { error = $"Global variable '{key}' not found." });

        await _variableStore.DeleteAsync(GlobalVariableScope.WorkflowId, key, ct);

        _auditLog.TryRecord(new AuditEvent
        {
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            Action       = "GlobalVariableDelete",
            ResourceType = "GlobalVariable",
            ResourceId   = key,
            IpAddress    = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Outcome      = "Success",
            Detail       = $"Deleted global variable '{key}'.",
        });

        return NoContent();
    }

    // ── Clear all ─────────────────────────────────────────────────────────

    [HttpDelete]
    public async Task<IActionResult> DeleteAll(CancellationToken ct)
    {
            var (actor, forbid) = AuthorizationHelper.Require(Request, _sessions,
                Dalsavik.Core.Engine.UserRole.ReadWrite, Dalsavik.Core.Engine.UserRole.Admin);
            if (forbid is not null || actor is null) return forbid ?? Unauthorized(new { error = "Authentication required." });

        // Clearing lists every key, then deletes them one call at a time. If a delete throws
        // partway, the earlier keys stay deleted and no audit event is written.
        var vars = await _variableStore.ListAsync(GlobalVariableScope.WorkflowId, ct);
        foreach (var v in vars)
            await _variableStore.DeleteAsync(GlobalVariableScope.WorkflowId, v.Key, ct);

        // The count comes from the list taken before the deletes. An empty store still records an
        // event, with a count of 0.
        _auditLog.TryRecord(new AuditEvent
        {
            UserId       = actor.UserId,
            UserRole     = actor.Role.ToString(),
            Action       = "GlobalVariableClearAll",
            ResourceType = "GlobalVariable",
            ResourceId   = "all",
            IpAddress    = Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Outcome      = "Success",
            Detail       = $"Cleared {vars.Count} global variable(s).",
        });

        // The response reports the same pre-delete count as the audit detail.
        return Ok(new { deleted = vars.Count });
    }

    // ── Request DTO ───────────────────────────────────────────────────────

    public sealed class SetVariableRequest
    {
        /// <summary>
        /// Value defaults to empty when the JSON body omits it.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
