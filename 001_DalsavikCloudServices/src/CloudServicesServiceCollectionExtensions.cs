/*
 * Wires the cloud back end into the dependency injection container in one call. Singletons hold
 * shared state such as sessions, activity logs, triggers and the AI assistant pipeline. Scoped
 * services, mostly license, registration and workflow operations, get a fresh instance per scope,
 * and two hosted services start with the host. The method only adds registrations and returns the
 * same collection; resolving any type fails if one of its constructor dependencies is not
 * registered in the container.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalsavik.Cloud.Engine;
using Dalsavik.Cloud.Services.Activity;
using Dalsavik.Cloud.Services.AiAssistant;
using Dalsavik.Cloud.Services.Auth;
using Dalsavik.Cloud.Services.Workflows;
using Dalsavik.Connector.Email;
using Dalsavik.Connectors.Infrastructure.Triggers;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Deployment;
using Dalsavik.Core.Templates;
using Dalsavik.Core.Triggers;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Templates;

namespace Dalsavik.Cloud.Services;

public static class CloudServicesServiceCollectionExtensions
{
    public static IServiceCollection AddDalsavikCloudServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IAgentLogStore, CloudAgentFileLogStore>();
        // The host starts and stops hosted services and resolves them from the root provider, so
        // any scoped service they use has to come from a scope rather than their constructor.
        services.AddHostedService<MaintenanceService>();
        services.AddHostedService<CloudWorkflowSchedulerService>();
        services.AddSingleton<CloudSessionService>();

        // DB Activity Log: store, logger provider, and EF Core audit logging.
        services.AddSingleton<ActivityLogStore>();
        services.AddSingleton<ActivityLogLoggerProvider>();

        services.AddScoped<EfCoreAuditLog>();
        services.AddScoped<IWorkflowScheduleStore, EfCoreWorkflowScheduleStore>();
        services.AddScoped<CloudSystemWorkflowAccess>();

        // Triggers
        services.AddSingleton<WebhookTrigger>();
        // Forwarding to the WebhookTrigger registration makes the concrete type and ITrigger
        // resolve to one shared instance. IEnumerable<ITrigger> then yields the webhook, cron and
        // email triggers in this order.
        services.AddSingleton<ITrigger>(sp => sp.GetRequiredService<WebhookTrigger>());
        services.AddSingleton<ITrigger, CronTrigger>();
        services.AddSingleton<ITrigger, EmailReceivedTrigger>();

        // AI assistant
        services.AddSingleton<IntentClassifier>();
        services.AddSingleton<IOutputDestinationCatalog, OutputDestinationCatalog>();
        services.AddSingleton<SlotFiller>();
        services.AddSingleton<ClarifyingQuestionBank>();
        // The factory resolves the three dependencies when this singleton is first requested, and
        // GetRequiredService throws if any of them is not registered.
        services.AddSingleton<IWorkflowNodeAvailability>(sp =>
            new WorkflowNodeAvailability(
                sp.GetRequiredService<IDeploymentProfile>(),
                sp.GetRequiredService<INodeRegistry>(),
                sp.GetRequiredService<FullNodeRegistry>()));
        services.AddSingleton<WorkflowDeploymentGuard>();
        services.AddSingleton<ITemplateCatalog, CloudTemplateCatalog>();

        services.AddSingleton<TemplateRecommendationService>();
        services.AddSingleton<TemplateAssistantHandler>();
        services.AddStudioLanguageModel(configuration);
        // Registering the interface and the concrete type separately yields two distinct
        // singletons, so state held by one is not seen through the other; the same holds for
        // WorkflowGraphBuilder below.
        services.AddSingleton<IConversationManager, ConversationManager>();
        services.AddSingleton<ConversationManager>();

        services.AddSingleton<IWorkflowGraphBuilder, WorkflowGraphBuilder>();
        services.AddSingleton<WorkflowGraphBuilder>();

        // Session repository
        services.AddSingleton<ISessionRepository, CloudInMemorySessionRepository>();

        // Cloud-owned workflow AI assistant.
        services.AddSingleton<CloudAiAssistantService>();
        // Registers IHttpClientFactory for services that make outbound HTTP calls.
        services.AddHttpClient();
        services.AddSingleton<EmailService>();
        // From here on, services are scoped, with one instance per request or created scope. A
        // singleton cannot take one of them in its constructor without holding it beyond its
        // scope.
        services.AddScoped<LicenseTierDefaultsService>();
        services.AddScoped<LicenseRenewalService>();
        services.AddScoped<LicenseChangeService>();
        services.AddScoped<CloudRegistrationService>();
        services.AddScoped<CloudExternalAuthService>();
        services.AddScoped<LicenseApprovalService>();
        services.AddScoped<AgentInstanceBindingService>();
        services.AddScoped<AdminSeedService>();
        services.AddScoped<CloudMetricService>();
        services.AddSingleton<CloudTemplateProvider>();

        // Cloud workflow services.
        services.AddScoped<CloudWorkflowRunService>();
        services.AddScoped<CloudScheduleService>();

        // Returning the collection allows further registration calls to be chained.
        return services;
    }
}
