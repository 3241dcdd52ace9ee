using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.MachineLearning.Chat.Ai;

public static class StudioLanguageModelServiceCollectionExtensions
{
    /// <summary>Registers the Workflow AI options, the Studio language model and its bootstrapper.</summary>
    public static IServiceCollection AddStudioLanguageModel(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<WorkflowAiOptions>(configuration.GetSection(WorkflowAiOptions.SectionName));
        // Registered as a singleton, so the model loads once per process and Reload affects every
        // consumer.
        services.AddSingleton<IStudioLanguageModel, StudioLanguageModel>();
        services.AddSingleton<WorkflowAiBootstrapper>();
        return services;
    }
}
