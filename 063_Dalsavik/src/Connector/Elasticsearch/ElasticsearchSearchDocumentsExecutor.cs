/*
 * Runs the searchDocuments capability. It combines a query from node settings or step input with
 * paging and scroll values from merged settings, searches one index, and returns total hits,
 * flattened documents and any scroll id. Dry-run mode returns zero hits and an empty document
 * list.
 */
using System.Linq;
using System.Text.Json;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchSearchDocumentsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "searchDocuments";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        return ElasticsearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                var input = ResolveInput(node, ctx);
                // A blank query setting leaves query null, which is only allowed when there is no
                // step input.
                JsonElement? query = ElasticsearchExecutorHelpers.TryParseJsonElement(
                    node.Settings.GetValueOrDefault("query")?.ToString());

                if (input is not null)
                {
                    // When input exists, a query property in the input wins, and the setting's raw
                    // text is the fallback. For example, input without a query and no query
                    // setting throws "query JSON is required."
                    query = ElasticsearchExecutorHelpers.ParseJsonFromInput(input, "query", query?.GetRawText());
                }

                // Index comes from node settings only, while from, size, scroll and scrollId may
                // also come from device configuration. From defaults to 0 and size to 10, and
                // absent scroll values are sent as empty strings.
                var result = await client.SearchDocumentsAsync(new SearchDocumentsRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Query = query,
                    From = ElasticsearchExecutorHelpers.GetInt(node, device, "from"),
                    Size = ElasticsearchExecutorHelpers.GetInt(node, device, "size", 10),
                    Scroll = ElasticsearchExecutorHelpers.Get(node, device, "scroll"),
                    ScrollId = ElasticsearchExecutorHelpers.Get(node, device, "scrollId")
                }, ct).ConfigureAwait(false);

                // Each result is flattened to id, index, score and source, where source is the
                // matched document body.
                var documents = result.Documents.Select(d => new
                {
                    id = d.Id,
                    index = d.Index,
                    score = d.Score,
                    source = d.Document
                }).ToArray();

                return new
                {
                    totalHits = result.TotalHits,
                    documents,
                    scrollId = result.ScrollId
                };
            },
            new { totalHits = 0, documents = Array.Empty<object>(), dryRun = true },
            ct);
    }
}
