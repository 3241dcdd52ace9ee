using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents a single document hit from a search query.
/// </summary>
public sealed record SearchHit
{
    /// <summary>
    /// Gets the unique document identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets the index name where the document was found.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Gets the relevance score for this hit. May be null for non-scored queries.
    /// </summary>
    public double? Score { get; init; }

    /// <summary>
    /// Gets the document content as a JsonElement.
    /// </summary>
    /// <remarks>
    /// Uses JsonElement for flexible handling of different document structures.
    /// </remarks>
    public required JsonElement Document { get; init; }
}

/// <summary>
/// Represents the result of a search operation.
/// </summary>
public sealed record SearchDocumentsResult
{
    /// <summary>
    /// Gets the total number of documents that matched the search criteria.
    /// </summary>
    /// <remarks>
    /// This represents the total number of hits across all pages.
    /// </remarks>
    public long TotalHits { get; init; }

    /// <summary>
    /// Gets the documents for the current page.
    /// </summary>
    public IReadOnlyList<SearchHit> Documents { get; init; } = Array.Empty<SearchHit>();

    /// <summary>
    /// Gets the scroll ID for accessing additional results when scrolling is used.
    /// </summary>
    /// <remarks>
    /// This is populated when using scroll-based pagination in OpenSearch.
    /// Will be null for non-scrolled searches.
    /// </remarks>
    public string? ScrollId { get; init; }

    /// <summary>
    /// Gets the sort value of the last document in this result set.
    /// </summary>
    /// <remarks>
    /// This value should be passed as AfterSort in the next PollNewDocumentsRequest
    /// to poll for new documents without reprocessing existing ones.
    /// </remarks>
    public JsonElement? NextSearchAfter { get; init; }
}
