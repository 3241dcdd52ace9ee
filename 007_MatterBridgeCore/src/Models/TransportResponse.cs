using System;

namespace MatterBridge.Core.Models;

/// <summary>
/// Represents the result of sending a datagram over a transport.
/// </summary>
public sealed record TransportResponse(
    int BytesSent,
    DateTimeOffset SentAt,
    bool IsSuccess = true,
    string? Error = null);
