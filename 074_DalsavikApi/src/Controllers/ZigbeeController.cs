/*
 * Controls a Zigbee setup over HTTP. Diagnostics and pairing go through ZigbeeDiagnosticsService
 * against a Zigbee2MQTT HTTP port on localhost. The service endpoints start, stop and report on
 * the Zigbee2MQTT process manager and the embedded MQTT broker. Starting brings up the broker
 * before the process, and stopping takes down the process before the broker. Device removal reads
 * a JSON body and maps the outcome from the service to 200 or 400.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services.Zigbee;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Request body for devices/remove; if a field is omitted, IeeeAddress defaults to an empty string
/// and Force to false.
/// </summary>
public record RemoveDeviceRequest
{
    public string IeeeAddress { get; init; } = "";
    public bool Force { get; init; }
}

[ApiController]
[Route("api/zigbee")]
public class ZigbeeController : ControllerBase
{
    private readonly ZigbeeDiagnosticsService _diagnostics;
    private readonly Zigbee2MqttProcessManager _processManager;
    private readonly EmbeddedMqttBrokerService _broker;
    private readonly IStudioFeatureService _features;
    private readonly IUserSessionService _sessions;
    private readonly ILogger<ZigbeeController> _log;

    public ZigbeeController(
        ZigbeeDiagnosticsService diagnostics,
        Zigbee2MqttProcessManager processManager,
        EmbeddedMqttBrokerService broker,
        IStudioFeatureService features,
        IUserSessionService sessions,
        ILogger<ZigbeeController> logger)
    {
        _diagnostics = diagnostics;
        _processManager = processManager;
        _broker = broker;
        _features = features;
        _sessions = sessions;
        _log = logger;
    }

    [HttpGet("diagnostics")]
    public async Task<IActionResult> GetDiagnostics(
        [FromQuery] int  z2mPort = 8080,
        CancellationToken ct = default)
    {
        // Ports outside 1–65535 return 400 before the diagnostics service is contacted.
        if (z2mPort < 1 || z2mPort > 65535) return BadRequest(new { error = "Invalid port." });

        _log.LogDebug("[ZigbeeController] GetDiagnostics called. Port={Port}", z2mPort);
        var baseUrl = $"http://localhost:{z2mPort}";

        var result = await _diagnostics.GetDiagnosticsAsync(baseUrl, ct);
        _log.LogDebug("[ZigbeeController] GetDiagnostics result: HubState={State}", result.HubState);
        return Ok(MapResult(result));
    }

    [HttpPost("permit-join")]
    public async Task<IActionResult> EnablePairing(
        [FromQuery] int  z2mPort = 8080,
        [FromQuery] int  seconds = 60,
        CancellationToken ct = default)
    {
        var baseUrl = $"http://localhost:{z2mPort}";

        // seconds is passed to the service as given and defaults to 60.
        var result = await _diagnostics.EnablePairingAsync(baseUrl, seconds, ct);
        return Ok(MapResult(result));
    }

    /// <summary>
    /// Both the diagnostics and the pairing responses share this shape, and confirmed is emitted as
    /// it is, so it serializes as null when a caller leaves it out.
    /// </summary>
    private static object MapResult(ZigbeeDiagnosticsResult r, bool? confirmed = null) => new
    {
        hubState = r.HubState,
        pairingActive = r.PairingActive,
        pairingSecondsLeft = r.PairingSecondsLeft,
        technical = r.Technical == null ? null : new
        {
            adapterType = r.Technical.AdapterType,
            channel = r.Technical.Channel,
            version = r.Technical.Version
        },
        confirmed,
        deviceCount = r.DeviceCount,
    };

    [HttpGet("service/status")]
    public IActionResult GetServiceStatus()
    {
        // status is the name of the process-manager enum value in lower case, so Running becomes
        // "running". The broker's state and startup error are reported next to it.
        return Ok(new
        {
            status = _processManager.Status.ToString().ToLowerInvariant(),
            pid = _processManager.ProcessId,
            startedAt = _processManager.StartedAt,
            lastError = _processManager.LastError,
            brokerRunning = _broker.IsRunning,
            brokerError = _broker.StartupError
        });
    }

    [HttpPost("service/start")]
    public async Task<IActionResult> StartService(CancellationToken ct)
    {
        // Start the embedded MQTT broker first (Zigbee2MQTT needs it)
        if (!_broker.IsRunning)
            await _broker.StartAsync(ct).ConfigureAwait(false);

        // This is read before starting so the response can tell the caller whether this call
        // started the process. Status is read again afterwards to report the state the start left
        // behind.
        var alreadyRunning = _processManager.Status == Zigbee2MqttStatus.Running;
        if (!alreadyRunning)
            await _processManager.StartAsync(ct).ConfigureAwait(false);

        return Ok(new { status = _processManager.Status.ToString().ToLowerInvariant(), alreadyRunning });
    }

    [HttpPost("service/stop")]
    public async Task<IActionResult> StopService()
    {
        // The process is stopped before the broker, which is the reverse of the order used when
        // starting.
        await _processManager.StopAsync().ConfigureAwait(false);
        await _broker.StopAsync().ConfigureAwait(false);

        return Ok(new { status = _processManager.Status.ToString().ToLowerInvariant() });
    }

    [HttpPost("devices/remove")]
    public async Task<IActionResult> RemoveDevice(
        [FromBody] RemoveDeviceRequest request,
        CancellationToken ct = default)
    {
        var result = await _diagnostics.RemoveDeviceAsync(request.IeeeAddress, request.Force, ct);
        // A failed removal returns 400 with the error text from the service, or with a generic
        // message when that text is null.
        if (result.Success)
            return Ok(new { status = "removed" });

        return BadRequest(new { error = result.Error ?? "Failed to remove device." });
    }
}
