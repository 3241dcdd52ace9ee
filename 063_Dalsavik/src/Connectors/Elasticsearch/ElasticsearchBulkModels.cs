using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

/// <summary>Typed request for the BulkIndex action.</summary>
public sealed record BulkIndexRequest
{
    public required string Index { get; init; }
    /// <summary>
    /// Required, but the list may still be empty.
    /// </summary>
    public required IReadOnlyList<BulkDocumentItem> Documents { get; init; }
}

public sealed record BulkDocumentItem
{
    /// <summary>Optional document ID.</summary>
    public string? Id { get; init; }
    public required JsonElement Document { get; init; }
}
