namespace Dalsavik.Core.Discovery;

/// <summary>
/// A device found during ad-hoc discovery, already matched to a Structure Discovered profile.
/// </summary>
public sealed class DiscoveredDevice
{
    /// <summary>
    /// The discovery key emitted by the protocol connector.
    /// E.g. "http:192.168.1.42:80", "mqtt:sim-ui".
    /// </summary>
    public string DiscoveryKey { get; init; } = string.Empty;

    /// <summary>The protocol used to discover this device.</summary>
    public string Protocol { get; init; } = string.Empty;

    /// <summary>The address (IP, MQTT topic root, etc.) where the device was found.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Friendly name of the device, if available.</summary>
    public string? FriendlyName { get; init; }

    /// <summary>Protocol-specific metadata emitted by the connector.</summary>
    public Dictionary<string, string> Metadata { get; init; } = new();

    /// <summary>Timestamp of discovery.</summary>
    public DateTime DiscoveredAt { get; init; } = DateTime.UtcNow;

    // ── Enriched fields (populated by discovery services for BLE/WiFi/LoRa) ───

    /// <summary>Last-seen signal strength in dBm (negative = weaker). Null for non-RF discoveries.</summary>
    public int? SignalStrengthDbm { get; init; }

    /// <summary>Matched profile, or null if unrecognised.</summary>
    public string? ProfileId { get; init; }

    /// <summary>
    /// Structure Discovered connector ID the Studio will pre-select in the Structure Discovered Line Follower.
    /// Empty for unknown devices.
    /// </summary>
    public string SuggestedConnectorId { get; init; } = string.Empty;

    /// <summary>
    /// Optional override for which firmware adapter ID the line follower should
    /// pre-select. When null, the line follower derives the id from
    /// <see cref="SuggestedConnectorId"/> by stripping the "Structure Discovered" prefix.
    /// </summary>
    public string? SuggestedFirmwareAdapterId { get; init; }
}
