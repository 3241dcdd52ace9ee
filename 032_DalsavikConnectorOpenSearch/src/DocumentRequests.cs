using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>Index a single document.</summary>
public sealed record IndexDocumentRequest
{
    /// <summary>Target index name.</summary>
    public required string Index { get; init; }

    /// <summary>Optional document ID.</summary>
    public string? Id { get; init; }

    /// <summary>Document JSON body.</summary>
    public required JsonElement Document { get; init; }
}

/// <summary>Get a document by ID.</summary>
public sealed record GetDocumentRequest
{
    /// <summary>Target index name.</summary>
    public required string Index { get; init; }

    /// <summary>Document ID.</summary>
    public required string Id { get; init; }
}

/// <summary>Update a document.</summary>
public sealed record UpdateDocumentRequest
{
    /// <summary>Target index name.</summary>
    public required string Index { get; init; }

    /// <summary>Document ID.</summary>
    public required string Id { get; init; }

    /// <summary>New document JSON body.</summary>
    public required JsonElement Document { get; init; }

    /// <summary>When true, create the document if it does not exist.</summary>
    public bool Upsert { get; init; }
}

/// <summary>Delete a document by ID.</summary>
public sealed record DeleteDocumentRequest
{
    /// <summary>Target index name.</summary>
    public required string Index { get; init; }

    /// <summary>Document ID.</summary>
    public required string Id { get; init; }
}
