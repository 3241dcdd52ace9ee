namespace Dalsavik.Connector.OpenSearch;

using System.Text.Json;

/// <summary>
/// Result of an aggregation query.
/// </summary>
public sealed record AggregateDataResult
{
    /// <summary>
    /// Gets the raw aggregation response.
    /// </summary>
    public required JsonElement Aggregations { get; init; }
}
