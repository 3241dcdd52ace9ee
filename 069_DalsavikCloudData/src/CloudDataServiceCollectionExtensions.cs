using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

namespace Dalsavik.Cloud.Data;

/// <summary>
/// Only registers services; it applies no migrations.
/// </summary>
public static class CloudDataServiceCollectionExtensions
{
    /// <summary>
    /// Registers the MySQL-backed cloud database context and the persistent Workflow and Job stores.
    /// </summary>
    public static IServiceCollection AddDalsavikCloudData(this IServiceCollection services, string connectionString)
    {
        // Scoped context lifetime, shared by the stores within one request scope.
        services.AddDbContext<DalsavikCloudDbContext>(options =>
                options.UseMySql(
                    connectionString,
                    new MySqlServerVersion(new Version(8, 0, 0)),
                    mySql =>
                    {
                        // Migrations are looked up in this data assembly, not in the host
                        // assembly.
                        mySql.MigrationsAssembly(typeof(DalsavikCloudDbContext).Assembly.GetName().Name);
                    }),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // Registered here because the scoped stores may read the current request.
        services.AddHttpContextAccessor();

        services.AddScoped<IWorkflowRepository, EfCoreWorkflowRepository>();
        services.AddScoped<IJobStore, EfCoreJobStore>();

        return services;
    }
}
