/*
 * Defines four capability executors for the "openSearch" connector. Each one hands a lambda to
 * OpenSearchExecutorHelpers.ExecuteWithClientAsync. The lambda reads any required node settings,
 * makes one call on the client and shapes the response into an anonymous object, which becomes the
 * success payload. In dry-run mode the lambda never runs, so no settings are read and no
 * connection is made, and the fixed dryRunPayload object is returned instead. Exceptions thrown
 * inside the lambda, including missing settings, come back as failed outcomes rather than being
 * thrown.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>Returns OpenSearch cluster health.</summary>
public sealed class OpenSearchGetClusterHealthExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "openSearch";

    /// <inheritdoc />
    public override string CapabilityId => "getClusterHealth";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // The lambda captures ct from this method, so cancellation reaches the client call itself.
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                var health = await client.GetClusterHealthAsync(ct).ConfigureAwait(false);
                // Only five health fields are kept, and their payload names come from the health
                // object's members. The dry-run payload instead carries clusterName, status, nodes
                // and a dispatched flag, so the two modes return different shapes.
                return new
                {
                    health.ClusterName,
                    health.Status,
                    health.Nodes,
                    health.ActiveShards,
                    health.UnassignedShards
                };
            },
            dryRunPayload: new
            {
                clusterName = "dry",
                status = "green",
                nodes = 1,
                dispatched = true
            },
            ct: ct);
    }
}

/// <summary>Retrieves a document by ID from an OpenSearch index.</summary>
public sealed class OpenSearchGetDocumentExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "openSearch";

    /// <inheritdoc />
    public override string CapabilityId => "getDocument";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // Require throws InvalidOperationException when a value is blank, and the helper
                // turns it into a failure such as "index is required." Index is read first, so if
                // both settings are missing only the index message appears.
                var request = new GetDocumentRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Id = OpenSearchExecutorHelpers.Require(node, "id")
                };
                // If the client throws OpenSearchDocumentNotFoundException, the helper reports a
                // user message telling the user to check the index and document ID.
                var result = await client.GetDocumentAsync(request, ct).ConfigureAwait(false);
                return new { result.Id, result.Document };
            },
            dryRunPayload: new
            {
                id = "dry-id",
                document = new { },
                dispatched = true
            },
            ct: ct);
    }
}

/// <summary>Returns document count and storage statistics for an index.</summary>
public sealed class OpenSearchGetIndexStatisticsExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "openSearch";

    /// <inheritdoc />
    public override string CapabilityId => "getIndexStatistics";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // Only the index setting is needed, and it is read from node settings alone, not
                // from device configuration.
                var request = new GetIndexStatisticsRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index")
                };
                var result = await client.GetIndexStatisticsAsync(request, ct).ConfigureAwait(false);
                // The dry-run counterpart returns zero typed as long for the count and as double
                // for the size.
                return new
                {
                    result.DocumentCount,
                    result.StorageMb
                };
            },
            dryRunPayload: new
            {
                documentCount = 0L,
                storageMb = 0.0,
                dispatched = true
            },
            ct: ct);
    }
}

/// <summary>Checks whether an index exists.</summary>
public sealed class OpenSearchIndexExistsExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "openSearch";

    /// <inheritdoc />
    public override string CapabilityId => "indexExists";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // A blank index fails here before any request is sent.
                var request = new IndexExistsRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index")
                };
                var exists = await client.IndexExistsAsync(request, ct).ConfigureAwait(false);
                // The payload carries only the Exists flag, while the dry run always reports true.
                return new { exists.Exists };
            },
            dryRunPayload: new { exists = true, dispatched = true },
            ct: ct);
    }
}
