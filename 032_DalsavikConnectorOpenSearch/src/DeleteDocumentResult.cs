namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents the result of a delete document operation.
/// </summary>
public sealed record DeleteDocumentResult
{
    /// <summary>
    /// Gets the result of the deletion operation (e.g., "deleted", "not_found").
    /// </summary>
    public required string Result { get; init; }
}
