/*
 * Per-user workspace contract in which every call takes userId. Workspaces can be created by name,
 * ensured by id with an optional name, listed, fetched, renamed and deleted. GetByIdAsync and
 * RenameAsync return a nullable workspace and DeleteAsync returns a bool.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

public interface IWorkspaceStore
{
    Task<Workspace> CreateAsync(
        string userId,
        string name,
        CancellationToken cancellationToken = default);

    Task EnsureAsync(
        string userId,
        string workspaceId,
        string? name,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Workspace>> ListAsync(
        string userId,
        CancellationToken cancellationToken = default);

    Task<Workspace?> GetByIdAsync(
        string userId,
        string workspaceId,
        CancellationToken cancellationToken = default);

    Task<Workspace?> RenameAsync(
        string userId,
        string workspaceId,
        string newName,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        string userId,
        string workspaceId,
        CancellationToken cancellationToken = default);
}
