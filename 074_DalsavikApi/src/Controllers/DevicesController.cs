/*
 * Serves the device endpoints: listing and fetching registered devices, registering a device bound
 * to a connector, and changing a device's health status. Each action reads from or writes to the
 * device registry. The list and single-device queries hide the Unbound placeholder entry.
 * Registration stores a new device with Unknown health and turns on the device-health feature
 * flag. A health update goes to the registry first, and the notifier is called only when the
 * registry reports an actual change.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Automation device management — register devices bound to a connector, update
/// health status.
/// Mounted at <c>/api/devices</c>.
/// </summary>
[ApiController]
[Route("api/devices")]
public class DevicesController : ControllerBase
{
    private readonly IDeviceInstanceRegistry _registry;
    private readonly IExecutionNotifier      _notifier;
    private readonly IUserSessionService     _sessions;
    private readonly IStudioFeatureService   _features;
    private readonly ILogger<DevicesController> _log;

    public DevicesController(
        IDeviceInstanceRegistry registry,
        IExecutionNotifier notifier,
        IUserSessionService sessions,
        IStudioFeatureService features,
        ILogger<DevicesController> logger)
    {
        _registry  = registry;
        _notifier  = notifier;
        _sessions  = sessions;
        _features  = features;
        _log       = logger;
    }

    // ── Queries ───────────────────────────────────────────────────────────────

    [HttpGet]
    public IActionResult GetAll()
    {
        // The Unbound placeholder is stored in the registry like a real device, so it is filtered
        // out by comparing ids.
        var devices = _registry.GetAll()
            .Where(d => d.DeviceInstanceId != DeviceInstance.Unbound.DeviceInstanceId)
            .Select(d => MapToDto(d));

        return Ok(devices);
    }

    [HttpGet("{id}")]
    public IActionResult GetOne(string id)
    {
        var d = _registry.Get(id);
        // A lookup that lands on the Unbound placeholder gets the same 404 as an id that is not
        // registered.
        if (d is null || d.DeviceInstanceId == DeviceInstance.Unbound.DeviceInstanceId)
            return NotFound(new { error = $"Device '{id}' not found." });

        return Ok(MapToDto(d));
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    [HttpPost]
    public IActionResult Register([FromBody] RegisterDeviceRequest req)
    {
        // These checks reject null, empty and whitespace-only values, so the Trim calls below
        // never run on null.
        if (string.IsNullOrWhiteSpace(req.DeviceInstanceId))
            return BadRequest(new { error = "DeviceInstanceId is required." });
        if (string.IsNullOrWhiteSpace(req.ConnectorId))
            return BadRequest(new { error = "ConnectorId is required." });

        // The ids are trimmed, but a null DisplayName falls back to the untrimmed
        // DeviceInstanceId. For example, id " pump-1 " is stored as "pump-1" with the display name
        // " pump-1 ".
        var device = new DeviceInstance
        {
            DeviceInstanceId = req.DeviceInstanceId.Trim(),
            ConnectorId      = req.ConnectorId.Trim(),
            DisplayName      = req.DisplayName?.Trim() ?? req.DeviceInstanceId,
            Configuration    = req.Configuration ?? new Dictionary<string, object>(),
            HealthStatus     = DeviceHealthStatus.Unknown,
        };

        _log.LogInformation("[Devices] Register device '{Id}' connector={Connector} name='{Name}'",
            device.DeviceInstanceId, device.ConnectorId, device.DisplayName);
        _registry.Register(device);
        // The returned task is discarded without being awaited, so the response never waits for it
        // or sees any exception it throws.
        _ = _features.EnableAsync("Features.DeviceHealth.Enabled");

        return Ok(MapToDto(device));
    }

    [HttpPut("{id}/health")]
    public async Task<IActionResult> UpdateHealth(
        string id, [FromBody] UpdateDeviceHealthRequest req, CancellationToken ct)
    {
        _log.LogDebug("[Devices] UpdateHealth device='{Id}' newStatus={Status}", id, req.Status);

        if (!Enum.TryParse<DeviceHealthStatus>(req.Status, ignoreCase: true, out var status))
            return BadRequest(new { error = $"Invalid status '{req.Status}'. Valid values: {string.Join(", ", Enum.GetNames<DeviceHealthStatus>())}" });

        var healthEvent = _registry.UpdateHealth(id, status, req.Reason?.Trim());
        // A null event means either that the status did not change or that the device is unknown,
        // and the second lookup tells these apart.
        if (healthEvent is null)
        {
            var existing = _registry.Get(id);
            if (existing is null)
                return NotFound(new { error = $"Device '{id}' not found." });

            return Ok(new { message = "Status unchanged.", device = MapToDto(existing) });
        }

        // The registry has already applied the change, so a failed notification is only logged and
        // the caller still gets success.
        try
        {
            await _notifier.DeviceHealthChangedAsync(healthEvent);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "[DevicesController] DeviceHealthChanged notification failed for device '{Id}': {Msg}",
                id, ex.Message);
        }

        // The device is re-read so the response shows the stored state after the update.
        return Ok(new { message = "Health updated.", device = MapToDto(_registry.Get(id)!) });
    }

    // ── Mapping ───────────────────────────────────────────────────────────────

    private static object MapToDto(DeviceInstance d) => new
    {
        deviceInstanceId  = d.DeviceInstanceId,
        connectorId       = d.ConnectorId,
        displayName       = d.DisplayName,
        configuration     = (Dictionary<string, object>)d.Configuration,
        currentState      = d.CurrentState,
        healthStatus      = d.HealthStatus.ToString(),
        lastSeenAt        = d.LastSeenAt,
        healthChangedAt   = d.HealthChangedAt,
        healthReason      = d.HealthReason,
        profileId         = d.ProfileId,
    };
}

// ── Request models ────────────────────────────────────────────────────────────

public sealed class RegisterDeviceRequest
{
    /// <summary>
    /// Register rejects requests where either of these two properties is null or blank.
    /// </summary>
    public string DeviceInstanceId { get; set; }
    public string ConnectorId      { get; set; }
    public string? DisplayName     { get; set; }
    public Dictionary<string, object>? Configuration { get; set; }
}

public sealed class UpdateDeviceHealthRequest
{
    /// <summary>The name of a DeviceHealthStatus enum value (case-insensitive).</summary>
    public string  Status { get; set; } = string.Empty;
    /// <summary>
    /// Reason is optional; it is trimmed when present and passed on as null when absent.
    /// </summary>
    public string? Reason { get; set; }
}
