/*
 * Query and match types for memory search. Unset filters stay null, and a query defaults to ten
 * results sorted by "created". A chunk match's Reason is "semantic" unless it is set.
 */
namespace MemoryVault.Core.Models;

public sealed class ChunkMatch
{
    public required MemoryChunk Chunk { get; init; }
    public float Score { get; init; }
    public string Reason { get; init; } = "semantic";
}

public sealed class MemoryQuery
{
    public string? Text { get; set; }
    public int TopN { get; set; } = 10;
    public string? Category { get; set; }
    public MemoryItemType? Type { get; set; }
    public IReadOnlyDictionary<string, string>? MetadataFilters { get; set; }
    public DateTimeOffset? CreatedAfter { get; set; }
    public DateTimeOffset? CreatedBefore { get; set; }
    public string SortBy { get; set; } = "created";
    public DeletedItemsFilter Deleted { get; set; }
}
