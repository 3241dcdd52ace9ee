/*
 * Configures a continuous listen on one interface, with frame acceptance options, buffer and queue
 * sizes, and reconnect delay bounds, each defaulting from CanBusProtocolDefaults.
 */
namespace CanBusBridge.Core.Models.Workflow;

public sealed record CanBusListenRequest
{
    public required string InterfaceName { get; init; }
    public IReadOnlyList<CanBusIdFilter>? IdFilters { get; init; }
    /// <summary>
    /// By default extended IDs are accepted, while remote frames and CAN FD stay off.
    /// </summary>
    public bool AcceptExtendedIds { get; init; } = true;
    public bool AcceptRemoteFrames { get; init; }
    public bool UseCanFd { get; init; }
    public int ReceiveBufferSize { get; init; } = CanBusBridge.Core.Common.CanBusProtocolDefaults.DefaultReceiveBufferSize;
    public int ReceiveQueueCapacity { get; init; } = CanBusBridge.Core.Common.CanBusProtocolDefaults.DefaultReceiveQueueCapacity;
    /// <summary>
    /// Both delays are kept as TimeSpan values but start from millisecond constants.
    /// </summary>
    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromMilliseconds(CanBusBridge.Core.Common.CanBusProtocolDefaults.DefaultReconnectDelayMs);
    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromMilliseconds(CanBusBridge.Core.Common.CanBusProtocolDefaults.MaxReconnectDelayMs);
}
