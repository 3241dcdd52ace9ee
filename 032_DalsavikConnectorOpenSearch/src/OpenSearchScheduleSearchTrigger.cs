/*
 * Polls an OpenSearch index on a fixed interval and emits a trigger event whenever the configured
 * query matches documents. ListenAsync reads the connection settings, index, interval and query
 * from the config dictionary once and creates one client for the whole listen. It then loops:
 * search, yield an event if anything matched, wait. The client lives until the enumeration ends,
 * and the cancellation token is passed to both the search and the wait.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Runs an OpenSearch query on a schedule and yields an event when results are returned.
/// </summary>
public sealed class OpenSearchScheduleSearchTrigger : ITrigger
{
    /// <inheritdoc />
    public string TypeId => "openSearch.scheduleSearch";

    /// <inheritdoc />
    public string Title => "OpenSearch Schedule Search";

    /// <inheritdoc />
    public string Icon => "⏱️";

    /// <inheritdoc />
    public string Color => "#005eb8";

    /// <inheritdoc />
    public string Description => "Runs an OpenSearch query on a schedule and fires when results are returned.";

    /// <inheritdoc />
    public IEnumerable<SettingDefinition> Properties =>
    [
        .. OpenSearchCapabilitySettings.Connection,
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
    ];

    /// <inheritdoc />
    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var options = OpenSearchSettingsMapper.FromSettings(config);
        // Validation runs before the index check, so connection settings are checked even when the
        // index is blank.
        OpenSearchSettingsMapper.Validate(options);

        var index = S(config, "index");
        if (string.IsNullOrWhiteSpace(index))
        {
            // A blank index ends the stream before any client is created, so the caller sees an
            // empty sequence rather than an error.
            yield break;
        }

        // The second argument is the fallback interval of 60 seconds, which matches the default
        // text "60s".
        var interval = OpenSearchExecutorHelpers.ParseInterval(S(config, "interval", "60s"), TimeSpan.FromSeconds(60));
        // The query is parsed once, outside the loop, so every poll sends the same query.
        var query = OpenSearchExecutorHelpers.ParseJsonElement(S(config, "query", "{\"match_all\":{}}"), "query");
        using var client = OpenSearchClientHelper.CreateClient(options);

        while (!cancellationToken.IsCancellationRequested)
        {
            TriggerEvent? triggerEvent = null;

            // At most 100 hits are fetched per poll, while totalHits in the payload can be larger.
            var result = await client.SearchDocumentsAsync(new SearchDocumentsRequest
            {
                Index = index,
                Query = query,
                Size = 100
            }, cancellationToken).ConfigureAwait(false);

            // Nothing records earlier results, so documents that still match are reported again on
            // every poll. An empty result yields nothing for that round.
            if (result.Documents.Count > 0)
            {
                triggerEvent = new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        triggeredAt = DateTimeOffset.UtcNow,
                        documents = result.Documents.Select(d => new { id = d.Id, index = d.Index, document = d.Document }).ToArray(),
                        totalHits = result.TotalHits
                    }
                };
            }

            if (triggerEvent is not null)
            {
                // The async iterator suspends here until the consumer asks for the next event, so
                // the wait below starts only after the consumer is done with this one.
                yield return triggerEvent;
            }

            // Cancellation during the wait makes Task.Delay throw OperationCanceledException,
            // which ends the enumeration with that exception instead of a normal loop exit.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the setting as text. A missing key or a null value gives the fallback, or an empty
    /// string when there is none; for example, with no "interval" entry, S(cfg, "interval", "60s")
    /// yields "60s".
    /// </summary>
    private static string S(Dictionary<string, object> cfg, string key, string? fallback = null) =>
        cfg.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;
}
