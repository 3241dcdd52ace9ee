/*
 * Describes a single receive bounded by a required timeout, with the same filter and frame options
 * as a listen request.
 */
namespace CanBusBridge.Core.Models.Workflow;

public sealed record CanBusReceiveRequest
{
    public required string InterfaceName { get; init; }
    public required TimeSpan Timeout { get; init; }
    public IReadOnlyList<CanBusIdFilter>? IdFilters { get; init; }
    /// <summary>
    /// Defaults match CanBusListenRequest: extended IDs on, remote frames off.
    /// </summary>
    public bool AcceptExtendedIds { get; init; } = true;
    public bool AcceptRemoteFrames { get; init; }
    public bool UseCanFd { get; init; }
}
