/*
 * Runs the executeRawQuery capability: a query body taken from step input or node settings is sent
 * to one index. The hits, aggregations and total hit count come back as the step result. Dry-run
 * mode returns empty hits and zero totals without contacting the cluster.
 */
using System.Linq;
using System.Text.Json;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchExecuteRawQueryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "executeRawQuery";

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
                // Step input wins over settings: a body property on input JSON, or a non-null body
                // entry in an input dictionary, is used first. Only then is the body setting
                // parsed. With neither, the step fails with "body JSON is required."
                var body = ElasticsearchExecutorHelpers.ParseJsonFromInput(
                    input,
                    "body",
                    node.Settings.GetValueOrDefault("body")?.ToString());

                var result = await client.ExecuteRawQueryAsync(new ExecuteRawQueryRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Body = body
                }, ct).ConfigureAwait(false);

                // Each hit is flattened to id, index and source, where source is the hit's
                // Document, and materialised into an array.
                var hits = result.Hits.Select(h => new
                {
                    id = h.Id,
                    index = h.Index,
                    source = h.Document
                }).ToArray();

                return new
                {
                    hits,
                    aggregations = result.Aggregations,
                    totalHits = result.TotalHits
                };
            },
            new { hits = Array.Empty<object>(), aggregations = new { }, totalHits = 0, dryRun = true },
            ct);
    }
}
