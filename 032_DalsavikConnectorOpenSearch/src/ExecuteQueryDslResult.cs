namespace Dalsavik.Connector.OpenSearch;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Result of executing a raw Query DSL request.
/// </summary>
public sealed record ExecuteQueryDslResult
{
    /// <summary>
    /// Gets the matching documents.
    /// </summary>
    public IReadOnlyList<SearchHit> Hits { get; init; } = [];

    /// <summary>
    /// Gets the raw aggregation response, if any.
    /// </summary>
    public JsonElement? Aggregations { get; init; }

    /// <summary>
    /// Gets the total number of matching documents.
    /// </summary>
    public long TotalHits { get; init; }
}
