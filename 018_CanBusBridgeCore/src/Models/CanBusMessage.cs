namespace CanBusBridge.Core.Models;

/// <summary>Represents a received or transmitted CAN bus frame.</summary>
public sealed record CanBusMessage
{
    /// <summary>Arbitration ID (11-bit standard or 29-bit extended).</summary>
    public required uint Id { get; init; }

    /// <summary>Hex representation of the ID.</summary>
    public required string IdHex { get; init; }

    /// <summary>Payload as hex.</summary>
    public required string DataHex { get; init; }

    /// <summary>Payload length in bytes.</summary>
    public required int Length { get; init; }

    /// <summary>Frame timestamp.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>True when the frame uses extended 29-bit addressing.</summary>
    public required bool IsExtended { get; init; }

    /// <summary>True when the frame is a remote transmission request.</summary>
    public required bool IsRemote { get; init; }

    /// <summary>True when the frame is a CAN FD frame.</summary>
    public bool IsCanFd { get; init; }

    /// <summary>Interface the frame belongs to.</summary>
    public string InterfaceName { get; init; } = string.Empty;
}

/// <summary>
/// Discovery snapshot of a CAN node/ID observed on the bus.
/// </summary>
public sealed record CanBusDeviceDiscovered
{
    /// <summary>Interface name (e.g. vcan0).</summary>
    public required string InterfaceName { get; init; }

    /// <summary>Observed CAN ID.</summary>
    public required uint CanId { get; init; }

    /// <summary>Hex representation of <see cref="CanId"/>.</summary>
    public required string CanIdHex { get; init; }

    /// <summary>True for extended 29-bit IDs.</summary>
    public bool IsExtended { get; init; }

    /// <summary>Frames observed during passive discovery.</summary>
    public int MessageCount { get; init; }

    /// <summary>First observation timestamp.</summary>
    public DateTimeOffset FirstSeen { get; init; }

    /// <summary>Most recent observation timestamp.</summary>
    public DateTimeOffset LastSeen { get; init; }

    /// <summary>Last payload seen for this ID.</summary>
    public string LastDataHex { get; init; } = string.Empty;
}
