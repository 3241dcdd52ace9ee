using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Answers a user question by fetching best matching memories (RAG-style).
/// </summary>
public interface IRetriever
{
    /// <summary>
    /// Searches only the given user's workspace.
    /// </summary>
    Task<RetrievalResult> RetrieveAsync(
        string userId,
        string workspaceId,
        string question,
        CancellationToken cancellationToken = default);
}
