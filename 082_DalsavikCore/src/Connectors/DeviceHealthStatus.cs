namespace Dalsavik.Core.Connectors;

/// <summary>
/// UI-facing health sub-status for configured automation devices / connector instances.
/// </summary>
public enum DeviceHealthStatus
{
    /// <summary>
    /// Default state until a probe or event reports health.
    /// </summary>
    Unknown,
    Healthy,
    Degraded,
    Unreachable,
    Offline,
    Unhealthy = Unreachable, Error = Unreachable
}
