/*
 * Validates the options before building an Elasticsearch API client, so incomplete settings throw
 * InvalidOperationException and no client is created.
 */
using Dalsavik.Connectors.Elasticsearch;

namespace Dalsavik.Connector.Elasticsearch;

internal static class ElasticsearchClientHelper
{
    public static ElasticsearchApiClient CreateClient(ElasticsearchOptions options)
    {
        ElasticsearchSettingsMapper.Validate(options);
        return new ElasticsearchApiClient(options);
    }
}
