using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// A device health transition, broadcast on the event bus when a device instance's
/// <see cref="DeviceHealthStatus"/> changes.
/// Routed to workflows via trigger.deviceHealth at match time.
/// Firing should be deliberately small; vibration/sensor noise must be tamed at the
/// optional IHealthReporter, not here.
/// </summary>
public sealed class DeviceHealthEvent
{
    /// <summary>
    /// Stable identity of the NX-004 instance being reported on — the same token
    /// conveyor.status reports in its message body. Matched 1:1 against
    /// trigger.deviceHealth's deviceInstanceId field.
    /// </summary>
    public string DeviceInstanceId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// PreviousStatus and CurrentStatus are carried side by side so a consumer can see both ends of
    /// the transition.
    /// </summary>
    public DeviceHealthStatus PreviousStatus { get; init; }
    public DeviceHealthStatus CurrentStatus { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// UTC, stamped when the event object is built.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
