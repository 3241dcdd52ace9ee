/*
 * Init-only result that pairs a required MemoryItem with a duplicate flag, a metadata-refresh flag
 * and optional category and JSON suggestions.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

public sealed class FileIngestResult
{
    public required MemoryItem Item { get; init; }

    public bool Duplicate { get; init; }

    public bool OfferMetadataRefresh { get; init; }

    public string? SuggestedCategory { get; init; }

    public string? SuggestedMetadataJson { get; init; }
}
