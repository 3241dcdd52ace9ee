/*
 * Wires the engine's services into the dependency injection container: message buses, connectors,
 * capability executors, plugins, the execution engine, triggers, hosted background services,
 * discovery probes and firmware adapters. Almost every registration is a singleton. Several
 * interfaces are registered as factories that forward to one concrete singleton, so each interface
 * that resolves it gets the same instance. Plugin DLLs are loaded while services are being
 * registered, before the container is built, and the connector ids they supply become a
 * PluginConnectorIds singleton.
 */
using Dalsavik.Api.Engine.Discovery;
using Dalsavik.Api.Engine.Discovery.Adapters;
using Dalsavik.Api.Engine.Discovery.BleAdapters;
using Dalsavik.Connector.Discovery;
using Dalsavik.Connector.Tuya;
using Dalsavik.Connector.Security;
using Dalsavik.Connectors.ActiveDirectory;
using Dalsavik.Connectors.CanBus;
using Dalsavik.Connectors.Ldap;
using Dalsavik.Connectors.Grpc;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Connectors.Infrastructure.Triggers;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Messaging;
using Dalsavik.Core.Security;
using Dalsavik.Core.Triggers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Kafka;
using Dalsavik.Connector.Barcode;
using Dalsavik.Connector.LoRaWan;
using Dalsavik.Connector.RabbitMq;
using Dalsavik.Connector.FileSystem;
using Dalsavik.Connector.Email;
using Dalsavik.Connector.Gpio;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Connector.OpenSearch;

namespace Dalsavik.Api.Engine;

