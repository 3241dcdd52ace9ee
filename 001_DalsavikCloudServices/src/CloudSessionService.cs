/*
 * Keeps bearer sessions in an in-memory map keyed by session token, plus a second map of one-time
 * refresh tokens for interactive sessions. Interactive sessions live only in memory and expire
 * after 24 hours. Each new one for a user evicts that user's other interactive sessions and
 * refresh records. Agent sessions are bound to a trimmed agent id and stored as CloudAgentSession
 * rows through a scoped DalsavikCloudDbContext. They are rotated by revoking the old row and
 * inserting a new one. A lookup that misses the cache falls back to LoadAgentSessionFromDb, and
 * role changes replace cached CloudSession objects with copies instead of mutating them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Cloud.Data;
using Dalsavik.Core.Engine;

namespace Dalsavik.Cloud.Services;

public sealed partial class CloudSessionService
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Maps session token to session and holds both interactive and agent sessions, which are told
    /// apart by IsAgentSession.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudSession> _sessions = new();
    /// <summary>
    /// Maps each interactive refresh token to the user data needed to mint a replacement session; a
    /// token is used up by removing its entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, InteractiveRefreshRecord> _interactiveRefresh = new();

    public CloudSessionService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public CloudSession CreateSession(string userId, string displayName, bool isAdmin)
        => CreateSessionWithRefresh(userId, displayName, isAdmin).Session;

    /// <summary>Interactive server session with a one-time refresh token.</summary>
    public (CloudSession Session, string RefreshToken) CreateSessionWithRefresh(
        string userId, string displayName, bool isAdmin)
    {
        // ToArray takes a snapshot so entries can be removed while iterating; only this user's
        // interactive sessions are dropped, so agent sessions survive a new login.
        foreach (var kv in _sessions.ToArray())
        {
            if (kv.Value.UserId == userId && !kv.Value.IsAgentSession)
                _sessions.TryRemove(kv.Key, out _);
        }

        // Any earlier refresh token of the user stops working once the new one is issued.
        foreach (var kv in _interactiveRefresh.ToArray())
        {
            if (kv.Value.UserId == userId)
                _interactiveRefresh.TryRemove(kv.Key, out _);
        }

        var session = InsertInteractiveSession(userId, displayName, isAdmin);
        var refreshToken = NewOpaqueToken();
        // The record copies identity and role rather than the session token, so a later refresh
        // does not need the old session to still be cached.
        _interactiveRefresh[refreshToken] = new InteractiveRefreshRecord(
            userId, displayName, isAdmin, session.CreatedAt);

        return (session, refreshToken);
    }

    /// <summary>Rotates session + refresh token. Old refresh token is single-use.</summary>
    public (CloudSession Session, string RefreshToken)? RefreshInteractiveSession(string refreshToken)
    {
        // TryRemove both finds and consumes the token, so if two callers race with the same token
        // only one gets the record and the other gets null.
        if (!_interactiveRefresh.TryRemove(refreshToken.Trim(), out var rec))
            return null;

        return CreateSessionWithRefresh(rec.UserId, rec.DisplayName, rec.IsAdmin);
    }

    public CloudSession CreateAgentSession(string userId, string displayName, bool isAdmin, string agentId)
        => CreateAgentSessionWithRefresh(userId, displayName, isAdmin, agentId).Session;

    /// <summary>
    /// Agent session with rotating refresh token (persisted).
    /// </summary>
    public (CloudSession Session, string RefreshToken) CreateAgentSessionWithRefresh(
        string userId, string displayName, bool isAdmin, string agentId)
    {
        // The agent id is trimmed here and in RefreshAgentSession so stored and presented ids
        // compare equal despite surrounding whitespace.
        var boundAgent = agentId.Trim();
        RevokeAgentSessionsInDb(userId, boundAgent);

        // Only cached sessions of this user bound to the same agent are evicted; interactive
        // sessions and sessions of other agents are kept.
        foreach (var kv in _sessions.ToArray())
        {
            if (kv.Value.UserId == userId && kv.Value.IsAgentSession &&
                kv.Value.BoundAgentId == boundAgent)
            {
                _sessions.TryRemove(kv.Key, out _);
            }
        }

        var refreshToken = NewOpaqueToken();
        // Agent expiry comes from AgentAuthPolicy.AccessTokenLifetime, not the fixed 24 hours used
        // for interactive sessions.
        var expires = DateTime.UtcNow.Add(AgentAuthPolicy.AccessTokenLifetime);
        var session = BuildSession(userId, displayName, isAdmin, true, boundAgent, expires);
        // The row is saved before the session enters the cache, so if SaveChanges throws the
        // caller gets no session and nothing is cached.
        PersistAgentSession(session, refreshToken, expires);
        _sessions[session.Token] = session;
        return (session, refreshToken);
    }

    public (CloudSession Session, string RefreshToken)? RefreshAgentSession(
        string refreshToken, string agentId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        // A row matches only when both the refresh token and the agent id equal the trimmed inputs
        // and the row is not revoked; a token that was already rotated therefore returns null.
        var row = db.CloudAgentSessions.FirstOrDefault(
            s => s.RefreshToken == refreshToken.Trim() &&
                 s.BoundAgentId == agentId.Trim() &&
                 !s.IsRevoked);
        if (row == null)
            return null;

        var oldId = row.SessionId;
        // Evicts the old access token from the cache so it no longer resolves from memory.
        _sessions.TryRemove(oldId, out _);
        row.IsRevoked = true;

        var newSessionId = NewOpaqueToken();
        var newRefresh = NewOpaqueToken();
        var expires = DateTime.UtcNow.Add(AgentAuthPolicy.AccessTokenLifetime);
        var now = DateTime.UtcNow;

        // The new row keeps the original CreatedAt, so it records the first login of the chain,
        // while LastAccessAt and ExpiresAt restart from now; the revocation and the insert are
        // written by one SaveChanges call.
        db.CloudAgentSessions.Add(new CloudAgentSession
        {
            SessionId = newSessionId,
            UserId = row.UserId,
            DisplayName = row.DisplayName,
            Role = row.Role,
            BoundAgentId = row.BoundAgentId,
            CreatedAt = row.CreatedAt,
            LastAccessAt = now,
            ExpiresAt = expires,
            RefreshToken = newRefresh,
            IsRevoked = false
        });
        db.SaveChanges();

        // The cached session mirrors the new row, so GetSession resolves the new token without a
        // database read.
        var restored = new CloudSession
        {
            Token = newSessionId,
            UserId = row.UserId,
            DisplayName = row.DisplayName,
            Role = row.Role,
            ExpiresAt = expires,
            CreatedAt = row.CreatedAt,
            IsAgentSession = true,
            BoundAgentId = row.BoundAgentId
        };
        _sessions[newSessionId] = restored;
        return (restored, newRefresh);
    }

    private CloudSession InsertInteractiveSession(string userId, string displayName, bool isAdmin)
    {
        var session = BuildSession(userId, displayName, isAdmin, false, null, DateTime.UtcNow.AddHours(24));
        _sessions[session.Token] = session;
        return session;
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one '='. Swapping '+' and '/' for '-'
    /// and '_' and trimming the padding leaves a 43-character token that is safe in URLs.
    /// </summary>
    private static string NewOpaqueToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');

    private static CloudSession BuildSession(
        string userId, string displayName, bool isAdmin,
        bool isAgentSession, string? boundAgentId, DateTime expiresAt) =>
        new CloudSession
        {
            Token = NewOpaqueToken(),
            UserId = userId,
            DisplayName = displayName,
            Role = isAdmin ? "Admin" : "Operator",
            ExpiresAt = expiresAt,
            CreatedAt = DateTime.UtcNow,
            IsAgentSession = isAgentSession,
            BoundAgentId = boundAgentId
        };

    public CloudSession? GetSession(string token)
    {
        // An expired cached session is removed on access and reported as missing.
        if (_sessions.TryGetValue(token, out var session))
        {
            if (session.ExpiresAt < DateTime.UtcNow)
            {
                _sessions.TryRemove(token, out _);
                return null;
            }
            return session;
        }

        // On a cache miss, whatever LoadAgentSessionFromDb returns is cached under the same token,
        // so later lookups skip the database.
        var restored = LoadAgentSessionFromDb(token);
        if (restored != null)
            _sessions[token] = restored;
        return restored;
    }

    public void RemoveSession(string token)
    {
        _sessions.TryRemove(token, out _);
        // The database call runs whether or not the token was found in the cache.
        RevokeAgentSessionInDb(token);
    }

    /// <summary>
    /// Clears cached sessions of both kinds and the user's interactive refresh tokens, then calls
    /// RevokeAllAgentSessionsForUserInDb.
    /// </summary>
    public void RemoveSessionsForUser(string userId)
    {
        foreach (var kv in _sessions.ToArray())
        {
            if (kv.Value.UserId == userId)
                _sessions.TryRemove(kv.Key, out _);
        }

        foreach (var kv in _interactiveRefresh.ToArray())
        {
            if (kv.Value.UserId == userId)
                _interactiveRefresh.TryRemove(kv.Key, out _);
        }

        RevokeAllAgentSessionsForUserInDb(userId);
    }

    /// <summary>Updates role on an existing bearer session.</summary>
    public bool UpdateSessionRole(string token, bool isAdmin)
    {
        // Only cached sessions can be updated; a token known only to the database returns false,
        // and no database row is changed here.
        if (!_sessions.TryGetValue(token, out var session))
            return false;

        // WithRole builds a replacement object, so a caller already holding the old CloudSession
        // keeps seeing the old role.
        _sessions[token] = WithRole(session, isAdmin);
        return true;
    }

    /// <summary>Syncs role on all active bearer/interactive sessions for a user (including agents).</summary>
    public void UpdateRoleForActiveSessions(string userId, bool isAdmin)
    {
        foreach (var kv in _sessions.ToArray())
        {
            if (kv.Value.UserId != userId)
                continue;
            _sessions[kv.Key] = WithRole(kv.Value, isAdmin);
        }

        foreach (var kv in _interactiveRefresh.ToArray())
        {
            // TryUpdate writes only if the entry still equals the snapshot value, which records
            // compare by value; a record consumed or replaced meanwhile is left alone instead of
            // being revived.
            if (kv.Value.UserId == userId)
                _interactiveRefresh.TryUpdate(kv.Key, kv.Value with { IsAdmin = isAdmin }, kv.Value);
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        // Non-revoked agent rows get the new role too, so sessions restored or refreshed from the
        // database carry it.
        foreach (var row in db.CloudAgentSessions.Where(s => s.UserId == userId && !s.IsRevoked).ToList())
            row.Role = isAdmin ? "Admin" : "Operator";
        db.SaveChanges();
    }

    /// <summary>
    /// Copies every field except Role, so a new CloudSession property must be added here or it is
    /// lost on role changes.
    /// </summary>
    private static CloudSession WithRole(CloudSession session, bool isAdmin) =>
        new()
        {
            Token = session.Token,
            UserId = session.UserId,
            DisplayName = session.DisplayName,
            Role = isAdmin ? "Admin" : "Operator",
            ExpiresAt = session.ExpiresAt,
            CreatedAt = session.CreatedAt,
            IsAgentSession = session.IsAgentSession,
            BoundAgentId = session.BoundAgentId
        };

    public IReadOnlyList<CloudSession> GetAllSessions()
    {
        var now = DateTime.UtcNow;
        // A ConcurrentDictionary may be modified while it is enumerated. Only expired interactive
        // sessions are pruned; expired agent sessions stay in the returned list.
        foreach (var kv in _sessions)
        {
            if (!kv.Value.IsAgentSession && kv.Value.ExpiresAt < now)
                _sessions.TryRemove(kv.Key, out _);
        }
        return _sessions.Values.ToList();
    }

    /// <summary>
    /// A null BoundAgentId is stored as an empty string, and LastAccessAt starts equal to
    /// CreatedAt.
    /// </summary>
    private void PersistAgentSession(CloudSession session, string refreshToken, DateTime expiresAt)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        db.CloudAgentSessions.Add(new CloudAgentSession
        {
            SessionId = session.Token,
            UserId = session.UserId,
            DisplayName = session.DisplayName,
            Role = session.Role,
            BoundAgentId = session.BoundAgentId ?? "",
            CreatedAt = session.CreatedAt,
            LastAccessAt = session.CreatedAt,
            ExpiresAt = expiresAt,
            RefreshToken = refreshToken,
            IsRevoked = false
        });
        db.SaveChanges();
    }

    /// <summary>
    /// Holds what RefreshInteractiveSession needs to mint a replacement session; as a positional
    /// record it supports with-expressions and value equality.
    /// </summary>
    private sealed record InteractiveRefreshRecord(
        string UserId, string DisplayName, bool IsAdmin, DateTime CreatedAt);
}
