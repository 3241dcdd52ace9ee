/*
 * Contract for adding relations and reading them back, either per item or per entity name, within
 * a user and workspace. AddAsync takes the relation alone with no separate scope ids, and the
 * per-item delete returns an int.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

public interface IRelationStore
{
    Task AddAsync(MemoryRelation relation, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryRelation>> GetForItemAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemoryRelation>> GetForEntityAsync(
        string userId,
        string workspaceId,
        string entityName,
        CancellationToken cancellationToken = default);

    Task<int> DeleteForItemAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default);
}
