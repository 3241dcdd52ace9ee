/*
 * Result types for entity extraction: an optional suggested category, the entities and relations
 * found, and free-form fields. A relation starts at an item id and may point to another item id,
 * an entity name, or neither, since both targets are nullable.
 */
namespace MemoryVault.Core.Models;

public sealed class EntityExtractionResult
{
    public string? SuggestedCategory { get; init; }
    public IReadOnlyList<ExtractedEntity> Entities { get; init; } = Array.Empty<ExtractedEntity>();
    public IReadOnlyList<ExtractedRelation> Relations { get; init; } = Array.Empty<ExtractedRelation>();
    public IReadOnlyDictionary<string, object?> StructuredFields { get; init; } = new Dictionary<string, object?>();
}

public sealed class ExtractedRelation
{
    public string FromItemId { get; init; } = string.Empty;
    public string RelationType { get; init; } = string.Empty;
    public string? ToItemId { get; init; }
    public string? ToEntity { get; init; }
}
