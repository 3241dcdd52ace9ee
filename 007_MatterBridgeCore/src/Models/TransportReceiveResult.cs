using System.Net;

namespace MatterBridge.Core.Models;

/// <summary>
/// Represents the result of receiving a datagram from a transport.
/// </summary>
public sealed record TransportReceiveResult(
    int BytesReceived,
    IPAddress RemoteAddress,
    int RemotePort,
    ReadOnlyMemory<byte> Payload,
    DateTimeOffset ReceivedAt,
    bool IsSuccess = true,
    string? Error = null);
