/*
 * Registers the API's services with the dependency-injection container and returns the same
 * collection so calls can be chained. Most entries are singletons, so one instance is shared
 * across all requests for the life of the app. Several concrete classes are registered once and
 * then exposed under an interface through a factory that resolves that concrete registration, so
 * the class and the interface give back one object. Hosted services start with the host, and the
 * configuration is read by the language-model registration and bound to the Zigbee2Mqtt options.
 */
using Dalsavik.Api.Data;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Templates;
using Dalsavik.Api.Services;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Api.Services.Discovery;
using Dalsavik.Api.Services.Export;
using Dalsavik.Api.Services.Notifications;
using Dalsavik.Api.Services.RateLimiting;
using Dalsavik.Api.Services.Security;
using Dalsavik.Api.Services.Zigbee;
using Dalsavik.Api.Services.ZWave;
using Dalsavik.Core.Notifications;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Api.Services;

public static class ApiServicesServiceCollectionExtensions
{
    /// <summary>Registers repositories, NLP, connectors, Zigbee, and background services.</summary>
    public static IServiceCollection AddDalsavikApiServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IntentClassifier>();
        services.AddSingleton<IOutputDestinationCatalog, OutputDestinationCatalog>();
        services.AddSingleton<SlotFiller>();
        services.AddSingleton<ClarifyingQuestionBank>();
        services.AddSingleton<IWorkflowNodeAvailability, WorkflowNodeAvailability>();
        services.AddSingleton<WorkflowDeploymentGuard>();
        services.AddSingleton<TemplateRecommendationService>();
        services.AddSingleton<TemplateAssistantHandler>();
        // Besides the Zigbee options binding, this is the only registration here that receives the
        // configuration.
        services.AddStudioLanguageModel(configuration);
        services.AddSingleton<ConversationManager>();
        services.AddSingleton<WorkflowGraphBuilder>();
        // Because the repository is an in-memory singleton, chat sessions last only as long as the
        // process and are lost on restart.
        services.AddSingleton<ISessionRepository, InMemorySessionRepository>();

        // Notifications & discovery
        services.AddSingleton<SignalRWorkflowNotifier>();
        // The factory forwards to the concrete singleton. AddSingleton<IWorkflowNotifier,
        // SignalRWorkflowNotifier> would build a second, separate instance instead.
        services.AddSingleton<IWorkflowNotifier>(sp => sp.GetRequiredService<SignalRWorkflowNotifier>());
        // The same notifier object also serves as the engine's execution notifier.
        services.AddSingleton<Dalsavik.Core.Engine.IExecutionNotifier>(sp => sp.GetRequiredService<SignalRWorkflowNotifier>());
        services.AddSingleton<Dalsavik.Api.Engine.Discovery.IDiscoveryNotifier, SignalRDiscoveryNotifier>();

        // Zigbee host configuration
        services.Configure<Zigbee2MqttOptions>(configuration.GetSection("Zigbee2Mqtt"));

        // Shared feature registry
        services.AddSingleton<Dalsavik.Core.Engine.IStudioFeatureService, StudioFeatureService>();

        // Background services
        services.AddHostedService<RuntimeAgentOfflineMonitor>();
        // Its StartAsync queues the warmup on the thread pool and returns at once, so it does not
        // hold up the hosted services registered after it.
        services.AddHostedService<ConnectorWarmupHostedService>();

        // Log export
        services.AddSingleton<AgentLogExportService>();

        // User & Session management
        services.AddSingleton<SqliteAgentSessionStore>();
        services.AddSingleton<Dalsavik.Api.Engine.CloudMirroredSessionService>();
        // Consumers of the interface share the same session service instance.
        services.AddSingleton<Dalsavik.Core.Engine.IUserSessionService>(
            sp => sp.GetRequiredService<Dalsavik.Api.Engine.CloudMirroredSessionService>());

        // ── Identity: cloud-mirrored registry + auth client ───────────────────
        services.AddSingleton<CloudMirroredUserRegistry>();
        // This follows the same forwarding pattern as the session service, so the registry
        // interface and CloudMirroredUserRegistry are one instance.
        services.AddSingleton<Dalsavik.Core.Engine.IUserRegistry>(
            sp => sp.GetRequiredService<CloudMirroredUserRegistry>());

        // AddHttpClient also registers IHttpClientFactory. Only clients created with this exact
        // name get the settings below. CloudShareLinkService asks for a client named
        // "CloudShareLink", which is not configured here, so it keeps the HttpClient defaults.
        services.AddHttpClient("dalsavik-cloud-auth", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        services.AddSingleton<CloudAuthClient>();

        // Database management
        services.AddSingleton<DatabaseBackupService>();

        // Tunnel management
        services.AddSingleton<TunnelService>();

        // Workflow share links
        services.AddSingleton<CloudShareLinkService>();
        services.AddSingleton<CloudExportClient>();
        services.AddSingleton<SecurityAuditStore>();
        services.AddSingleton<InProcessRateLimiter>();
        services.AddSingleton<Dalsavik.Api.Services.Activity.ActivityLogStore>();
        // This registers IHttpContextAccessor so that singletons can reach the current request's
        // context.
        services.AddHttpContextAccessor();
        services.AddSingleton<Dalsavik.Api.Services.Activity.ActivityLogLoggerProvider>();

        // ── Zigbee / Z-Wave diagnostics ─────────────────────────────────────
        services.AddSingleton<ZigbeeDiagnosticsService>();
        // Embedded MQTT broker, registered as a singleton and run as a hosted service.
        services.AddSingleton<EmbeddedMqttBrokerService>();
        // The hosted-service entry resolves the singleton, so the broker the host starts and stops
        // is the same object other services inject. AddHostedService<EmbeddedMqttBrokerService>()
        // would create a separate one.
        services.AddHostedService(sp => sp.GetRequiredService<EmbeddedMqttBrokerService>());
        // Zigbee2MQTT child-process supervisor.
        services.AddSingleton<Zigbee2MqttProcessManager>();
        services.AddSingleton<ZigbeeHubEnsureService>();
        services.AddHostedService<ZigbeeStackHostedService>();
        services.AddHostedService<MqttBrokerWatchdogService>();

        // Z-Wave diagnostics
        services.AddSingleton<ZWaveDiagnosticsService>();

        // Export pipeline
        services.AddSingleton<RuntimeBinaryPublisher>();
        services.AddSingleton<ExportPluginCollector>();
        services.AddSingleton<ExportConnectorModuleCollector>();
        services.AddSingleton<ExportIngressPreviewService>();
        services.AddSingleton<WorkflowExportLifecyclePromoter>();
        services.AddSingleton<WorkflowExportService>();
        services.AddSingleton<BundleExportService>();
        services.AddSingleton<RuntimePackager>();

        // Workflow execution history
        services.AddSingleton<Dalsavik.Api.Services.Workflows.WorkflowRunService>();

        // The same collection is returned so that callers can chain further registrations.
        return services;
    }
}
