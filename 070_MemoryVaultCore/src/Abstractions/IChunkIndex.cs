/*
 * Chunk-level index contract where every call is addressed by user and workspace id. Writes take
 * an item id and a whole list of MemoryChunk values; removal is per item. Keyword and
 * query-embedding searches both return ChunkMatch results capped by topN, and listing an item's
 * chunks returns at most twelve unless the caller passes another topN.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Chunk-level search — use for long documents instead of embedding the whole file.
/// </summary>
public interface IChunkIndex
{
    Task ReplaceAsync(
        string userId,
        string workspaceId,
        string itemId,
        IReadOnlyList<MemoryChunk> chunks,
        CancellationToken cancellationToken = default);

    Task DeleteForItemAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChunkMatch>> SearchByKeywordAsync(
        string userId,
        string workspaceId,
        string keyword,
        int topN,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChunkMatch>> SearchBySimilarityAsync(
        string userId,
        string workspaceId,
        float[] queryEmbedding,
        int topN,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryChunk>> ListByItemAsync(
        string userId,
        string workspaceId,
        string itemId,
        int topN = 12,
        CancellationToken cancellationToken = default);
}
