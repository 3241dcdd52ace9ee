/*
 * Turns a connector's raw settings dictionary into OpenSearchOptions and checks that the chosen
 * authentication mode has the fields it needs. FromSettings does no validation: missing or
 * malformed values become empty strings, false or numeric fallbacks. Validate is the separate
 * step, called by OpenSearchClientHelper.CreateClient before an OpenSearchApiClient is built.
 */
namespace Dalsavik.Connector.OpenSearch;

internal static class OpenSearchSettingsMapper
{
    /// <summary>
    /// Example: settings holding only username and password give AuthenticationType Basic (the
    /// empty string fails to parse), an empty Url, MaxRetryAttempts 4 and a RequestTimeout of 60
    /// seconds.
    /// </summary>
    public static OpenSearchOptions FromSettings(IReadOnlyDictionary<string, object> settings)
    {
        return new OpenSearchOptions
        {
            Url = Get(settings, "url"),
            AuthenticationType = ParseAuthType(Get(settings, "authenticationType")),
            ApiKey = Get(settings, "apiKey"),
            ApiKeyId = Get(settings, "apiKeyId"),
            Username = Get(settings, "username"),
            Password = Get(settings, "password"),
            BearerToken = Get(settings, "bearerToken"),
            AwsRegion = Get(settings, "awsRegion"),
            AwsAccessKeyId = Get(settings, "awsAccessKeyId"),
            AwsSecretAccessKey = Get(settings, "awsSecretAccessKey"),
            AwsSessionToken = Get(settings, "awsSessionToken"),
            CertificateFingerprint = Get(settings, "certificateFingerprint"),
            SkipTlsVerification = ParseBool(settings, "skipTlsVerification"),
            MaxRetryAttempts = ParseInt(settings, "maxRetryAttempts", 4),
            RequestTimeout = TimeSpan.FromSeconds(ParseInt(settings, "requestTimeoutSeconds", 60)),
        };
    }

    public static void Validate(OpenSearchOptions options)
    {
        // Together with the next check, a blank url is rejected for every mode except AwsSigV4,
        // which may omit it.
        if (options.AuthenticationType != OpenSearchAuthenticationType.Anonymous &&
            options.AuthenticationType != OpenSearchAuthenticationType.AwsSigV4 &&
            string.IsNullOrWhiteSpace(options.Url))
        {
            throw new InvalidOperationException("url is required.");
        }

        if (options.AuthenticationType == OpenSearchAuthenticationType.Anonymous &&
            string.IsNullOrWhiteSpace(options.Url))
        {
            throw new InvalidOperationException("url is required.");
        }

        // Anonymous has no case and needs nothing beyond url; ApiKeyId, certificate and AWS key
        // fields are never checked. Example: Basic with username set but a blank password throws.
        switch (options.AuthenticationType)
        {
            case OpenSearchAuthenticationType.ApiKey:
                if (string.IsNullOrWhiteSpace(options.ApiKey))
                    throw new InvalidOperationException("apiKey is required.");
                break;
            case OpenSearchAuthenticationType.Basic:
                if (string.IsNullOrWhiteSpace(options.Username) || string.IsNullOrWhiteSpace(options.Password))
                    throw new InvalidOperationException("username and password are required.");
                break;
            case OpenSearchAuthenticationType.Bearer:
                if (string.IsNullOrWhiteSpace(options.BearerToken))
                    throw new InvalidOperationException("bearerToken is required.");
                break;
            case OpenSearchAuthenticationType.AwsSigV4:
                if (string.IsNullOrWhiteSpace(options.AwsRegion))
                    throw new InvalidOperationException("awsRegion is required for AwsSigV4.");
                break;
        }
    }

    private static OpenSearchAuthenticationType ParseAuthType(string value)
    {
        // Matching ignores case, so "bearer" selects Bearer; an empty or unknown value falls back
        // to Basic, and Enum.TryParse also accepts numeric strings.
        if (!Enum.TryParse<OpenSearchAuthenticationType>(value, ignoreCase: true, out var mode))
            return OpenSearchAuthenticationType.Basic;
        return mode;
    }

    private static string Get(IReadOnlyDictionary<string, object> settings, string key)
    {
        // Missing keys and null values become empty strings; any other value is converted with its
        // ToString.
        return settings.GetValueOrDefault(key)?.ToString() ?? string.Empty;
    }

    private static bool ParseBool(IReadOnlyDictionary<string, object> settings, string key)
    {
        // bool.TryParse accepts "true" in any case; "1", "yes" or a missing key all give false.
        return bool.TryParse(Get(settings, key), out var result) && result;
    }

    private static int ParseInt(IReadOnlyDictionary<string, object> settings, string key, int fallback)
    {
        // A missing or non-numeric value uses the fallback, but "0" or a negative number passes
        // through unchanged; e.g. requestTimeoutSeconds "abc" yields 60.
        return int.TryParse(Get(settings, key), out var result) ? result : fallback;
    }
}
