/*
 * Runs deleteDocument: takes the index and document id from the node, sends one delete request
 * through the client ExecuteWithClientAsync supplies, and returns the server's result text.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchDeleteDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "deleteDocument";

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
                // Both index and id go through Require, matching their Required flag in the
                // definition; the placeholder after the delegate carries result "deleted" and
                // dryRun true, mirroring the single result key.
                var result = await client.DeleteDocumentAsync(new DeleteDocumentRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Id = OpenSearchExecutorHelpers.Require(node, "id"),
                }, ct).ConfigureAwait(false);
                return new { result = result.Result };
            },
            new { result = "deleted", dryRun = true },
            ct);
    }
}
