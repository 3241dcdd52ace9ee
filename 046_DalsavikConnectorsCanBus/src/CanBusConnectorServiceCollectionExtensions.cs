/*
 * Registers the CAN connector with dependency injection. Options are built once at registration,
 * simulation is forced on any OS other than Linux, and the resulting options are shared as
 * singletons. When requested, the simulator is added as a hosted service.
 */
using CanBusBridge.Core.Logging;
using CanBusBridge.Integration;
using CanBusBridge.Transport.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Connectors.CanBus;

public static class CanBusConnectorServiceCollectionExtensions
{
    public static IServiceCollection AddCanBusConnector(this IServiceCollection services, Action<CanBusConnectorOptions>? configure = null)
    {
        var options = new CanBusConnectorOptions();
        configure?.Invoke(options);

        // This runs after configure, so on any OS other than Linux a caller cannot turn simulation
        // off.
        if (!OperatingSystem.IsLinux())
            options.ForceSimulation = true;

        // The transport options copy the flag after that override.
        var transportOptions = new CanBusTransportOptions { ForceSimulation = options.ForceSimulation };
        services.AddSingleton(options);
        services.AddSingleton(transportOptions);
        services.AddSingleton<CanBusBridgeComponents>(sp =>
            new CanBusBridgeComponents(sp.GetRequiredService<CanBusTransportOptions>(), (ICanSocketAdapterFactory?)null, (ICanBusLogger?)null));

        // The simulator is registered only when both flags are set.
        if (options.ForceSimulation && options.EnableSimulator)
            services.AddHostedService<CanBusSimulatorHostedService>();

        return services;
    }
}
