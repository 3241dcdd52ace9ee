/*
 * Turns a flat, loosely typed settings dictionary into ElasticsearchOptions and checks that the
 * chosen authentication type has the values it needs. The executors feed it merged device and node
 * settings. Validate runs before any client is constructed, and missing values are treated as
 * empty strings throughout.
 */
using Dalsavik.Connectors.Elasticsearch;

namespace Dalsavik.Connector.Elasticsearch;

internal static class ElasticsearchSettingsMapper
{
    /// <summary>
    /// Missing keys become empty strings. The auth type falls back to ApiKey when absent or
    /// unrecognised, and skipTlsVerification is true only for text that parses as true. Blank or
    /// non-integer numbers use defaults of 4 retries and a 60-second timeout, while
    /// requestTimeoutSeconds "15" gives 15 seconds.
    /// </summary>
    public static ElasticsearchOptions FromSettings(
        IReadOnlyDictionary<string, object> settings)
    {
        var authTypeRaw = Get(settings, "authenticationType");

        return new ElasticsearchOptions
        {
            Url = Get(settings, "url"),
            CloudId = Get(settings, "cloudId"),
            AuthenticationType = ParseAuthType(authTypeRaw),
            ApiKey = Get(settings, "apiKey"),
            Username = Get(settings, "username"),
            Password = Get(settings, "password"),
            BearerToken = Get(settings, "bearerToken"),
            CertificateFingerprint = Get(settings, "certificateFingerprint"),
            SkipTlsVerification = ParseBool(settings, "skipTlsVerification"),
            MaxRetryAttempts = ParseInt(settings, "maxRetryAttempts", 4),
            RequestTimeout = TimeSpan.FromSeconds(ParseInt(settings, "requestTimeoutSeconds", 60))
        };
    }

    /// <summary>
    /// Elastic Cloud needs cloudId and apiKey but no url. Every other type needs url: ApiKey also
    /// needs apiKey, Basic needs both username and password, Bearer needs bearerToken, and any
    /// other type needs only url.
    /// </summary>
    public static void Validate(ElasticsearchOptions options)
    {
        if (options.AuthenticationType == ElasticsearchAuthenticationType.ElasticCloud)
        {
            if (string.IsNullOrWhiteSpace(options.CloudId))
            { throw new InvalidOperationException("cloudId is required for Elastic Cloud."); }
            if (string.IsNullOrWhiteSpace(options.ApiKey))
            { throw new InvalidOperationException("apiKey is required for Elastic Cloud."); }
            return;
        }

        if (string.IsNullOrWhiteSpace(options.Url))
        { throw new InvalidOperationException("url is required."); }

        switch (options.AuthenticationType)
        {
            case ElasticsearchAuthenticationType.ApiKey:
                if (string.IsNullOrWhiteSpace(options.ApiKey))
                { throw new InvalidOperationException("apiKey is required."); }
                break;
            case ElasticsearchAuthenticationType.Basic:
                if (string.IsNullOrWhiteSpace(options.Username) || string.IsNullOrWhiteSpace(options.Password))
                { throw new InvalidOperationException("username and password are required."); }
                break;
            case ElasticsearchAuthenticationType.Bearer:
                if (string.IsNullOrWhiteSpace(options.BearerToken))
                { throw new InvalidOperationException("bearerToken is required."); }
                break;
        }
    }

    private static ElasticsearchAuthenticationType ParseAuthType(string value)
    {
        // Matching ignores case, so "basic" and "Basic" both map to Basic; anything that fails to
        // parse, including an empty string, becomes ApiKey.
        return Enum.TryParse<ElasticsearchAuthenticationType>(value, ignoreCase: true, out var result)
            ? result
            : ElasticsearchAuthenticationType.ApiKey;
    }

    private static string Get(IReadOnlyDictionary<string, object> settings, string key)
    {
        return settings.GetValueOrDefault(key)?.ToString() ?? string.Empty;
    }

    private static bool ParseBool(IReadOnlyDictionary<string, object> settings, string key)
    {
        // Any value other than text parsing as true, including a missing key, gives false.
        return bool.TryParse(Get(settings, key), out var result) && result;
    }

    private static int ParseInt(IReadOnlyDictionary<string, object> settings, string key, int fallback)
    {
        return int.TryParse(Get(settings, key), out var result) ? result : fallback;
    }
}