public static class ApiEngineServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so calls can chain. ITrigger, IDiscoveryProbe and
    /// IFirmwareAdapter each have several registrations, and resolving them as IEnumerable yields
    /// them in registration order, so reordering lines changes the order consumers see.
    /// </summary>
    public static IServiceCollection AddDalsavikApiEngine(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<InMemoryMessageBus>();
        services.AddSingleton<DurableMessageBus>();
        // IMessageBus forwards to the DurableMessageBus singleton, so code asking for the
        // interface and code asking for the concrete type share one bus.
        services.AddSingleton<IMessageBus>(sp => sp.GetRequiredService<DurableMessageBus>());
        services.AddHostedService<MessageBusReplayService>();

        services.AddAllConnectorDefinitions();
        services.AddCanBusConnector(options =>
        {
            // When the CanBus:ForceSimulation key is absent, the fallback is !IsLinux(). On
            // Windows this gives true, so simulation is forced; on Linux it gives false. An
            // explicit configuration value overrides either default.
            options.ForceSimulation = configuration.GetValue<bool>(
                "CanBus:ForceSimulation",
                !OperatingSystem.IsLinux());
            options.EnableSimulator = configuration.GetValue<bool>("CanBus:EnableSimulator", false);
            // The ?? applies only when the key is missing, so any configured value, even a
            // different interface name, is used as given.
            options.SimulatedInterface = configuration["CanBus:SimulatedInterface"] ?? "vcan0";
        });
        services.AddLdapConnector();
        services.AddActiveDirectoryConnector();

        // Singleton: one CloudSocket.Session per device. Executors and TuyaService
        // both inject this so a second session is never opened for the same device,
        // which would overwrite the first in the session registry and break cloud
        // commands that find the session via node.Address (= device ID).
        services.AddSingleton<TuyaConnectionManager>();
        // NetworkScanner: singleton used by execution-engine capabilities and idiom jobs.
        // Registered here so it's available outside the HTTP request scope.
        services.AddSingleton<NetworkScanner>();

        // Executors are singletons to match the singleton engine and resolver that consume them.
        services.AddAllCapabilityExecutors(ServiceLifetime.Singleton);
        // The Lazy delays resolving the engine until its Value is first read. A service can
        // therefore take the engine as a dependency without building it while that service is
        // itself being constructed.
        services.AddSingleton<Lazy<IExecutionEngine>>(sp => new Lazy<IExecutionEngine>(() => sp.GetRequiredService<IExecutionEngine>()));
        // Runs immediately rather than at resolve time, because plugin registrations must be in
        // the collection before the container is built.
        RegisterPlugins(services, configuration);

        services.AddSingleton<Dalsavik.Core.Deployment.IDeploymentProfile, Dalsavik.Core.Deployment.OnPremDeploymentProfile>();
        services.AddSingleton<INodeRegistry, NodeRegistry>();
        // The resolver's executor sequence lists the catalog's built-in executors first. After
        // them come all ICapabilityExecutor registrations in the container, including those added
        // by AddAllCapabilityExecutors and by plugin loading.
        services.AddSingleton<ICapabilityExecutorResolver>(sp =>
        {
            var builtInCatalog = sp.GetRequiredService<BuiltInConnectorCatalog>();
            var loadedExecutors = sp.GetServices<ICapabilityExecutor>();
            return new CapabilityExecutorResolver(builtInCatalog.GetExecutors(sp, true).Concat(loadedExecutors), sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
        });
        services.AddSingleton<ISecretEncryptor, AesSecretEncryptor>();
        services.AddSingleton<IWorkflowSecretService, WorkflowSecretService>();
        // Singleton — it is a stateless query service that is resolved by the ExecutionEngine singleton.
        // Using Scoped here caused a single blocked node to permanently disable sub-workflow calls for
        // every subsequent execution since the DI container cached the exception-throwing instance.
        services.AddSingleton<ISubWorkflowProvider, RepositorySubWorkflowProvider>();
        services.AddSingleton<ExecutionEngine>();
        // Forwarding keeps ExecutionEngine and IExecutionEngine as one instance, which is the one
        // the Lazy wrapper above eventually returns.
        services.AddSingleton<IExecutionEngine>(sp => sp.GetRequiredService<ExecutionEngine>());
        services.AddSingleton<WebhookTrigger>();
        // WebhookTrigger is exposed both as an ITrigger and as IWebhookDispatcher through the same
        // singleton. The instance enumerated among triggers is therefore the one that receives
        // dispatch calls.
        services.AddSingleton<ITrigger>(sp => sp.GetRequiredService<WebhookTrigger>());
        services.AddSingleton<IWebhookDispatcher>(sp => sp.GetRequiredService<WebhookTrigger>());
        services.AddSingleton<ITrigger, CronTrigger>();
        services.AddSingleton<ITrigger, MqttEventTrigger>();
        services.AddSingleton<ITrigger, KafkaEventTrigger>();
        services.AddSingleton<ITrigger, LoRaWanEventTrigger>();
        services.AddSingleton<ITrigger, RabbitMqEventTrigger>();
        services.AddSingleton<ITrigger, GrpcStreamEventTrigger>();
        services.AddSingleton<ITrigger, BarcodeScanTrigger>();
        services.AddSingleton<TriggerHostedService>();
        // Registered as a singleton first and hosted through a factory. The hosted instance is
        // then the same object that other services get when they inject TriggerHostedService
        // directly.
        services.AddHostedService(sp => sp.GetRequiredService<TriggerHostedService>());
        services.AddHostedService<ApprovalTimeoutService>();
        services.AddHostedService<WorkflowSchedulerService>();
        services.AddHostedService<WorkflowFailureNotifierService>();
        services.AddSingleton<IHeartbeatAdapterRegistry, HeartbeatAdapterRegistry>();
        services.AddSingleton<IDeviceHealthMonitor, DeviceHealthMonitor>();
        // The cast depends on the registration just above mapping IDeviceHealthMonitor to
        // DeviceHealthMonitor. If that mapping changes to another type, this throws
        // InvalidCastException when the host starts its services.
        services.AddHostedService(sp => (DeviceHealthMonitor)sp.GetRequiredService<IDeviceHealthMonitor>());
        services.AddSingleton<ITrigger, OnDeviceHealthChangedTrigger>();
        services.AddSingleton<ITrigger, FileChangedTrigger>();
        services.AddSingleton<ITrigger, EmailReceivedTrigger>();
        services.AddSingleton<ITrigger, GpioEdgeTrigger>();
        services.AddSingleton<ITrigger, ElasticsearchScheduleSearchTrigger>();
        services.AddSingleton<ITrigger, ElasticsearchNewDocumentTrigger>();
        services.AddSingleton<ITrigger, OpenSearchScheduleSearchTrigger>();
        services.AddSingleton<ITrigger, OpenSearchNewDocumentsDetectedTrigger>();
        services.AddSingleton<ITrigger, OpenSearchAlertTrigger>();
        services.AddSingleton<ITrigger, CanBusMessageReceivedTrigger>();
        services.AddSingleton<ITrigger, LdapEntryChangedTrigger>();
        services.AddSingleton<ITrigger, ActiveDirectoryUserChangedTrigger>();
        services.AddSingleton<ITrigger, ActiveDirectoryGroupChangedTrigger>();

        // ── Discovery engine ──────────────────────────────────────────────
        services.AddSingleton<IDiscoveryProbe, HttpDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, MqttDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, SerialDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, ZigBeeDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, BleDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, MdnsDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, MatterDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, CanBusDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, ModbusDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, BacnetDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, SsdpDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, CoapDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, ZWaveDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, TuyaUdpDiscoveryProbe>();
        services.AddSingleton<IDiscoveryProbe, PrinterDiscoveryProbe>();
        services.AddSingleton<IDiscoveryEngine, DiscoveryEngine>();

        // Device profile catalog
        services.AddSingleton<IDeviceProfileCatalog, DeviceProfileCatalog>();
        services.AddSingleton<IDeviceProfileMapper, DeviceProfileMapper>();

        // Firmware adapters — one per (FingerprintHint, ControlMethod) combination
        services.AddSingleton<IFirmwareAdapter, TasmotaMqttAdapter>();
        services.AddSingleton<IFirmwareAdapter, EspHomeMqttAdapter>();
        services.AddSingleton<IFirmwareAdapter, EspHomeHttpAdapter>();
        services.AddSingleton<IFirmwareAdapter, ShellyHttpAdapter>();
        services.AddSingleton<IFirmwareAdapter, PhilipsHueHttpAdapter>();
        services.AddSingleton<IFirmwareAdapter, ZigBeeZ2MAdapter>();
        services.AddSingleton<IFirmwareAdapter, MatterUdpAdapter>();
        services.AddSingleton<IFirmwareAdapter, CanBusSocketCanAdapter>();
        services.AddSingleton<IFirmwareAdapter, ModbusTcpFirmwareAdapter>();
        services.AddSingleton<IFirmwareAdapter, GenericMqttAdapter>();
        services.AddSingleton<IFirmwareAdapter, GenericHttpAdapter>();
        // BLE-specific adapters — branch on MANUFACTURER in the payload
        services.AddSingleton<IFirmwareAdapter, BleSmartBulbFirmwareAdapter>();
        services.AddSingleton<IFirmwareAdapter, BleSmartPlugFirmwareAdapter>();
        services.AddSingleton<IFirmwareAdapter, BleSensorFirmwareAdapter>();
        services.AddSingleton<IFirmwareAdapter, GenericBleFirmwareAdapter>();
        // Among the adapters above, the generic MQTT, HTTP and BLE adapters are registered after
        // their specific counterparts, so they come later in the enumerated sequence.
        services.AddSingleton<IFirmwareAdapterRegistry, FirmwareAdapterRegistry>();

// ── End discovery ─────────────────────────────────────────────────

        return services;
    }

    /// <summary>
    /// The container does not exist yet, so this builds its own console logger. It registers
    /// PluginConnectorIds on both paths: an empty set when there are no DLLs, or the ids returned
    /// by the loader. Consumers can therefore always resolve it.
    /// </summary>
    private static void RegisterPlugins(IServiceCollection services, IConfiguration configuration)
    {
        // The using disposes this logger factory when the method returns, so the logger is only
        // meant for use during registration.
        using var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(b => b.AddConsole());
        var logger = loggerFactory.CreateLogger("PluginLoader");

        // A configured Plugins:CustomDirectory takes priority. Otherwise the path is
        // plugins/custom under the application base directory, e.g. /app/plugins/custom when the
        // base is /app.
        var pluginDir = configuration["Plugins:CustomDirectory"]
            ?? Path.Combine(AppContext.BaseDirectory, "plugins", "custom");

        // Fast-exit before loading any assemblies: if the directory doesn't exist or
        // has no DLLs, there are no plugin connectors and no id collisions possible.
        // Also avoids the LoadFromAssemblyPath warm-up that otherwise spikes memory.
        if (!Directory.Exists(pluginDir) ||
            Directory.GetFiles(pluginDir, "*.dll", SearchOption.TopDirectoryOnly).Length == 0)
        {
            logger.LogInformation(
                "Plugin directory '{Dir}' has no DLLs — skipping built-in id scan.", pluginDir);
            // Ordinal case-insensitive comparison matches the set the consumers would get from a
            // normal load, keeping lookups consistent even when the set is empty.
            services.AddSingleton(new PluginConnectorIds(
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
            return;
        }

        // Use the true built-in lists — do NOT use resolver.GetDefinition() here, because
        // that would include plugin DLLs already cached from a previous startup pass, causing
        // every plugin connector to be flagged as a false-positive conflict.
        var builtInConnectorIds = Dalsavik.Connectors.Infrastructure.ConnectorServiceCollectionExtensions.GetBuiltInConnectorIds();
        var builtInExecutorKeys = Dalsavik.Connectors.Infrastructure.ConnectorServiceCollectionExtensions.GetBuiltInExecutorKeys();

        // The loader receives the service collection to add plugin registrations to, plus the
        // built-in ids and executor keys to check collisions against. It returns the connector ids
        // contributed by plugins.
        var pluginIds = Dalsavik.Api.Engine.Plugins.PluginLoader.LoadPlugins(
            services, pluginDir, logger, builtInConnectorIds, builtInExecutorKeys);

        services.AddSingleton(new PluginConnectorIds(pluginIds));
    }
}
