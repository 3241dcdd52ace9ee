/*
 * Extends IServiceCollection with an Active Directory connector hook that returns the same
 * collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Connectors.ActiveDirectory;

public static class ActiveDirectoryConnectorServiceCollectionExtensions
{
    public static IServiceCollection AddActiveDirectoryConnector(this IServiceCollection services)
    {
        return services;
    }
}
