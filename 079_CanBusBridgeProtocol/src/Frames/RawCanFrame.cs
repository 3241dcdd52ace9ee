namespace CanBusBridge.Protocol.Frames;

/// <summary>
/// A raw CAN frame as decoded/encoded by the low-level codecs. Distinct from <see cref="CanBusBridge.Core.Models.CanBusMessage"/>
/// so that a change in SocketCAN/wire layout doesn't propagate into the shared domain model.
/// </summary>
public sealed record RawCanFrame
{
    public required uint Id { get; init; }
    /// <summary>
    /// Length is the array length, so ToMessage reports Length from it; for CAN FD it may reach 64
    /// bytes, otherwise 8.
    /// </summary>
    public required byte[] Data { get; init; }
    public bool IsExtended { get; init; }
    public bool IsRemote { get; init; }
    public bool IsCanFd { get; init; }
}
