/*
 * Stores a single JSON document as a workflow step. It takes the document from the step's resolved
 * input or the document setting, sends it with the index and optional id, and returns the id,
 * index and result text reported by the client. A placeholder result flagged dryRun is given to
 * the shared helper alongside the work.
 */
namespace Dalsavik.Connector.Elasticsearch;

using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using CoreExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchIndexDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";

    public override string CapabilityId => "indexDocument";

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
                // The label document is passed with the input and the setting text so the parser
                // can name the field. A missing setting becomes null text.
                JsonElement document = ElasticsearchExecutorHelpers.ParseJsonFromInput(ResolveInput(node, ctx), "document", node.Settings.GetValueOrDefault("document")?.ToString());
                var request = new IndexDocumentRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Id = ElasticsearchExecutorHelpers.Get(node, device, "id"),
                    Document = document,
                };
                var result = await client.IndexDocumentAsync(request, ct).ConfigureAwait(false);
                // The id is taken from the response rather than the request, so an id the server
                // assigned is what later steps receive.
                return new
                {
                    id = result.Id,
                    index = result.Index,
                    result = result.Result,
                };
            },
            new
            {
                id = "dry-id",
                index = "dry-index",
                result = "created",
                dryRun = true,
            }, ct);
}
