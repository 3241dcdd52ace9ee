namespace MatterBridge.Core.Models.Workflow;

/// <summary>
/// Represents the arguments required to receive Matter transport packets.
/// </summary>
public sealed record MatterTransportReceiveRequest
{
    /// <summary>
    /// Gets the transport port used for receive operations.
    /// </summary>
    public required int ListenPort { get; init; }

    /// <summary>
    /// Gets the maximum duration to wait for a response.
    /// </summary>
    public required TimeSpan Timeout { get; init; }
}
