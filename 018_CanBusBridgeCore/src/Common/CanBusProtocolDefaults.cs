namespace CanBusBridge.Core.Common;

/// <summary>
/// Convenience values used by the bridge core and transports.
/// </summary>
public static class CanBusProtocolDefaults
{
    /// <summary>
    /// Maximum payload length for classic CAN frames.
    /// </summary>
    public const int StandardCanMaxDataLength = 8;

    /// <summary>
    /// Maximum payload length for CAN FD frames.
    /// </summary>
    public const int CanFdMaxDataLength = 64;

    /// <summary>
    /// Default socket receive buffer size.
    /// </summary>
    public const int DefaultReceiveBufferSize = 4096;

    /// <summary>
    /// Default bounded channel capacity for received frames.
    /// </summary>
    public const int DefaultReceiveQueueCapacity = 1024;

    /// <summary>
    /// Default reconnect delay in milliseconds.
    /// </summary>
    public const int DefaultReconnectDelayMs = 1000;

    /// <summary>
    /// Maximum supported reconnect delay in milliseconds.
    /// </summary>
    public const int MaxReconnectDelayMs = 30000;

    /// <summary>
    /// Default virtual interface prefix.
    /// </summary>
    public const string VirtualInterfacePrefix = "vcan";
}
