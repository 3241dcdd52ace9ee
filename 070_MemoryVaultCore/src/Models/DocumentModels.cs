/*
 * Plain result types for text pulled from a document: the whole text with an optional title,
 * metadata whose keys match case-insensitively by default, and per-page text.
 */
namespace MemoryVault.Core.Models;

public sealed class DocumentExtraction
{
    public string? Title { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<DocumentPage> Pages { get; init; } = Array.Empty<DocumentPage>();
}

public sealed class DocumentPage
{
    public int Number { get; init; }
    public string Text { get; init; } = string.Empty;
}
