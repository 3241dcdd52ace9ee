/*
 * Immutable records describing index creation, with optional JSON mappings and settings, and index
 * deletion by name.
 */
using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed record CreateIndexRequest
{
    public required string Index { get; init; }
    public JsonElement? Mappings { get; init; }
    public JsonElement? Settings { get; init; }
}

public sealed record DeleteIndexRequest
{
    public required string Index { get; init; }
}
