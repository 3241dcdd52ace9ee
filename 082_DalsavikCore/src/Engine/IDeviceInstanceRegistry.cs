using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

public interface IDeviceInstanceRegistry
{
    DeviceInstance? Get(string deviceInstanceId);
    IReadOnlyList<DeviceInstance> GetAll();
    void Register(DeviceInstance device);
    void Update(DeviceInstance device);
    bool Remove(string deviceInstanceId);

    /// <summary>
    /// Records a potentially changed health status for a device instance.
    /// Publishes a <see cref="DeviceHealthEvent"/> only when the status differs from the stored value.
    /// No-op if the device ID is unknown (logs a warning).
    /// </summary>
    /// <param name="deviceInstanceId">The device instance to update.</param>
    /// <param name="newStatus">The new health status.</param>
    /// <param name="reason">Optional short description of why this status was determined.</param>
    DeviceHealthEvent? UpdateHealth(string deviceInstanceId, DeviceHealthStatus newStatus, string? reason = null);

    /// <summary>Registers a handler to receive <see cref="DeviceHealthEvent"/> notifications.</summary>
    void OnHealthChanged(Action<DeviceHealthEvent> handler);
}
