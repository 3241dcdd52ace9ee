using CanBusBridge.Core.Logging;
using CanBusBridge.Discovery.Bridges;
using CanBusBridge.Transport;
using CanBusBridge.Transport.Abstractions;
using CanBusBridge.Transport.Interfaces;

namespace CanBusBridge.Integration;

/// <summary>
/// The CAN bridge graph: one adapter factory (simulated or SocketCAN) shared by the transport,
/// the listener and discovery.
/// </summary>
public sealed class CanBusBridgeComponents
{
    public CanBusBridgeComponents(
        CanBusTransportOptions options,
        ICanSocketAdapterFactory? factory = null,
        ICanBusLogger? logger = null)
    {
        Options = options;
        SocketFactory = factory ?? new DefaultCanSocketAdapterFactory(options);
        Logger = logger ?? NullCanBusLogger.Instance;
        Transport = new CanBusTransportBridge(SocketFactory);
        Listener = new CanBusListener(SocketFactory, Logger);
        Discovery = new CanDiscoveryBridge(new CanInterfaceEnumerator(options.ForceSimulation), SocketFactory, options, Logger);
    }

    public CanBusTransportOptions Options { get; }
    public ICanSocketAdapterFactory SocketFactory { get; }
    public ICanBusLogger Logger { get; }
    public CanBusTransportBridge Transport { get; }
    public CanBusListener Listener { get; }
    public ICanDiscoveryBridge Discovery { get; }
}
