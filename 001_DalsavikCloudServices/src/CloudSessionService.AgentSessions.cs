using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>Agent-session rows in CloudAgentSessions, read and revoked in their own scope.</summary>
public sealed partial class CloudSessionService
{
    /// <summary>
    /// Returns null for an unknown, revoked or expired token. A hit also stamps LastAccessAt, so
    /// every successful load writes to the database.
    /// </summary>
    private CloudSession? LoadAgentSessionFromDb(string token)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        var row = db.CloudAgentSessions.FirstOrDefault(s => s.SessionId == token && !s.IsRevoked);
        // A row whose ExpiresAt equals the current instant is still valid; only strictly earlier
        // times count as expired.
        if (row == null || row.ExpiresAt < DateTime.UtcNow)
            return null;
        row.LastAccessAt = DateTime.UtcNow;
        db.SaveChanges();
        return new CloudSession
        {
            Token = row.SessionId,
            UserId = row.UserId,
            DisplayName = row.DisplayName,
            Role = row.Role,
            ExpiresAt = row.ExpiresAt,
            CreatedAt = row.CreatedAt,
            IsAgentSession = true,
            BoundAgentId = row.BoundAgentId
        };
    }

    private void RevokeAgentSessionInDb(string token) =>
        RevokeRows(db => db.CloudAgentSessions.Where(s => s.SessionId == token && !s.IsRevoked));

    private void RevokeAgentSessionsInDb(string userId, string agentId) =>
        RevokeRows(db => db.CloudAgentSessions.Where(s => s.UserId == userId && s.BoundAgentId == agentId && !s.IsRevoked));

    private void RevokeAllAgentSessionsForUserInDb(string userId) =>
        RevokeRows(db => db.CloudAgentSessions.Where(s => s.UserId == userId && !s.IsRevoked));

    /// <summary>
    /// Each revoke uses its own scope and context. The callers' filters skip rows already revoked,
    /// so a repeat call changes nothing.
    /// </summary>
    private void RevokeRows(Func<DalsavikCloudDbContext, IQueryable<CloudAgentSession>> query)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        foreach (var row in query(db).ToList())
            row.IsRevoked = true;
        db.SaveChanges();
    }
}
