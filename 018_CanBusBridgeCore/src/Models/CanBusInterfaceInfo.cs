namespace CanBusBridge.Core.Models;

/// <summary>Metadata about a CAN network interface.</summary>
public sealed record CanBusInterfaceInfo
{
    /// <summary>OS interface name (e.g. vcan0, can0).</summary>
    public required string Name { get; init; }

    /// <summary>True when the interface is administratively up.</summary>
    public bool IsUp { get; init; }

    /// <summary>True for virtual CAN (vcan) interfaces.</summary>
    public bool IsVirtual { get; init; }

    /// <summary>True when CAN FD is supported/configured.</summary>
    public bool SupportsCanFd { get; init; }

    /// <summary>Bitrate when available.</summary>
    public int? Bitrate { get; init; }
}
