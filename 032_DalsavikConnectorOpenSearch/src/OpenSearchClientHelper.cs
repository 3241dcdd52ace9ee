/*
 * Validates the connection options before building an API client, so options that fail validation
 * never reach the OpenSearchApiClient constructor.
 */
namespace Dalsavik.Connector.OpenSearch;

internal static class OpenSearchClientHelper
{
    public static OpenSearchApiClient CreateClient(OpenSearchOptions options)
    {
        OpenSearchSettingsMapper.Validate(options);
        return new OpenSearchApiClient(options);
    }
}
