using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Diagnostic log-capture endpoints.
/// <para>
/// Mounted at <c>/api/debug</c>.
/// </para>
/// </summary>
[ApiController]
[Route("api/debug")]
public sealed class DebugLogsController : ControllerBase
{
    private readonly AgentLogExportService _logExport;
    private readonly IUserSessionService _sessions;
    private readonly IUserRegistry _users;

    public DebugLogsController(AgentLogExportService logExport, IUserSessionService sessions, IUserRegistry users)
    {
        _logExport = logExport;
        _sessions  = sessions;
        _users     = users;
    }

    /// <summary>
    /// Zip of the Api's own log files plus each runtime agent's logs, activity and commands for
    /// the last <paramref name="days"/> days. Each caller gets the agents of their own account.
    /// </summary>
    [HttpGet("logs/export")]
    public async Task<IActionResult> ExportLogs([FromQuery] string? agentId = null, [FromQuery] int days = 7)
    {
        // Require returns either a user or a ready-made denial result, and a denial is returned as
        // it stands.
        var (user, denied) = AuthorizationHelper.Require(Request, _sessions);
        if (denied is not null) return denied;
        // The owner id decides which agents' logs go into the zip, keeping each account to its own
        // agents.
        var owner = await AccountAccess.ResolveRegistryOwnerIdAsync(HttpContext, _sessions, _users);
        var zip = _logExport.CreateZip(agentId ?? string.Empty, days, owner);
        // The file name uses the UTC date, which can differ from the caller's local date near
        // midnight.
        return File(zip, "application/zip", $"dalsavik-debug-logs-{DateTime.UtcNow:yyyy-MM-dd}.zip");
    }
}
