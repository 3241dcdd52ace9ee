/*
 * Defines the indexDocument, bulkIndex and aggregateData steps of the openSearch connector. Each
 * executor passes OpenSearchExecutorHelpers.ExecuteWithClientAsync a lambda that builds a request
 * from node settings, device values and, for the first two, the resolved step input. The lambda
 * calls the client and maps the response to an anonymous output object. Next to the lambda goes a
 * fixed object flagged dryRun.
 */
using Dalsavik.Core.Connectors;
using System.Text.Json;
using OpenSearchExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchIndexDocumentExecutor : CapabilityExecutor
{
    /// <summary>
    /// All three executors share this ConnectorId; only CapabilityId tells them apart.
    /// </summary>
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "indexDocument";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, OpenSearchExecutionContext ctx, CancellationToken ct)
        => OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                var input = ResolveInput(node, ctx);
                // The document is parsed from the resolved input, with the node's document setting
                // passed in as text. The index must be present, while the id goes through Get,
                // which also receives the device.
                var documentJson = OpenSearchExecutorHelpers.ParseJsonFromInput(input, "document", node.Settings.GetValueOrDefault("document")?.ToString());

                var result = await client.IndexDocumentAsync(
                    new IndexDocumentRequest
                    {
                        Index = OpenSearchExecutorHelpers.Require(node, "index"),
                        Id = OpenSearchExecutorHelpers.Get(node, device, "id"),
                        Document = documentJson
                    }, ct).ConfigureAwait(false);

                // These lowercase names make up the output object; the dry-run object below uses
                // the same names plus dryRun.
                return new
                {
                    id = result.Id,
                    index = result.Index,
                    result = result.Result
                };
            },
            new { id = "dry-id", index = "dry-index", result = "created", dryRun = true },
            ct);
}

public sealed class OpenSearchBulkIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "bulkIndex";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, OpenSearchExecutionContext ctx, CancellationToken ct)
        => OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                var input = ResolveInput(node, ctx);
                // Documents are parsed from the resolved input together with the node's documents
                // setting, then written to the one required index in a single bulk call.
                var documents = OpenSearchExecutorHelpers.ParseBulkDocuments(input, node.Settings.GetValueOrDefault("documents")?.ToString());

                var result = await client.BulkIndexAsync(new BulkIndexRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Documents = documents
                }, ct).ConfigureAwait(false);

                // Unlike this live result, the dry-run object below has no errors field.
                return new
                {
                    successful = result.Successful,
                    failed = result.Failed,
                    errors = result.Errors
                };
            },
            new { successful = 0, failed = 0, dryRun = true },
            ct);
}

public sealed class OpenSearchAggregateDataExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "aggregateData";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, OpenSearchExecutionContext ctx, CancellationToken ct)
        => OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // Unlike the other two executors, this one ignores the step input and reads index,
                // aggregation and query from node settings. The aggregation goes through
                // ParseJsonElement with its setting name, and the query through
                // TryParseJsonElement.
                var result = await client.AggregateDataAsync(new AggregateDataRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Aggregation = OpenSearchExecutorHelpers.ParseJsonElement(node.Settings.GetValueOrDefault("aggregation")?.ToString(), "aggregation"),
                    Query = OpenSearchExecutorHelpers.TryParseJsonElement(node.Settings.GetValueOrDefault("query")?.ToString())
                }, ct).ConfigureAwait(false);

                return new
                {
                    aggregations = result.Aggregations
                };
            },
            new { aggregations = new { }, dryRun = true },
            ct);
}
