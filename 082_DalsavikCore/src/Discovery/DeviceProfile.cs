namespace Dalsavik.Core.Discovery;

/// <summary>
/// A device profile identifies a known embedded application deployed on a device
/// (e.g. OpenHasp, Tasmota) and knows which capabilities it exposes so the
/// Structure Discovered Line Follower can pick the correct ConnectorId.
/// </summary>
public sealed class DeviceProfile
{
    /// <summary>Unique profile identifier e.g. "OpenHasp", "Tasmota", "Shelly".</summary>
    public string ProfileId { get; init; } = string.Empty;

    /// <summary>Human-readable name shown in Studio.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Brief description of the device type.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Emoji icon shown in the device cards, e.g. "💡", "🔌".</summary>
    public string Icon { get; init; } = "📦";

    /// <summary>
    /// Capability strings the device profile exposes.
    /// E.g. OpenHasp: ["screen"], Tasmota: ["power-switch"].
    /// Line follower uses this to pick the right connector.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
}
