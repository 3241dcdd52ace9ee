namespace Dalsavik.Connector.OpenSearch;

/// <summary>Supported authentication schemes for OpenSearch connections.</summary>
public enum OpenSearchAuthenticationType
{
    Basic = 0,
    ApiKey = 1,
    Bearer = 2,
    AwsSigV4 = 3,
    Anonymous = 4
}
