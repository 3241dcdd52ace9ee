/*
 * Immutable result records for Elasticsearch connector operations: raw aggregation JSON, index
 * create/delete acknowledgements, cluster health counts, and a page of polled documents. Values
 * are set through init-only properties, and the required members must be supplied at construction.
 */
using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed record AggregateDataResult
{
    public required JsonElement Aggregations { get; init; }
}

public sealed record CreateIndexResult
{
    public required string Index { get; init; }
    public bool Acknowledged { get; init; }
}

public sealed record DeleteIndexResult
{
    public required string Index { get; init; }
    public bool Acknowledged { get; init; }
}

public sealed record ClusterHealthResult
{
    public required string ClusterName { get; init; }
    public required string Status { get; init; }
    public int NumberOfNodes { get; init; }
    public int ActiveShards { get; init; }
    public int RelocatingShards { get; init; }
    public int UnassignedShards { get; init; }
}

public sealed record PollNewDocumentsResult
{
    /// <summary>
    /// Defaults to an empty array, so an unset result yields zero documents instead of null.
    /// </summary>
    public IReadOnlyList<SearchHit> Documents { get; init; } = Array.Empty<SearchHit>();
    /// <summary>
    /// Null when no sort cursor accompanies the page.
    /// </summary>
    public JsonElement? NextAfterSort { get; init; }
}
