using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Request for searching documents.
/// </summary>
public sealed record SearchDocumentsRequest
{
    /// <summary>
    /// Name of the index to search.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Query DSL object.
    /// </summary>
    public JsonElement? Query { get; init; }

    /// <summary>
    /// Starting offset for results.
    /// </summary>
    public int From { get; init; } = 0;

    /// <summary>
    /// Number of results to return.
    /// </summary>
    public int Size { get; init; } = 10;

    /// <summary>
    /// Scroll keepalive time (e.g., "2m", "5m").
    /// </summary>
    public string? Scroll { get; init; }

    /// <summary>
    /// Scroll ID for continuing a scroll.
    /// </summary>
    public string? ScrollId { get; init; }

    /// <summary>
    /// Search after values for pagination.
    /// </summary>
    public JsonElement? SearchAfter { get; init; }
}

/// <summary>
/// Request for executing a query DSL.
/// </summary>
public sealed record ExecuteQueryDslRequest
{
    /// <summary>
    /// Name of the index.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Complete query DSL body.
    /// </summary>
    public required JsonElement Body { get; init; }
}

/// <summary>
/// Request for bulk indexing.
/// </summary>
public sealed record BulkIndexRequest
{
    /// <summary>
    /// Name of the index.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Documents to index.
    /// </summary>
    public required IReadOnlyList<BulkDocumentItem> Documents { get; init; }
}

/// <summary>
/// A document item for bulk indexing.
/// </summary>
public sealed record BulkDocumentItem
{
    /// <summary>
    /// Document ID (optional, auto-generated if not provided).
    /// </summary>
    public string? Id { get; init; }

    /// <summary>
    /// Document content.
    /// </summary>
    public required JsonElement Document { get; init; }
}

/// <summary>
/// Request for aggregating data.
/// </summary>
public sealed record AggregateDataRequest
{
    /// <summary>
    /// Name of the index to aggregate.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Aggregation definition.
    /// </summary>
    public required JsonElement Aggregation { get; init; }

    /// <summary>
    /// Optional query to filter documents before aggregation.
    /// </summary>
    public JsonElement? Query { get; init; }
}

/// <summary>
/// Request for creating an index.
/// </summary>
public sealed record CreateIndexRequest
{
    /// <summary>
    /// Name of the index to create.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Index mappings.
    /// </summary>
    public JsonElement? Mappings { get; init; }

    /// <summary>
    /// Index settings.
    /// </summary>
    public JsonElement? Settings { get; init; }
}

/// <summary>
/// Request for deleting an index.
/// </summary>
public sealed record DeleteIndexRequest
{
    /// <summary>
    /// Name of the index to delete.
    /// </summary>
    public required string Index { get; init; }
}

/// <summary>
/// Request for checking if an index exists.
/// </summary>
public sealed record IndexExistsRequest
{
    /// <summary>
    /// Name of the index to check.
    /// </summary>
    public required string Index { get; init; }
}

/// <summary>
/// Request for getting index statistics.
/// </summary>
public sealed record GetIndexStatisticsRequest
{
    /// <summary>
    /// Name of the index.
    /// </summary>
    public required string Index { get; init; }
}

/// <summary>
/// Request for creating an index template.
/// </summary>
public sealed record CreateIndexTemplateRequest
{
    /// <summary>
    /// Name of the template.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Template configuration.
    /// </summary>
    public required JsonElement Template { get; init; }
}
