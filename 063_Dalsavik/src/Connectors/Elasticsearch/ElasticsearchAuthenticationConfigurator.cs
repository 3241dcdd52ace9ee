/*
 * Checks that the credentials for the chosen authentication type are present, then installs the
 * matching authorization header on the client settings. Each case reads only the option fields it
 * needs. Missing credentials or an unknown type throw InvalidOperationException before any header
 * is set, so the settings keep their previous authentication.
 */
using System;
using Elastic.Clients.Elasticsearch;
using Elastic.Transport;

namespace Dalsavik.Connectors.Elasticsearch;

internal static class ElasticsearchAuthenticationConfigurator
{
    public static void Apply(ElasticsearchClientSettings settings, ElasticsearchOptions options)
    {
        switch (options.AuthenticationType)
        {
            case ElasticsearchAuthenticationType.ApiKey:
                if (string.IsNullOrWhiteSpace(options.ApiKey))
                {
                    throw new InvalidOperationException("apiKey is required for ApiKey authentication.");
                }
                settings.Authentication(new ApiKey(options.ApiKey));
                break;
            // Elastic Cloud reads the same apiKey field as the ApiKey case but passes it as an
            // already Base64-encoded key.
            case ElasticsearchAuthenticationType.ElasticCloud:
                if (string.IsNullOrWhiteSpace(options.ApiKey))
                {
                    throw new InvalidOperationException("apiKey is required for Elastic Cloud authentication.");
                }
                settings.Authentication(new Base64ApiKey(options.ApiKey));
                break;
            // Both values must be non-blank, so a password of only spaces is rejected as missing.
            case ElasticsearchAuthenticationType.Basic:
                if (string.IsNullOrWhiteSpace(options.Username) || string.IsNullOrWhiteSpace(options.Password))
                {
                    throw new InvalidOperationException("username and password are required for Basic authentication.");
                }
                settings.Authentication(new BasicAuthentication(options.Username, options.Password));
                break;
            case ElasticsearchAuthenticationType.Bearer:
                if (string.IsNullOrWhiteSpace(options.BearerToken))
                {
                    throw new InvalidOperationException("bearerToken is required for Bearer authentication.");
                }
                settings.Authentication(new BearerAuthentication(options.BearerToken));
                break;
            // Reached for any enum value other than the four handled cases, such as an integer
            // cast into the enum.
            default:
                throw new InvalidOperationException($"Unsupported authentication type '{options.AuthenticationType}'.");
        }
    }
}
