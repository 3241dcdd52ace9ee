using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents the result of a get document operation.
/// </summary>
public sealed record GetDocumentResult
{
    /// <summary>
    /// Gets the document identifier that was requested.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the document content as a JsonElement.
    /// </summary>
    /// <remarks>
    /// Uses JsonElement for flexible handling of different document structures.
    /// </remarks>
    public required JsonElement Document { get; init; }
}
