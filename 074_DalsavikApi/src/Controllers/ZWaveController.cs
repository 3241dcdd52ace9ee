/*
 * Exposes Z-Wave hub diagnostics and the start of inclusion over HTTP. Each action forwards to
 * ZWaveDiagnosticsService with a base URL on the loopback address at a port the caller chooses,
 * which defaults to 8091. Both actions reshape the service result into a small anonymous object
 * rather than returning it directly.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services.ZWave;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/zwave")]
public class ZWaveController : ControllerBase
{
    private readonly ZWaveDiagnosticsService _diagnostics;
    private readonly IUserSessionService _sessions;
    private readonly ILogger<ZWaveController> _log;

    public ZWaveController(
        ZWaveDiagnosticsService diagnostics,
        IUserSessionService sessions,
        ILogger<ZWaveController> logger)
    {
        _diagnostics = diagnostics;
        _sessions    = sessions;
        _log = logger;
    }

    [HttpGet("diagnostics")]
    public async Task<IActionResult> GetDiagnostics(
        [FromQuery] int zwavePort = 8091,
        CancellationToken ct = default)
    {
        // Ports outside the TCP range 1–65535 are rejected before any URL is built, so 0 or 70000
        // both return 400.
        if (zwavePort < 1 || zwavePort > 65535) return BadRequest(new { error = "Invalid port." });

        _log.LogDebug("[ZWaveController] GetDiagnostics called. Port={Port}", zwavePort);
        var baseUrl = $"http://127.0.0.1:{zwavePort}";

        var result = await _diagnostics.GetDiagnosticsAsync(baseUrl, ct);
        _log.LogDebug("[ZWaveController] GetDiagnostics result: HubState={State}", result.HubState);
        // From the technical details only the version is sent, and technical is null when the
        // service returned none.
        return Ok(new { 
            hubState = result.HubState,
            inclusionActive = result.InclusionActive,
            technical = result.Technical == null ? null : new {
                version = result.Technical.Version
            }
        });
    }

    [HttpPost("start-inclusion")]
    public async Task<IActionResult> StartInclusion(
        [FromQuery] int zwavePort = 8091,
        CancellationToken ct = default)
    {
        var baseUrl = $"http://127.0.0.1:{zwavePort}";

        var result = await _diagnostics.StartInclusionAsync(baseUrl, ct);
        // Only the hub state and the inclusion flag are returned, without any technical details.
        return Ok(new { 
            hubState = result.HubState,
            inclusionActive = result.InclusionActive
        });
    }
}
