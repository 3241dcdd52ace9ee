/*
 * Immutable description of one device's status change, with every value set once through init
 * accessors.
 */
namespace Dalsavik.Connectors.Infrastructure.Triggers;

public sealed class DeviceHealthTriggerPayload
{
    public DateTime Timestamp { get; init; }
    public string DeviceInstanceId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string PreviousStatus { get; init; } = string.Empty;
    public string CurrentStatus { get; init; } = string.Empty;
    /// <summary>
    /// Reason is the only nullable member; the string members default to empty, not null.
    /// </summary>
    public string? Reason { get; init; }
}
