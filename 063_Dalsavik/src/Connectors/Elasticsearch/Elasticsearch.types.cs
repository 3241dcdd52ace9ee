/*
 * Immutable records carry the Elasticsearch connector's request and result shapes, keeping queries
 * and document bodies as raw JsonElement values; members marked required must be set in the object
 * initializer, and the others fall back to the defaults shown.
 */
using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed record PollNewDocumentsRequest
{
    required public string Index { get; init; }

    public JsonElement? Query { get; init; }

    public string SortField { get; init; } = "@timestamp";

    public JsonElement? AfterSort { get; init; }

    /// <summary>
    /// Falls back to 100; no range is enforced here, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public int Size { get; init; } = 100;
}

public sealed record IndexDocumentResult
{
    required public string Id { get; init; }
    required public string Index { get; init; }
    required public string Result { get; init; }
}

public sealed record GetDocumentResult
{
    required public string Id { get; init; }
    required public string Index { get; init; }
    required public JsonElement Document { get; init; }
}

public sealed record UpdateDocumentResult
{ 
    required public string Result { get; init; }
}

public sealed record DeleteDocumentResult
{
    required public string Result { get; init; }
}

public sealed record SearchDocumentsResult
{
    public long TotalHits { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a result built without hits is empty rather than null.
    /// </summary>
    public IReadOnlyList<SearchHit> Documents { get; init; } = [];
    public string? ScrollId { get; init; }
}

public sealed record SearchHit
{
    required public string Id { get; init; }
    required public string Index { get; init; }
    public double? Score { get; init; }
    required public JsonElement Document { get; init; }
}

public sealed record ExecuteRawQueryResult
{
    public IReadOnlyList<SearchHit> Hits { get; init; } = [];
    public JsonElement? Aggregations { get; init; }
    public long TotalHits { get; init; }
    public JsonElement? Raw { get; init; }
}

public sealed record BulkIndexResult
{
    public int Successful { get; init; }
    public int Failed { get; init; }
    /// <summary>
    /// Starts empty, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}
