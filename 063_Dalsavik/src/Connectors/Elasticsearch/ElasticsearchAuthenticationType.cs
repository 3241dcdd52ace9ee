namespace Dalsavik.Connectors.Elasticsearch;

/// <summary>
/// Authentication types supported by the Elasticsearch data connector.
/// </summary>
public enum ElasticsearchAuthenticationType
{
    /// <summary>
    /// Use API Key authentication
    /// </summary>
    ApiKey,

    /// <summary>
    /// Use Basic authentication (username and password)
    /// </summary>
    Basic,

    /// <summary>
    /// Use Bearer token authentication
    /// </summary>
    Bearer,

    /// <summary>
    /// Connect to Elastic Cloud
    /// </summary>
    ElasticCloud
}
