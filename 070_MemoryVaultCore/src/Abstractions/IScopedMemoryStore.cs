/*
 * The same item operations as IMemoryStore, but the user and workspace ids live on the instance
 * instead of being passed with each call. It leaves out the two file-hash lookups. Keyword and
 * similarity searches keep topN defaulting to 10, and reminders keep an optional upper bound.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

/// <summary>
/// An <see cref="IMemoryStore"/> bound to one user and workspace.
/// </summary>
public interface IScopedMemoryStore
{
    /// <summary>
    /// These ids are fixed for the life of the instance and supply the scope for every method
    /// below.
    /// </summary>
    string UserId { get; }
    string WorkspaceId { get; }

    Task<MemoryItem> CreateAsync(MemoryItem item, CancellationToken cancellationToken = default);

    Task<MemoryItem?> GetByIdAsync(string id, CancellationToken cancellationToken = default);

    Task<MemoryItem?> UpdateAsync(MemoryItem item, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryItem>> QueryAsync(MemoryQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryItem>> SearchByKeywordAsync(string keyword, int topN = 10, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SimilarityMatch>> SearchBySimilarityAsync(float[] queryEmbedding, int topN = 10, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryItem>> GetDueRemindersAsync(DateTimeOffset asOfUtc, DateTimeOffset? untilUtc = null, CancellationToken cancellationToken = default);
}
