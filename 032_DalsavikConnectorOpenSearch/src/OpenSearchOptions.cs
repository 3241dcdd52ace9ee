namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Strongly-typed configuration for the OpenSearch connector (<c>OpenSearch:*</c>).
/// </summary>
public sealed class OpenSearchOptions
{
    /// <summary>The configuration section name (<c>OpenSearch</c>).</summary>
    public const string SectionName = "OpenSearch";

    /// <summary>OpenSearch cluster endpoint URL (e.g. <c>https://search.example.com:9200</c>).</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Authentication method used when calling OpenSearch.</summary>
    public OpenSearchAuthenticationType AuthenticationType { get; set; } = OpenSearchAuthenticationType.Basic;

    /// <summary>Username for basic authentication.</summary>
    public string? Username { get; set; }

    /// <summary>Password for basic authentication.</summary>
    public string? Password { get; set; }

    /// <summary>API key for API key authentication.</summary>
    public string? ApiKey { get; set; }

    /// <summary>API key id for API key authentication.</summary>
    public string? ApiKeyId { get; set; }

    /// <summary>Bearer token for OAuth 2.0 token authentication.</summary>
    public string? BearerToken { get; set; }

    /// <summary>AWS region for IAM authentication.</summary>
    public string? AwsRegion { get; set; }

    /// <summary>AWS access key id for IAM authentication.</summary>
    public string? AwsAccessKeyId { get; set; }

    /// <summary>AWS secret access key for IAM authentication.</summary>
    public string? AwsSecretAccessKey { get; set; }

    /// <summary>AWS session token for temporary IAM credentials.</summary>
    public string? AwsSessionToken { get; set; }

    /// <summary>Maximum retry attempts for transient HTTP failures.</summary>
    public int MaxRetryAttempts { get; set; } = 4;

    /// <summary>Base delay used by exponential backoff when retrying.</summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Per-request timeout for OpenSearch calls.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Optional SHA-256 server certificate fingerprint (hex, upper/lower case, with or without separators)
    /// used for TLS pinning against OpenSearch.
    /// </summary>
    public string? CertificateFingerprint { get; set; }

    /// <summary>When true, TLS certificate validation errors are ignored. Do not use in production.</summary>
    public bool SkipTlsVerification { get; set; }
}
