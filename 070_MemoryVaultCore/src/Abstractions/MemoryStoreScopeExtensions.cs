/*
 * Binds an IMemoryStore to one user and workspace. ForUser wraps the store in a ScopedMemoryStore
 * that keeps both ids and forwards every call, putting those ids in front of the call's own
 * arguments. The wrapper holds no other state and does no work of its own, so results, nulls and
 * exceptions all come straight from the underlying store.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

public static class MemoryStoreScopeExtensions
{
    // A Workspace owns the data underneath it. Two workspaces
    // under the same user must never see each other's items, vectors,
    // relations, reminders, or even feature rows. No operation may move items
    // between workspaces silently.
    public static IScopedMemoryStore ForUser(
        this IMemoryStore store,
        string userId,
        string workspaceId) =>
        new ScopedMemoryStore(store, userId, workspaceId);
}

/// <summary>
/// Each instance fixes one scope for its lifetime; working in another workspace means creating a
/// new wrapper through ForUser rather than changing this one.
/// </summary>
internal sealed class ScopedMemoryStore : IScopedMemoryStore
{
    private readonly IMemoryStore _store;

    /// <summary>
    /// The ids are stored exactly as given with no checks, and every later call passes them
    /// unchanged to the store.
    /// </summary>
    public ScopedMemoryStore(IMemoryStore store, string userId, string workspaceId)
    {
        _store = store;
        UserId = userId;
        WorkspaceId = workspaceId;
    }

    public string UserId { get; }
    public string WorkspaceId { get; }

    /// <summary>
    /// The wrapper's ids are passed alongside the item; the wrapper itself neither reads nor
    /// changes any field on the item.
    /// </summary>
    public Task<MemoryItem> CreateAsync(MemoryItem item, CancellationToken cancellationToken = default) =>
        _store.CreateAsync(UserId, WorkspaceId, item, cancellationToken);

    public Task<MemoryItem?> GetByIdAsync(string id, CancellationToken cancellationToken = default) =>
        _store.GetByIdAsync(UserId, WorkspaceId, id, cancellationToken);

    public Task<MemoryItem?> UpdateAsync(MemoryItem item, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(UserId, WorkspaceId, item, cancellationToken);

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default) =>
        _store.DeleteAsync(UserId, WorkspaceId, id, cancellationToken);

    public Task<IReadOnlyList<MemoryItem>> QueryAsync(MemoryQuery query, CancellationToken cancellationToken = default) =>
        _store.QueryAsync(UserId, WorkspaceId, query, cancellationToken);

    public Task<IReadOnlyList<MemoryItem>> SearchByKeywordAsync(string keyword, int topN = 10, CancellationToken cancellationToken = default) =>
        _store.SearchByKeywordAsync(UserId, WorkspaceId, keyword, topN, cancellationToken);

    public Task<IReadOnlyList<SimilarityMatch>> SearchBySimilarityAsync(float[] queryEmbedding, int topN = 10, CancellationToken cancellationToken = default) =>
        _store.SearchBySimilarityAsync(UserId, WorkspaceId, queryEmbedding, topN, cancellationToken);

    public Task<IReadOnlyList<MemoryItem>> GetDueRemindersAsync(DateTimeOffset asOfUtc, DateTimeOffset? untilUtc = null, CancellationToken cancellationToken = default) =>
        _store.GetDueRemindersAsync(UserId, WorkspaceId, asOfUtc, untilUtc, cancellationToken);
}
