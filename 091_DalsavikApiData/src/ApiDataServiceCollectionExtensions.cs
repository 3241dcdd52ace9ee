/*
 * Registers the data layer's stores and metric services in a dependency injection container and
 * returns the same collection so calls can be chained. Every store is a singleton, so one instance
 * is shared by all consumers for the provider's lifetime. Metric options are built here as
 * ready-made instances, and two hosted services are added that the host starts and stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Templates;

namespace Dalsavik.Api.Data;

public static class ApiDataServiceCollectionExtensions
{
    public static IServiceCollection AddDalsavikApiData(this IServiceCollection services)
    {
        services.AddSingleton<IDeviceInstanceRegistry, SqliteDeviceInstanceRegistry>();
        services.AddSingleton<IWorkflowRepository, SqliteWorkflowRepository>();
        services.AddSingleton<ITemplateRepository, SqliteTemplateRepository>();
        services.AddSingleton<ITemplateCatalog, RepositoryTemplateCatalog>();
        services.AddSingleton<IWorkflowScheduleStore, SqliteWorkflowScheduleStore>();
        services.AddSingleton<IJobStore, SqliteJobStore>();
        services.AddSingleton<IVariableStore, SqliteVariableStore>();
        services.AddSingleton<IStudioSettingsStore, SqliteStudioSettingsStore>();
        // These three are registered by concrete type only, so consumers must ask for these
        // classes directly rather than an interface.
        services.AddSingleton<SqliteAuditLog>();
        services.AddSingleton<SqliteShareLinkStore>();
        services.AddSingleton<SqliteMessageOutbox>();
        services.AddSingleton<IAgentTokenStore, SqliteAgentTokenStore>();
        services.AddSingleton<IRuntimeAgentRegistry, SqliteRuntimeAgentRegistry>();
        services.AddSingleton<IAgentCommandStore, SqliteAgentCommandStore>();
        services.AddSingleton<IAgentActivityStore, SqliteAgentActivityStore>();
        services.AddSingleton<IAgentLogStore, FileAgentLogStore>();
        // The container hands out these exact objects with their default settings and does not
        // dispose instances it was given.
        services.AddSingleton(new MetricBufferOptions());
        services.AddSingleton(new MetricRetentionPolicy());
        services.AddSingleton(new MetricAgentContext());
        // Metric reporting starts switched off unless a later registration replaces this instance.
        services.AddSingleton(new MetricReportingOptions { Enabled = false });
        services.AddSingleton<MetricBuffer>();
        services.AddSingleton<IMetricStore, SqliteMetricStore>();
        services.AddHostedService<MetricBufferHostedService>();
        services.AddHostedService<MetricRetentionHostedService>();
        return services;
    }
}
