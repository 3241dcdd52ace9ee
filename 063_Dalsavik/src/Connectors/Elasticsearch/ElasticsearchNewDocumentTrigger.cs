/*
 * Polls an Elasticsearch index and emits one trigger event for each document found. ListenAsync
 * reads and validates the connection options, then loops until cancelled. Each pass requests up to
 * 100 documents after a sort cursor, yields them, and then waits for the poll interval. The cursor
 * lives only in the running enumeration, so a new listen starts with no cursor.
 */
namespace Dalsavik.Connectors.Elasticsearch;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Dalsavik.Connector.Elasticsearch;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

public sealed class ElasticsearchNewDocumentTrigger : ITrigger
{
    public string TypeId => "elastic.newDocumentDetected";

    public string Title => "Elasticsearch New Document";

    public string Icon => "🆕";

    public string Color => "#00bfb3";

    public string Description => "Monitors an index and fires when new documents appear.";

    /// <summary>
    /// The shared connection settings come first, followed by the four trigger-specific settings.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties =>
        ElasticsearchCapabilitySettings.Connection
            .Concat(new[]
            {
                new SettingDefinition { Name = "index", Label = "Index pattern", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query filter (JSON, optional)", Type = "textarea" },
                new SettingDefinition { Name = "pollInterval", Label = "Poll interval (e.g. 30s)", Type = "text", DefaultValue = "30s" },
                new SettingDefinition { Name = "sortField", Label = "Sort field", Type = "text", DefaultValue = "@timestamp" },
            });

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var options = ElasticsearchSettingsMapper.FromSettings(config);
        ElasticsearchSettingsMapper.Validate(options);

        // A blank or missing index ends the stream without an event, and no client is created.
        var index = S(config, "index");
        if (string.IsNullOrWhiteSpace(index))
        {
            yield break;
        }

        // S returns an empty string rather than the fallback when the key holds an empty value.
        // For example, pollInterval "" reaches ParseInterval as "", not "30s", so ParseInterval's
        // own 30-second default is what applies.
        var pollInterval = ElasticsearchExecutorHelpers.ParseInterval(S(config, "pollInterval", "30s"), TimeSpan.FromSeconds(30));
        var sortField = S(config, "sortField", "@timestamp");
        JsonElement? query = string.IsNullOrWhiteSpace(S(config, "query"))
            ? null
            : ElasticsearchExecutorHelpers.ParseJsonElement(S(config, "query"), "query");
        // The sort cursor starts as null, so the first poll has no after-position.
        JsonElement? afterSort = null;

        using var client = ElasticsearchClientHelper.CreateClient(options);

        while (!cancellationToken.IsCancellationRequested)
        {
            var poll = await client.PollNewDocumentsAsync(new PollNewDocumentsRequest
            {
                Index = index,
                Query = query,
                SortField = sortField,
                AfterSort = afterSort,
                Size = 100,
            }, cancellationToken).ConfigureAwait(false);

            // The payload's detectedAt is the time the event was built, not a value read from the
            // document.
            foreach (var doc in poll.Documents)
            {
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        detectedAt = DateTimeOffset.UtcNow,
                        document = doc.Document,
                        documentId = doc.Id,
                        index = doc.Index,
                    },
                };
            }

            // If a poll returns no next cursor, the previous one is kept, so the next poll resumes
            // from the same position.
            afterSort = poll.NextAfterSort ?? afterSort;
            // Cancellation during the wait ends the loop with the exception Task.Delay raises, and
            // the using declaration still disposes the client.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the config value's text. The fallback is used only when the key is missing or its
    /// value's ToString gives null, and it ends in an empty string, never null.
    /// </summary>
    private static string S(Dictionary<string, object> cfg, string key, string? fallback = null)
        => cfg.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;
}
