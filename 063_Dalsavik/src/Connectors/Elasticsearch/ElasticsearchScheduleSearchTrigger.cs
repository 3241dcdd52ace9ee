/*
 * Polls an Elasticsearch index on a fixed interval and yields an event whenever the configured
 * query returns documents. ListenAsync maps and validates the connection settings, reads the
 * index, interval and query through S, then reuses one client for every poll until cancellation.
 */
using Dalsavik.Connector.Elasticsearch;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchScheduleSearchTrigger : ITrigger
{
    public string TypeId => "elastic.scheduleSearch";

    public string Title => "Elasticsearch Schedule Search";

    public string Icon => "⏱\uFE0F";

    public string Color => "#00bfb3";

    public string Description => "Runs an Elasticsearch query on a schedule and fires when results are returned.";

    /// <summary>
    /// Builds a new sequence on each access: the shared connection settings followed by the three
    /// trigger-specific ones.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties => ElasticsearchCapabilitySettings.Connection.Concat(new[]
    {
        new SettingDefinition
        {
            Name = "interval",
            Label = "Interval (e.g. 60s)",
            Type = "text",
            Required = true,
            DefaultValue = "60s"
        },
        new SettingDefinition
        {
            Name = "index",
            Label = "Index",
            Type = "text",
            Required = true
        },
        new SettingDefinition
        {
            Name = "query",
            Label = "Query (JSON)",
            Type = "textarea",
            Required = true,
            DefaultValue = "{\"match_all\":{}}"
        }
    });

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(Dictionary<string, object> config, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, mapping and validation run only when the caller
        // starts enumerating, not when ListenAsync is called.
        var connection = ElasticsearchSettingsMapper.FromSettings(config);
        ElasticsearchSettingsMapper.Validate(connection);

        var index = S(config, "index");
        // A blank index ends the stream without any events instead of throwing.
        if (string.IsNullOrWhiteSpace(index))
        {
            yield break;
        }

        // The "60s" text is used when the key is missing or null; the TimeSpan is handed to
        // ParseInterval as its own fallback.
        var interval = ElasticsearchExecutorHelpers.ParseInterval(S(config, "interval", "60s"), TimeSpan.FromSeconds(60));
        var query = ElasticsearchExecutorHelpers.ParseJsonElement(S(config, "query", "{\"match_all\":{}}"), "query");

        // Disposed when enumeration finishes or the enumerator is disposed.
        using var client = ElasticsearchClientHelper.CreateClient(connection);

        while (!cancellationToken.IsCancellationRequested)
        {
            // Size caps each event at 100 documents, while totalHits can report more.
            var result = await client.SearchDocumentsAsync(new SearchDocumentsRequest
            {
                Index = index,
                Query = query,
                Size = 100
            }, cancellationToken).ConfigureAwait(false);

            if (result.Documents.Count > 0)
            {
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        timestampUtc = DateTimeOffset.UtcNow,
                        documents = result.Documents.Select(d => new { id = d.Id, index = d.Index, document = d.Document }).ToArray(),
                        totalHits = result.TotalHits
                    }
                };
            }

            // A cancelled delay throws OperationCanceledException, so cancellation usually ends
            // the stream here rather than at the loop condition.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A missing key or null value yields the fallback, or an empty string when there is none;
    /// other values go through ToString.
    /// </summary>
    private static string S(Dictionary<string, object> cfg, string key, string? fallback = null)
        => cfg.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;
}
