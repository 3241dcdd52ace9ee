namespace Dalsavik.Core.Connectors;

/// <summary>
/// Runtime state for a user-named device instance created against a connector type.
/// </summary>
public class DeviceInstance
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id with no dashes.
    /// </summary>
    public string DeviceInstanceId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Shared sentinel for steps with no bound device; callers must not mutate it since every use
    /// sees the same object.
    /// </summary>
    public static readonly DeviceInstance Unbound = new()
    {
        DeviceInstanceId = "__unbound__",
        ConnectorId = string.Empty,
        DisplayName = "Unbound",
        HealthStatus = DeviceHealthStatus.Unknown,
    };
    public string ConnectorId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Connector-specific config values (MQTT topic, IP address, etc.)</summary>
    public Dictionary<string, object?> Configuration { get; set; } = new();
    /// <summary>
    /// Starts as "idle" until runtime sets another state.
    /// </summary>
    public string CurrentState { get; set; } = "idle";
    /// <summary>
    /// Defaults to creation time in UTC, not the time the device was last actually heard from.
    /// </summary>
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

    /// <summary>Observed connectivity health (Unknown until a probe or device event sets it).</summary>
    public DeviceHealthStatus HealthStatus { get; set; } = DeviceHealthStatus.Unknown;

    /// <summary>UTC timestamp of the last health transition, or null if never recorded.</summary>
    public DateTime? HealthChangedAt { get; set; }

    /// <summary>Short reason for the current health state (e.g. "timeout", "401 unauthorized").</summary>
    public string? HealthReason { get; set; }

    /// <summary>Device profile ID that was used to create this instance, if any.</summary>
    public string? ProfileId { get; set; }

    /// <summary>
    /// The firmware adapter ID assigned to this device instance.
    /// Determines which firmware command set is used when executing device commands.
    /// Null means no firmware adapter is configured; capabilities will be unavailable.
    /// </summary>
    public string? FirmwareAdapterId { get; set; }
}
