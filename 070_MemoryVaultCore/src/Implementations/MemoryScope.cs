/*
 * Validates a user and workspace pair before any scoped work. EnsureScope checks userId first and
 * then workspaceId, and throws ArgumentException naming the first one that is null, empty or
 * whitespace, so no call can go ahead with a blank scope.
 */
namespace MemoryVault.Core.Implementations;

internal static class MemoryScope
{
    internal static void EnsureScope(string userId, string workspaceId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("userId is required. There is no implicit 'see everything' path.", nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new ArgumentException("workspaceId is required. There is no implicit 'see everything' path.", nameof(workspaceId));
        }
    }
}
