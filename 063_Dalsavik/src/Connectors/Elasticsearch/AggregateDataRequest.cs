/*
 * Immutable record bundling a target index, a required JSON aggregation and an optional JSON
 * query.
 */
using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed record AggregateDataRequest
{
    public required string Index { get; init; }
    public required JsonElement Aggregation { get; init; }
    public JsonElement? Query { get; init; }
}
