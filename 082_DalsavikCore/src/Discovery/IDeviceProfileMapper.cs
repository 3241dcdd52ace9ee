namespace Dalsavik.Core.Discovery;

/// <summary>
/// Converts a <see cref="DiscoveredDevice"/> from a specific protocol recogniser
/// into a Dalsavik <see cref="DeviceProfile"/>.
/// </summary>
public interface IDeviceProfileMapper
{
    /// <summary>
    /// Called for every discovered device handed to this mapper, and must always return a profile.
    /// </summary>
    DeviceProfile TryMap(DiscoveredDevice device);

    /// <summary>
    /// Returns the adapter ID to use when registering a device whose role is Unknown.
    /// Return <c>null</c> to fall back to ConnectionType-only lookup.
    /// Override in a mapper for transports that serve multiple adapter types (Serial, TCP/MQTT).
    /// </summary>
    string? TryDetectAdapterId(DiscoveredDevice device) => null;
}
