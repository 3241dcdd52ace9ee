/*
 * Holds the Elasticsearch cluster address, credentials, TLS choices and retry and timeout limits,
 * and SectionName names its configuration section. The configurator reads only the credential
 * fields that match AuthenticationType, which defaults to ApiKey. Retries default to four attempts
 * with a one-second base delay.
 */
using System;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchOptions
{
    public const string SectionName = "Elasticsearch";

    public string Url { get; set; } = string.Empty;
    public string? CloudId { get; set; }
    public ElasticsearchAuthenticationType AuthenticationType { get; set; } = ElasticsearchAuthenticationType.ApiKey;
    public string? ApiKey { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? BearerToken { get; set; }
    public string? CertificateFingerprint { get; set; }
    public bool SkipTlsVerification { get; set; }
    public int MaxRetryAttempts { get; set; } = 4;
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);
}
