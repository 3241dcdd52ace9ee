using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents a request to poll for new documents in a specified OpenSearch index.
/// All properties are strongly typed and immutable for compile-time type safety.
/// </summary>
public sealed record PollNewDocumentsRequest
{
    /// <summary>
    /// Gets the name of the index to poll for new documents.
    /// </summary>
    /// <remarks>
    /// Must be a valid index name. The index should contain documents that can be sorted
    /// by the sort field to determine order and detect new documents.
    /// </remarks>
    public required string Index { get; init; }

    /// <summary>
    /// Gets the OpenSearch query to filter documents when polling for new ones.
    /// </summary>
    /// <remarks>
    /// Should match the same query used for initial document retrieval to ensure
    /// consistent filtering. Pass null to poll for new documents without filtering.
    /// </remarks>
    public JsonElement? Query { get; init; }

    /// <summary>
    /// Gets the field to sort documents by for consistent ordering.
    /// </summary>
    /// <remarks>
    /// This field must be sortable and provide consistent ordering of documents.
    /// Common choices include timestamp fields, sequence numbers, or unique IDs.
    /// </remarks>
    public string SortField { get; init; } = "@timestamp";

    /// <summary>
    /// Gets the sort value to poll after for new documents.
    /// </summary>
    /// <remarks>
    /// This value should be the sort field value from the last processed document.
    /// Pass null to start polling from the beginning.
    /// </remarks>
    public JsonElement? AfterSort { get; init; }

    /// <summary>
    /// Gets the maximum number of new documents to return in one poll.
    /// </summary>
    public int Size { get; init; } = 100;
}
