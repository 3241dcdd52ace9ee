/*
 * Extension method for chained service setup, returning the same collection it received.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Connectors.Ldap;

public static class LdapConnectorServiceCollectionExtensions
{
    public static IServiceCollection AddLdapConnector(this IServiceCollection services)
    {
        return services;
    }
}
