using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Public endpoint called by connector-side heartbeat callers.
///
/// Flow: caller → POST /api/device-heartbeat/{deviceId} →
/// registry updates LastSeenAt → IHeartbeatAdapter.RecordHeartbeat wakes
/// the waiting adapters.
///
/// SECURITY: anonymous. Anyone who can reach this endpoint can ping any
/// registered device.
/// </summary>
[ApiController]
[Route("api/device-heartbeat")]
public class DeviceHeartbeatController : ControllerBase
{
    private readonly IHeartbeatAdapterRegistry _adapters;
    private readonly IDeviceInstanceRegistry _registry;

    public DeviceHeartbeatController(
        IHeartbeatAdapterRegistry adapters,
        IDeviceInstanceRegistry registry)
    {
        _adapters = adapters;
        _registry = registry;
    }

    /// <summary>
    /// Record a heartbeat for the named device. Body is intentionally empty.
    /// </summary>
    [HttpPost("{deviceId}")]
    public IActionResult RecordHeartbeat(string deviceId)
    {
        var dev = _registry.Get(deviceId);
        // The Unbound placeholder is answered as unregistered, so it can never be marked as seen.
        if (dev is null || dev.DeviceInstanceId == DeviceInstance.Unbound.DeviceInstanceId)
            return NotFound(new { error = $"Device '{deviceId}' not registered." });

        dev.LastSeenAt = DateTime.UtcNow;
        _registry.Update(dev);

        // Wake every attached HTTP-protocol adapter for this device.
        foreach (var adapter in _adapters.GetAdapters(deviceId))
        {
            // This is an exact, case-sensitive match, so an adapter reporting "http" is skipped.
            // Each call reads the clock again, so the time it receives can be slightly later than
            // LastSeenAt.
            if (adapter.ProtocolType == "HTTP")
                adapter.RecordHeartbeat(DateTime.UtcNow);
        }

        return NoContent();
    }
}
