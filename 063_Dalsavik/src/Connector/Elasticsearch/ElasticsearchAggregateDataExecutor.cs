/*
 * Runs an Elasticsearch aggregation as a workflow step. It builds an AggregateDataRequest from the
 * node's settings and sends it through the client that the shared helper supplies. It returns only
 * the aggregations from the response. The helper also receives a placeholder result with empty
 * aggregations and a dryRun flag.
 */
namespace Dalsavik.Connector.Elasticsearch;

using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using CoreExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchAggregateDataExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";

    public override string CapabilityId => "aggregateData";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        CoreExecutionContext ctx,
        CancellationToken ct)
        => ElasticsearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // Settings are read as text, and a missing key becomes null text before parsing.
                // The query goes through the Try parser, while aggregation goes through
                // ParseJsonElement with its setting name.
                var request = new AggregateDataRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Aggregation = ElasticsearchExecutorHelpers.ParseJsonElement(
                        node.Settings.GetValueOrDefault("aggregation")?.ToString(),
                        "aggregation"),
                    Query = ElasticsearchExecutorHelpers.TryParseJsonElement(node.Settings.GetValueOrDefault("query")?.ToString()),
                };
                var result = await client.AggregateDataAsync(request, ct).ConfigureAwait(false);
                // Only the aggregations are passed on, so later steps never see any other part of
                // the response.
                return new
                {
                    aggregations = result.Aggregations,
                };
            }, new
            {
                aggregations = new { },
                dryRun = true,
            }, ct);
}
