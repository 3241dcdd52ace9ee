using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;

namespace CanBusBridge.Discovery.Bridges;

/// <summary>Discovers running CAN interfaces and passively detects CAN IDs on the bus.</summary>
public interface ICanDiscoveryBridge
{
    /// <summary>
    /// Returns adapters matching the request, possibly simulated ones when none match.
    /// </summary>
    IReadOnlyList<CanBusInterfaceInfo> DiscoverInterfaces(CanBusDiscoveryRequest request);

    /// <summary>
    /// Listens on each running adapter and returns one entry per identifier seen.
    /// </summary>
    Task<IReadOnlyList<CanBusDeviceDiscovered>> DiscoverDevicesAsync(
        CanBusDiscoveryRequest request,
        CancellationToken cancellationToken);
}
