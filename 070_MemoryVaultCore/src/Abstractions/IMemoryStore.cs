/*
 * Persistence contract for memory items in which every call takes userId and workspaceId before
 * its own arguments, so each operation targets one workspace. It covers create, read, update and
 * delete, filtered query, keyword and embedding search, due reminders, and lookups by file hash.
 * Reads and updates return a nullable item and delete returns a bool.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

public interface IMemoryStore
{
    Task<MemoryItem> CreateAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        CancellationToken cancellationToken = default);

    Task<MemoryItem?> GetByIdAsync(
        string userId,
        string workspaceId,
        string id,
        CancellationToken cancellationToken = default);

    Task<MemoryItem?> UpdateAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        string userId,
        string workspaceId,
        string id,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryItem>> QueryAsync(
        string userId,
        string workspaceId,
        MemoryQuery query,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryItem>> SearchByKeywordAsync(
        string userId,
        string workspaceId,
        string keyword,
        int topN = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the keyword search, this returns SimilarityMatch results rather than bare items; topN
    /// defaults to 10 for both searches.
    /// </summary>
    Task<IReadOnlyList<SimilarityMatch>> SearchBySimilarityAsync(
        string userId,
        string workspaceId,
        float[] queryEmbedding,
        int topN = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// asOfUtc is required and untilUtc is optional, so a caller can ask for reminders from an
    /// instant onward with no upper bound.
    /// </summary>
    Task<IReadOnlyList<MemoryItem>> GetDueRemindersAsync(
        string userId,
        string workspaceId,
        DateTimeOffset asOfUtc,
        DateTimeOffset? untilUtc = null,
        CancellationToken cancellationToken = default);

    Task<MemoryItem?> FindByFileHashAsync(
        string userId,
        string workspaceId,
        string fileHash,
        CancellationToken cancellationToken = default);

    /// <summary>Finds a soft-deleted item with the same hash (e.g. undo delete) and restores it.</summary>
    Task<MemoryItem?> FindSoftDeletedByFileHashAsync(
        string userId,
        string workspaceId,
        string fileHash,
        CancellationToken cancellationToken = default);
}
