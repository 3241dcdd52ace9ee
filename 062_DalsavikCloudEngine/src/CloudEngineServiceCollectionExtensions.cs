using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;
using Dalsavik.Connectors.CanBus;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Deployment;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// Registers the shared workflow engine (executors, notifier, registry, variable store,
/// CAN connector with simulation forced, etc.) so both Cloud.Server (for test-runs)
/// and Cloud.Worker (for schedule-driven execution) can resolve them from the DI
/// container without pulling in the entire REST API surface.
/// </summary>
public static class CloudEngineServiceCollectionExtensions
{
    /// <summary>
    /// Registers the common execution-engine services that both Cloud.Server and Cloud.Worker need.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <returns>The same service collection for chaining.</returns>
    public static IServiceCollection AddCloudWorkflowCatalog(this IServiceCollection services)
    {
        services.AddAllConnectorDefinitions();
        // The injected INodeRegistry stays limited to cloud-compatible capabilities;
        // FullNodeRegistry sets the flag itself and ignores this options instance.
        services.AddSingleton(new NodeRegistryOptions { IncludeCloudIncompatibleCapabilities = false });
        services.AddSingleton<IDeploymentProfile, CloudDeploymentProfile>();
        services.AddSingleton<INodeRegistry, NodeRegistry>();
        // Registered by concrete type only, so consumers asking for INodeRegistry still get the
        // limited registry.
        services.AddSingleton<FullNodeRegistry>();
        // Singleton because the constructor reads configuration and derives the key once; outside
        // Development it fails when the key is missing.
        services.AddSingleton<ISecretEncryptor, CloudAesSecretEncryptor>();
        services.AddSingleton<IWorkflowSecretService, WorkflowSecretService>();

        // Scoped to match the DbContext it consumes; a singleton would hold one context across
        // requests.
        services.AddScoped<IVariableStore, EfCoreVariableStore>();
        services.AddScoped<ISubWorkflowProvider, CloudRepositorySubWorkflowProvider>();
        services.AddSingleton<IDeviceInstanceRegistry, InMemoryDeviceInstanceRegistry>();
        services.AddSingleton<IExecutionNotifier, NoopExecutionNotifier>();

        services.AddCanBusConnector(options =>
        {
            // Simulation is forced so cloud hosts never open a real bus, and the built-in
            // simulator stays off.
            options.ForceSimulation = true;
            options.EnableSimulator = false;
        });

        // Engine property is set after construction; Lazy<T> defers factory evaluation
        // until .Value is first read (after engine construction completes).
        services.AddScoped(sp => new Lazy<IExecutionEngine>(() => sp.GetRequiredService<IExecutionEngine>()));

        // Executors are scoped, so the resolver must be scoped too or it would capture executors
        // from the first scope.
        services.AddAllCapabilityExecutors(ServiceLifetime.Scoped);
        services.AddScoped<ICapabilityExecutorResolver>(sp =>
        {
            var catalog = sp.GetRequiredService<BuiltInConnectorCatalog>();
            // Built-in executors come first, and plugin executors from DI are appended after them.
            var runtime = catalog.GetExecutors(sp, cache: false);
            var plugins = sp.GetServices<ICapabilityExecutor>();
            return new CapabilityExecutorResolver(
                runtime.Concat(plugins),
                sp.GetRequiredService<ILoggerFactory>());
        });
        services.AddScoped<IExecutionEngine, ExecutionEngine>();

        return services;
    }
}
