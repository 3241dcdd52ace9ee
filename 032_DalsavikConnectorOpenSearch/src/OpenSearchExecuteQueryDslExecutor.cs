/*
 * Runs executeQueryDsl: builds a request body from the step input and the query setting, sends it
 * to the required index through the client ExecuteWithClientAsync supplies, and reshapes the hits,
 * aggregations and total count into the declared outputs.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchExecuteQueryDslExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "executeQueryDsl";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // The body is built first, from the resolved step input together with the query
                // setting, before Require checks the index inside the request initializer.
                var body = OpenSearchExecutorHelpers.ParseJsonFromInput(
                    ResolveInput(node, ctx),
                    "query",
                    node.Settings.GetValueOrDefault("query")?.ToString());

                var result = await client.ExecuteQueryDslAsync(new ExecuteQueryDslRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Body = body,
                }, ct).ConfigureAwait(false);

                // Hits are projected to id, index and document and materialized with ToArray; the
                // dry-run placeholder reports zero hits and an empty aggregations object.
                return new
                {
                    hits = result.Hits.Select(h => new { id = h.Id, index = h.Index, document = h.Document }).ToArray(),
                    aggregations = result.Aggregations,
                    totalHits = result.TotalHits,
                };
            },
            new { hits = Array.Empty<object>(), aggregations = new { }, totalHits = 0, dryRun = true },
            ct);
    }
}
