namespace MemoryVault.Core.Models;

/// <summary>A stored document or note, with its extracted text and metadata JSON.</summary>
public sealed class MemoryItem
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public MemoryItemType Type { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? FilePath { get; set; }
    public string? ExtractedText { get; set; }
    public float[]? EmbeddingVector { get; set; }
    public string? Metadata { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One indexed slice of an item's text.</summary>
public sealed class MemoryChunk
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public int Index { get; set; }
    public int? Page { get; set; }
    public string Text { get; set; } = string.Empty;
    public float[]? EmbeddingVector { get; set; }
}

/// <summary>A link from an item to another item or to a named entity.</summary>
public sealed class MemoryRelation
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string FromItemId { get; set; } = string.Empty;
    public string RelationType { get; set; } = string.Empty;
    public string? ToItemId { get; set; }
    public string? ToEntity { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Workspace
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class ExtractedEntity
{
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
}
