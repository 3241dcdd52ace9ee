/*
 * Writes many documents to one index in a single bulk call as a workflow step. The documents come
 * from the step's resolved input and the optional documents setting. The result carries the
 * successful and failed counts and the errors list. A zeroed result flagged dryRun is handed to
 * the shared helper along with the work.
 */
namespace Dalsavik.Connector.Elasticsearch;

using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using CoreExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Connectors.Elasticsearch;

public sealed class ElasticsearchBulkIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";

    public override string CapabilityId => "bulkIndex";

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
                // Documents are parsed before the request is built, so the index setting is read
                // only after parsing returns.
                var documents = ElasticsearchExecutorHelpers.ParseBulkDocuments(ResolveInput(node, ctx), node.Settings.GetValueOrDefault("documents")?.ToString());
                var request = new BulkIndexRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Documents = documents,
                };
                var result = await client.BulkIndexAsync(request, ct).ConfigureAwait(false);
                // Failures inside the batch are reported as counts and errors in the output, not
                // as a failed step.
                return new
                {
                    successful = result.Successful,
                    failed = result.Failed,
                    errors = result.Errors,
                };
            }, new
            {
                successful = 0,
                failed = 0,
                dryRun = true,
            }, ct);
}
