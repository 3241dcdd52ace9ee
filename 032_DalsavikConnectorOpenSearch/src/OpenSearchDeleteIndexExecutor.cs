/*
 * Runs deleteIndex: requires an index name from the node, sends one delete-index request through
 * the client ExecuteWithClientAsync supplies, and returns the index with its acknowledged flag.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchDeleteIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "deleteIndex";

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
                // The keys index and acknowledged are the output schema declared for deleteIndex;
                // the placeholder after the delegate uses the same keys plus dryRun.
                var result = await client.DeleteIndexAsync(new DeleteIndexRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                }, ct).ConfigureAwait(false);
                return new { index = result.Index, acknowledged = result.Acknowledged };
            },
            new { index = "dry-index", acknowledged = true, dryRun = true },
            ct);
    }
}
