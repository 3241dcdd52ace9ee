namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents the result of an index document operation.
/// </summary>
public sealed record IndexDocumentResult
{
    /// <summary>
    /// Gets the unique document identifier assigned by OpenSearch (either specified or auto-generated).
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the index name where the document was stored.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Gets the result of the indexing operation (e.g., "created", "updated").
    /// </summary>
    public required string Result { get; init; }
}
