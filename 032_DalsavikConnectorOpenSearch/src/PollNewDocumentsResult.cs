namespace Dalsavik.Connector.OpenSearch;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Result of polling an index for new documents using a search-after cursor.
/// </summary>
public sealed record PollNewDocumentsResult
{
    /// <summary>
    /// Gets the returned documents.
    /// </summary>
    public IReadOnlyList<SearchHit> Documents { get; init; } = [];

    /// <summary>
    /// Gets the cursor to reuse on the next poll.
    /// </summary>
    public JsonElement? NextAfterSort { get; init; }
}
