/*
 * Types returned by retrieval: item matches with a score, hits that may carry a page number and
 * snippet, and a result that combines answer text, source items, hits and an optional aggregation
 * summary. The answer and the collections default to empty.
 */
namespace MemoryVault.Core.Models;

public sealed class SimilarityMatch
{
    public required MemoryItem Item { get; init; }
    public float Score { get; init; }
}

public sealed class RetrievalHit
{
    public required MemoryItem Item { get; init; }
    public float Score { get; init; }
    public string Reason { get; init; } = "semantic";
    public int? Page { get; init; }
    public string? Snippet { get; init; }
}

public sealed class RetrievalResult
{
    public string Answer { get; init; } = string.Empty;
    public IReadOnlyList<MemoryItem> Sources { get; init; } = Array.Empty<MemoryItem>();
    public IReadOnlyList<RetrievalHit> Hits { get; init; } = Array.Empty<RetrievalHit>();
    public string? AggregationSummary { get; init; }
}
