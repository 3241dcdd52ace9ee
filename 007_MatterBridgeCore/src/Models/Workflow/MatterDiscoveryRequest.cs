using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace MatterBridge.Core.Models.Workflow;

/// <summary>
/// Represents a discovery request from the workflow controller.
/// </summary>
public sealed record MatterDiscoveryRequest
{
    /// <summary>
    /// Gets the mDNS multicast target address used for outbound queries and remote endpoint filtering.
    /// </summary>
    public required IPAddress MdnsMulticastAddress { get; init; }

    /// <summary>
    /// Gets the mDNS port used for outbound queries and remote endpoint filtering.
    /// </summary>
    public required int MdnsPort { get; init; }

    /// <summary>
    /// Gets the bounded discovery timeout.
    /// </summary>
    public required TimeSpan Timeout { get; init; }

    /// <summary>
    /// Gets optional multicast groups that should be joined before discovery starts.
    /// </summary>
    public IReadOnlyList<IPAddress>? MulticastJoinAddresses { get; init; }

    /// <summary>
    /// Gets optional service queries emitted by the mDNS transport before receiving responses.
    /// </summary>
    public IReadOnlyList<string>? ServiceQueries { get; init; }
}
