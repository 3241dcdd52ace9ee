/*
 * Builds the OpenSearch client's ConnectionSettings from OpenSearchOptions.
 * CreateConnectionSettings checks the URL and then takes one of two paths: for SigV4 it puts a
 * request-signing connection into a single-node pool, and for every other mode it creates plain
 * settings and passes them to Apply for API key, Basic, Bearer or no credentials. Both paths then
 * get the same timeout, buffering and exception settings. Last, a certificate check is installed,
 * chosen from a pinned fingerprint or the skip-verification flag.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;
using OpenSearch.Client;
using OpenSearch.Net;
using OpenSearch.Net.Auth.AwsSigV4;

namespace Dalsavik.Connector.OpenSearch;

internal static class OpenSearchAuthenticationConfigurator
{
    /// <summary>
    /// Adds non-SigV4 credentials to existing settings and returns them. Each mode first checks its
    /// own required fields and throws InvalidOperationException naming any that is missing, so a
    /// blank password fails here and not on the first request.
    /// </summary>
    public static ConnectionSettings Apply(ConnectionSettings settings, OpenSearchOptions options)
    {
        switch (options.AuthenticationType)
        {
            case OpenSearchAuthenticationType.Anonymous:
                return settings;

            case OpenSearchAuthenticationType.ApiKey:
                if (string.IsNullOrWhiteSpace(options.ApiKey))
                {
                    throw new InvalidOperationException("apiKey is required for ApiKey authentication.");
                }

                // With an id, the credentials are built from the id and the key; without one, the
                // key is passed alone, so a whitespace-only apiKeyId counts as absent.
                if (!string.IsNullOrWhiteSpace(options.ApiKeyId))
                {
                    return settings.ApiKeyAuthentication(new ApiKeyAuthenticationCredentials(options.ApiKeyId, options.ApiKey));
                }

                return settings.ApiKeyAuthentication(new ApiKeyAuthenticationCredentials(options.ApiKey));

            case OpenSearchAuthenticationType.Basic:
                if (string.IsNullOrWhiteSpace(options.Username) || string.IsNullOrWhiteSpace(options.Password))
                {
                    throw new InvalidOperationException("username and password are required for Basic authentication.");
                }

                return settings.BasicAuthentication(options.Username, options.Password);

            case OpenSearchAuthenticationType.Bearer:
                if (string.IsNullOrWhiteSpace(options.BearerToken))
                {
                    throw new InvalidOperationException("bearerToken is required for Bearer authentication.");
                }

                // The token goes out as a global Authorization header on every request; a blank
                // token is rejected just above and never reaches this point.
                return settings.GlobalHeaders(new System.Collections.Specialized.NameValueCollection
                {
                    ["Authorization"] = $"Bearer {options.BearerToken}"
                });

            // SigV4 signing lives in the connection object given to the ConnectionSettings
            // constructor, so this case is reached only when Apply is called directly.
            case OpenSearchAuthenticationType.AwsSigV4:
                throw new InvalidOperationException("AWS SigV4 must be configured at connection pool creation.");

            default:
                throw new InvalidOperationException($"Unsupported authentication type '{options.AuthenticationType}'.");
        }
    }

    public static ConnectionSettings CreateConnectionSettings(OpenSearchOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Url))
        {
            throw new InvalidOperationException("url is required.");
        }

        var uri = new Uri(options.Url);
        ConnectionSettings settings;

        if (options.AuthenticationType == OpenSearchAuthenticationType.AwsSigV4)
        {
            if (string.IsNullOrWhiteSpace(options.AwsRegion))
            {
                throw new InvalidOperationException("awsRegion is required for AwsSigV4 authentication.");
            }

            // Use explicit credentials when provided; otherwise fall back to the AWS
            // default credential chain (env vars, ECS/IRSA task role, EC2 instance role)
            // so IAM Roles for Service Accounts work without any custom wiring.
            AWSCredentials credentials =
                string.IsNullOrWhiteSpace(options.AwsAccessKeyId) || string.IsNullOrWhiteSpace(options.AwsSecretAccessKey)
                    ? DefaultAWSCredentialsIdentityResolver.GetCredentials()
                    : new SessionAWSCredentials(options.AwsAccessKeyId, options.AwsSecretAccessKey, options.AwsSessionToken);

            // The AwsSigV4HttpConnection signs each request with these credentials for the region
            // named by awsRegion, using "es" as the service name.
            var pool = new SingleNodeConnectionPool(uri);
            var connection = new AwsSigV4HttpConnection(
                credentials,
                RegionEndpoint.GetBySystemName(options.AwsRegion),
                "es");

            settings = new ConnectionSettings(pool, connection);
        }
        else
        {
            settings = new ConnectionSettings(uri);
            settings = Apply(settings, options);
        }

        // DisableDirectStreaming keeps the request and response bytes on the response.
        // ThrowExceptions(false) returns server errors inside the response object, so callers must
        // inspect it rather than catch exceptions.
        settings = settings
            .RequestTimeout(options.RequestTimeout)
            .DisableDirectStreaming(true)
            .ThrowExceptions(false);

        if (!string.IsNullOrWhiteSpace(options.CertificateFingerprint))
        {
            var fingerprint = options.CertificateFingerprint!;
            // Replaces default validation: a certificate passes only when its hash string equals
            // the configured fingerprint, ignoring case, even if chain checks fail. When a
            // fingerprint is set, skipTlsVerification is never consulted.
            settings = settings.ServerCertificateValidationCallback((_, cert, _, _) =>
                cert != null && string.Equals(cert.GetCertHashString(), fingerprint, StringComparison.OrdinalIgnoreCase));
        }

        else if (options.SkipTlsVerification)
        {
            settings = settings.ServerCertificateValidationCallback((_, _, _, _) => true);
        }

        return settings;
    }
}
