using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Elasticsearch;

/// <summary>
/// Parameter definitions and typed request models for the Elasticsearch connector.
/// These are small records; the bulk models are defined separately.
/// </summary>

public sealed record UpdateDocumentRequest
{
    public required string Index { get; init; }
    public required string Id { get; init; }
    /// <summary>
    /// Held as a JsonElement so the body passes through without binding to a CLR type; required, so
    /// it is never omitted.
    /// </summary>
    public required JsonElement Document { get; init; }
    /// <summary>
    /// Defaults to false when the caller leaves it out.
    /// </summary>
    public bool Upsert { get; init; }
}

public sealed record DeleteDocumentRequest
{
    public required string Index { get; init; }
    public required string Id { get; init; }
}

public sealed record SearchDocumentsRequest
{
    public required string Index { get; init; }
    public JsonElement? Query { get; init; }
    public int From { get; init; } = 0;
    /// <summary>
    /// Without explicit values a search starts at hit 0 and returns 10 hits; From 20 with Size 10
    /// asks for hits 20 to 29.
    /// </summary>
    public int Size { get; init; } = 10;
    public string? Scroll { get; init; }
    /// <summary>
    /// Both scroll fields are optional and default to null.
    /// </summary>
    public string? ScrollId { get; init; }
}

public sealed record ExecuteRawQueryRequest
{
    public required string Index { get; init; }
    public required JsonElement Body { get; init; }
}
