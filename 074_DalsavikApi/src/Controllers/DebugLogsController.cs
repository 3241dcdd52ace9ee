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

    public DebugLogsController(AgentLogExportService logExport, IUserSessionService sessions)
    {
        _logExport = logExport;
        _sessions  = sessions;
    }
}
