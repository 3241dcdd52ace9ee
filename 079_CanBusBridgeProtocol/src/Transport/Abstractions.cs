using CanBusBridge.Protocol.Filters;
using CanBusBridge.Protocol.Frames;

namespace CanBusBridge.Transport.Abstractions;

/// <summary>One open CAN socket bound to a single interface.</summary>
public interface ICanSocketAdapter : IAsyncDisposable
{
    Task OpenAsync(string interfaceName, CanSocketOpenOptions options, CancellationToken cancellationToken);

    /// <summary>Returns null when nothing arrived within <paramref name="timeout"/>.</summary>
    Task<RawCanFrame?> TryReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken);

    Task SendAsync(RawCanFrame frame, CancellationToken cancellationToken);
}

public interface ICanSocketAdapterFactory
{
    ICanSocketAdapter Create();
}

public sealed record CanSocketOpenOptions
{
    /// <summary>Empty means every frame passes.</summary>
    public IReadOnlyList<CanSocketFilter> Filters { get; init; } = Array.Empty<CanSocketFilter>();
    public bool AcceptExtendedIds { get; init; } = true;
    public bool AcceptRemoteFrames { get; init; } = true;
    public bool UseCanFd { get; init; }
}

public sealed record CanBusTransportOptions
{
    /// <summary>Use the in-process simulated bus instead of SocketCAN.</summary>
    public bool ForceSimulation { get; init; }
}

/// <summary>Simulated adapter when <see cref="CanBusTransportOptions.ForceSimulation"/> is set, SocketCAN otherwise.</summary>
public sealed class DefaultCanSocketAdapterFactory : ICanSocketAdapterFactory
{
    private readonly CanBusTransportOptions _options;

    public DefaultCanSocketAdapterFactory(CanBusTransportOptions options) => _options = options;

    public ICanSocketAdapter Create() => _options.ForceSimulation
        ? new Simulation.SimulatedCanSocketAdapter()
        : new SocketCan.SocketCanAdapter();
}
