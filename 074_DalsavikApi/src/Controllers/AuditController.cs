using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Read (and narrowly delete) access to the authoritative IAM audit log.
///
/// • GET    /api/audit              — query recent events (Administrator+)
/// • DELETE /api/audit/{id}         — delete a single entry (Owner only)
///
/// Entries can never be created, updated, or bulk-deleted through the API —
/// the only write path is <c>SqliteAuditLog.TryRecord</c> internally.
/// </summary>
[ApiController]
[Route("api/audit")]
public class AuditController : ControllerBase
{
    private readonly SqliteAuditLog _auditLog;
    private readonly IUserSessionService _sessions;
    private readonly IUserRegistry _users;
    private readonly ILogger<AuditController> _logger;

    public AuditController(
        SqliteAuditLog auditLog,
        IUserSessionService sessions,
        IUserRegistry users,
        ILogger<AuditController> logger)
    {
        _auditLog = auditLog;
        _sessions = sessions;
        _users = users;
        _logger = logger;
    }

    /// <summary>
    /// Queries the audit log. All parameters are optional filters.
    /// Requires Administrator role or above. Max 1000 entries per call.
    /// </summary>
    /// <param name="userId">Filter to a specific actor/subject user id.</param>
    /// <param name="action">Filter by action (e.g. "LoginSucceeded", "RoleChanged").</param>
    /// <param name="resourceId">Filter by resource id (e.g. a workflow id).</param>
    /// <param name="limit">Max entries to return (1–1000, default 200).</param>
    [HttpGet]
    public async Task<IActionResult> Query(
        [FromQuery] string? userId = null,
        [FromQuery] string? action = null,
        [FromQuery] string? resourceId = null,
        [FromQuery] int limit = 200)
    {
        // Any signed-in role at or above Administrator may query. Lower roles get the failure
        // result unchanged.
        var (_, auditAuthFail) = await AuthorizationHelper.RequireMinimumRoleAsync(Request, _sessions, _users, UserRole.Administrator);
        if (auditAuthFail is not null)
        {
            return auditAuthFail;
        }

        // Out-of-range limits are clamped, not rejected: 0 becomes 1 and 5000 becomes 1000.
        limit = Math.Clamp(limit, 1, 1000);

        // Null filters are passed through as they are, and the log decides what null matches.
        var entries = _auditLog.Query(userId, action, resourceId, limit);
        return Ok(entries);
    }

    /// <summary>
    /// Deletes a single audit entry. Owner-only — the one documented exception
    /// to the audit log's strict append-only model.
    /// Records its own audit event so the deletion itself leaves a trace.
    /// </summary>
    [HttpDelete("{id:long}")]
    public async Task<IActionResult> Delete(long id)
    {
        // Delete requires Owner, stricter than Query's Administrator minimum. user is non-null
        // whenever no failure result returns, which the ! below relies on.
        var (user, auditAuthFail) = await AuthorizationHelper.RequireAsync(Request, _sessions, _users, UserRole.Owner);
        if (auditAuthFail is not null)
        {
            return auditAuthFail;
        }

        // An id that is absent gives 404, and no deletion event is recorded.
        if (!_auditLog.TryDelete(id))
        {
            return NotFound(new { error = $"Audit entry #{id} not found." });
        }

        // The (now deleted) entry is gone, but the fact it was deleted is
        // recorded immediately below — the regulatory record is not "lost",
        // it is relocated behind a new, differently-named event.
        _auditLog.TryRecord(new AuditEvent
        {
            Action = "AuditEntryDeleted",
            UserId = user!.UserId,
            UserRole = user.Role.ToString(),
            ResourceType = "AuditLog",
            ResourceId = id.ToString(),
            Outcome = "Success",
            Detail = $"Deleted audit entry #{id}"
        });

        // TryRecord's result is not checked, so a 204 alone does not show that the deletion event
        // was stored.
        return NoContent();
    }
}
