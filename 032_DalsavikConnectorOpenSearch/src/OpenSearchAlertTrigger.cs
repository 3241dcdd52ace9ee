/*
 * Polls an OpenSearch index on a fixed interval and yields a trigger event whenever a count
 * evaluation exceeds the configured threshold. ListenAsync maps and validates the connection
 * settings, then reads the index, threshold, interval and optional query from the same config
 * dictionary. It reuses one client for every poll until the token is cancelled. The S and ParseInt
 * helpers supply fallbacks, so missing or malformed values become defaults instead of throwing.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>Starts workflows when an OpenSearch query hit count exceeds a threshold.</summary>
public sealed class OpenSearchAlertTrigger : ITrigger
{
    public string TypeId => "openSearch.alertTrigger";
    public string Title => "OpenSearch Alert";
    public string Icon => "🚨";
    public string Color => "#005eb8";
    public string Description => "Monitors queries and starts workflows when hit counts exceed a threshold.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        ..OpenSearchCapabilitySettings.Connection,
        new() { Name = "index", Label = "Index pattern", Type = "text", Required = true },
        new() { Name = "query", Label = "Query (JSON, optional)", Type = "textarea" },
        new()
        {
            Name = "countGreaterThan",
            Label = "Count greater than",
            Type = "number",
            Required = true,
            DefaultValue = "100"
        },
        new()
        {
            Name = "pollInterval",
            Label = "Poll interval (e.g. 60s)",
            Type = "text",
            DefaultValue = "60s"
        }
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var opts = OpenSearchSettingsMapper.FromSettings(config);
        OpenSearchSettingsMapper.Validate(opts);

        var index = S(config, "index");
        // A blank index ends the stream with no events and before any client is created, although
        // the connection settings have already been validated.
        if (string.IsNullOrWhiteSpace(index))
            yield break;

        // Parsing uses the invariant culture with integer style, so "abc", "1e3" or "1,000" all
        // fall back to 100.
        var countGreaterThan = ParseInt(S(config, "countGreaterThan"), 100);
        var pollInterval = OpenSearchExecutorHelpers.ParseInterval(S(config, "pollInterval", "60s"), TimeSpan.FromSeconds(60));
        var rawQuery = S(config, "query");
        // An empty or whitespace query stays null; otherwise whatever TryParseJsonElement returns
        // is passed straight to each evaluation.
        var query = string.IsNullOrWhiteSpace(rawQuery) ? null : OpenSearchExecutorHelpers.TryParseJsonElement(rawQuery);

        // The client is disposed when the enumeration ends, including when the consumer stops
        // iterating early.
        using var client = OpenSearchClientHelper.CreateClient(opts);

        while (!cancellationToken.IsCancellationRequested)
        {
            var evaluation = await client.EvaluateAlertAsync(new AlertEvaluationRequest
            {
                Index = index,
                Query = query,
                CountGreaterThan = countGreaterThan
            }, cancellationToken).ConfigureAwait(false);

            // While the count stays above the threshold, an event is yielded on every poll, for
            // example once a minute with the default 60s interval.
            if (evaluation.ThresholdExceeded)
            {
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        evaluatedAtUtc = DateTimeOffset.UtcNow,
                        count = evaluation.Count,
                        thresholdExceeded = true,
                        countGreaterThan
                    }
                };
            }

            // Cancellation during this delay throws out of the enumerator; the loop condition only
            // sees cancellation between polls.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A missing key or null value yields the fallback, or an empty string when no fallback is
    /// given.
    /// </summary>
    private static string S(Dictionary<string, object?> cfg, string key, string? fallback = null)
        => cfg.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;

    private static int ParseInt(string raw, int fallback)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
}
