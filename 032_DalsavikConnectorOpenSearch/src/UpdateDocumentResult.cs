namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents the result of an update document operation.
/// </summary>
public sealed record UpdateDocumentResult
{
    /// <summary>
    /// Gets the result of the update operation (e.g., "updated", "noop").
    /// </summary>
    public required string Result { get; init; }
}
