/*
 * Describes a discovery run: which interfaces to consider, how long to listen passively, and which
 * IDs to accept.
 */
namespace CanBusBridge.Core.Models.Workflow;

public sealed record CanBusDiscoveryRequest
{
    public IReadOnlyList<string>? InterfaceNames { get; init; }
    public required TimeSpan PassiveListenDuration { get; init; }
    public IReadOnlyList<CanBusIdFilter>? IdFilters { get; init; }
    /// <summary>
    /// By default virtual interfaces are included and down interfaces are left out.
    /// </summary>
    public bool IncludeVirtualInterfaces { get; init; } = true;
    public bool IncludeDownInterfaces { get; init; }
}
