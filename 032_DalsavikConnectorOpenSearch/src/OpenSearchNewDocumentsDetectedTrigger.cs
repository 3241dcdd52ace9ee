using System.Runtime.CompilerServices;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Polls one index pattern and yields one event per new document, resuming each poll after the
/// sort values of the last document seen so documents already emitted do not fire again.
/// </summary>
public sealed class OpenSearchNewDocumentsDetectedTrigger : ITrigger
{
    public string TypeId => "openSearch.newDocumentsDetected";
    public string Title => "OpenSearch New Documents";
    public string Icon => "🆕";
    public string Color => "#005eb8";
    public string Description => "Monitors indexes and triggers when new documents are discovered.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        .. OpenSearchCapabilitySettings.Connection,
        new() { Name = "index", Label = "Index pattern", Type = "text", Required = true },
        new() { Name = "query", Label = "Query filter (JSON, optional)", Type = "textarea" },
        new() { Name = "pollInterval", Label = "Poll interval (e.g. 30s)", Type = "text", DefaultValue = "30s" },
        new() { Name = "sortField", Label = "Sort field", Type = "text", DefaultValue = "@timestamp" },
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var options = OpenSearchSettingsMapper.FromSettings(config);
        OpenSearchSettingsMapper.Validate(options);

        var index = S(config, "index");
        if (string.IsNullOrWhiteSpace(index))
            yield break;

        var pollInterval = OpenSearchExecutorHelpers.ParseInterval(S(config, "pollInterval", "30s"), TimeSpan.FromSeconds(30));
        var sortField = S(config, "sortField", "@timestamp");
        JsonElement? query = string.IsNullOrWhiteSpace(S(config, "query"))
            ? null
            : OpenSearchExecutorHelpers.ParseJsonElement(S(config, "query"), "query");
        JsonElement? afterSort = null;

        using var client = OpenSearchClientHelper.CreateClient(options);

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

            foreach (var doc in poll.Documents)
            {
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        triggeredAt = DateTimeOffset.UtcNow,
                        document = doc.Document,
                        documentId = doc.Id,
                        index = doc.Index,
                    },
                };
            }

            // An empty poll has no sort values; the previous cursor stays so nothing is replayed.
            afterSort = poll.NextAfterSort ?? afterSort;
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string S(Dictionary<string, object> cfg, string key, string? fallback = null)
        => cfg.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;
}
