/*
 * Runs a one-off OpenSearch search for a workflow step and returns the hits together with the
 * cursors needed to fetch the next page. The query comes from the node settings or from upstream
 * input and is combined with paging options. The work happens inside a delegate handed to
 * ExecuteWithClientAsync, which supplies the client, and the delegate builds its result object
 * from the search response.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Executes OpenSearch document searches (Search step).
/// </summary>
public sealed class OpenSearchSearchDocumentsExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "openSearch";

    /// <inheritdoc/>
    public override string CapabilityId => "searchDocuments";

    /// <inheritdoc/>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(this, node, device, ctx, async client =>
        {
            var input = ResolveInput(node, ctx);
            // The settings query is parsed first and serves as the fallback. When upstream input
            // exists, its query field is tried with that raw text as the default, so the input
            // takes precedence over the settings.
            var queryJson = OpenSearchExecutorHelpers.TryParseJsonElement(node.Settings.GetValueOrDefault("query")?.ToString());
            if (input is not null)
            {
                queryJson = OpenSearchExecutorHelpers.ParseJsonFromInput(input, "query", queryJson?.GetRawText());
            }

            // from and size default to 0 and 10, so an unconfigured step asks for the first ten
            // hits. Both values are looked up on the node and the device.
            var from = OpenSearchExecutorHelpers.GetInt(node, device, "from", 0);
            var size = OpenSearchExecutorHelpers.GetInt(node, device, "size", 10);
            var scroll = OpenSearchExecutorHelpers.Get(node, device, "scroll");
            var scrollId = OpenSearchExecutorHelpers.Get(node, device, "scrollId");
            var searchAfter = OpenSearchExecutorHelpers.TryParseJsonElement(OpenSearchExecutorHelpers.Get(node, device, "searchAfter"));

            // index is the only required value, and it is read from the node alone, unlike the
            // paging values that also consult the device.
            var result = await client.SearchDocumentsAsync(new SearchDocumentsRequest
            {
                Index = OpenSearchExecutorHelpers.Require(node, "index"),
                Query = queryJson,
                From = from,
                Size = size,
                Scroll = scroll,
                ScrollId = scrollId,
                SearchAfter = searchAfter
            }, ct).ConfigureAwait(false);

            // scrollId and searchAfter echo the response's continuation values, so a later step
            // can pass them back in as settings to fetch the next page.
            return new
            {
                totalHits = result.TotalHits,
                documents = result.Documents.Select(d => new
                {
                    id = d.Id,
                    index = d.Index,
                    score = d.Score,
                    document = d.Document
                }).ToArray(),
                scrollId = result.ScrollId,
                searchAfter = result.NextSearchAfter
            };
        }, new { totalHits = 0, documents = Array.Empty<object>(), silent = true }, ct);
    }
}
