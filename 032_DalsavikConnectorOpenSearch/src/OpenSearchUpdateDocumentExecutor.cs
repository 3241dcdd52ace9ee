/*
 * Updates one OpenSearch document by id. The work runs in a lambda passed to
 * ExecuteWithClientAsync, which supplies the client. The lambda builds the request from the node
 * settings and the resolved input and returns the response's Result. The helper also receives a
 * fixed object with operation "updated" and success true.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>Executor for updating an OpenSearch document by id.</summary>
public sealed class OpenSearchUpdateDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "updateDocument";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx,
        CancellationToken ct) =>
        OpenSearchExecutorHelpers.ExecuteWithClientAsync(this, node, device, ctx, async client =>
        {
            var input = ResolveInput(node, ctx);
            // The body is read from the input's "document" value, with the node's own "document"
            // setting passed as the alternative source.
            var document = OpenSearchExecutorHelpers.ParseJsonFromInput(
                input,
                "document",
                node.Settings.GetValueOrDefault("document")?.ToString());

            // Upsert is on only when the value parses as boolean true, such as "true" or "True"; a
            // missing value or "yes" leaves it false.
            var upsert = bool.TryParse(OpenSearchExecutorHelpers.Get(node, device, "upsert", null), out var parsed) && parsed;

            var response = await client.UpdateDocumentAsync(new UpdateDocumentRequest
            {
                Index = OpenSearchExecutorHelpers.Require(node, "index"),
                Id = OpenSearchExecutorHelpers.Require(node, "id"),
                Document = document,
                Upsert = upsert
            }, ct).ConfigureAwait(false);

            return new { result = response.Result };
        }, new { operation = "updated", success = true }, ct);
}
