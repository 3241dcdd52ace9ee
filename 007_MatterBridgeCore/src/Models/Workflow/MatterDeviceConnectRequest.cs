using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace MatterBridge.Core.Models.Workflow;

/// <summary>
/// Represents a device connection request from the workflow controller.
/// </summary>
public sealed record MatterDeviceConnectRequest
{
    /// <summary>
    /// Gets the target device IP address.
    /// </summary>
    public required IPAddress Address { get; init; }

    /// <summary>
    /// Gets the target device UDP port.
    /// </summary>
    public required int Port { get; init; }
}
