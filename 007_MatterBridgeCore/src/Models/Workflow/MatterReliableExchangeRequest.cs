using System.Diagnostics.CodeAnalysis;

namespace MatterBridge.Core.Models.Workflow;

/// <summary>
/// Represents a reliable workflow request for connect/send/receive flows.
/// </summary>
public sealed record MatterReliableExchangeRequest
{
    /// <summary>
    /// Gets the device connect request.
    /// </summary>
    public required MatterDeviceConnectRequest Connect { get; init; }

    /// <summary>
    /// Gets the receive request.
    /// </summary>
    public required MatterTransportReceiveRequest Receive { get; init; }

    /// <summary>
    /// Gets the outbound message context to apply before sending.
    /// </summary>
    public required MatterMessageContext Context { get; init; }

    /// <summary>
    /// Gets the outbound payload bytes to encode and send.
    /// </summary>
    public required ReadOnlyMemory<byte> Payload { get; init; }

    /// <summary>
    /// Gets maximum send/receive retry attempts.
    /// </summary>
    public int MaxAttempts { get; init; } = 4;

    /// <summary>
    /// Gets base delay used by exponential backoff between retry attempts.
    /// </summary>
    public TimeSpan BackoffBaseDelay { get; init; } = TimeSpan.FromMilliseconds(250);
}
