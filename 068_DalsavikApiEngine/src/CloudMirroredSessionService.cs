/*
 * Keeps every session in one concurrent in-memory map keyed by access token, and also writes agent
 * sessions to the SQLite agent store. User sessions come from an adopted Cloud auth response,
 * which uses the Cloud token as the key, or from CreateSession, which uses a new GUID. Both paths
 * first drop the user's other user sessions. Agent sessions carry a refresh token and a fixed
 * lifetime. A refresh removes the old session from memory and store, then saves a new one.
 * GetSession falls back to the store on a memory miss, so persisted agent sessions come back after
 * a restart.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dalsavik.Api.Data;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Thread-safe singleton session store. User sessions mirror Dalsavik Cloud tokens
/// (<see cref="TryAdoptAuthJson"/>) and live in memory; agent sessions are also kept in
/// <see cref="SqliteAgentSessionStore"/>, so paired runtimes survive a restart.
/// </summary>
public sealed class CloudMirroredSessionService : IUserSessionService
{
    /// <summary>
    /// Only agent sessions are saved here; user sessions stay in memory only.
    /// </summary>
    private readonly SqliteAgentSessionStore _agentStore;

    public CloudMirroredSessionService(SqliteAgentSessionStore agentStore) => _agentStore = agentStore;

    /// <summary>
    /// Adopts a Cloud auth response ({token, userId, displayName, role, expiresAt,
    /// mustChangePassword}) as a user session keyed by the Cloud token. False when token or
    /// userId is missing.
    /// </summary>
    public bool TryAdoptAuthJson(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return false;
        // Reads a property only when it is a JSON string, so a number, bool, null or missing
        // property gives null; for example "userId": 42 counts as missing and the method returns
        // false.
        string? Str(string name) => body.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        var token = Str("token");
        var userId = Str("userId");
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId)) return false;

        // A missing role means Operator. Enum.TryParse also accepts numeric strings, so IsDefined
        // is checked as well, and any name or number that isn't a defined member falls back to
        // Operator.
        var roleRaw = Str("role") ?? "Operator";
        if (!Enum.TryParse<UserRole>(roleRaw, ignoreCase: true, out var role) || !Enum.IsDefined(role))
            role = UserRole.Operator;
        // A missing or unparseable expiresAt gives DateTime.MaxValue, and a parsed value is
        // converted to UTC. GetSession enforces expiry only for agent sessions, so for user
        // sessions this value is stored but not checked there.
        var expiresAt = DateTime.TryParse(Str("expiresAt"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var exp)
            ? exp : DateTime.MaxValue;

        // Removes the user's other user sessions but keeps one with this same token. InsertSession
        // then overwrites that entry in place, so adopting the same token again refreshes its
        // data. ToList snapshots the values before anything is removed.
        foreach (var old in _sessions.Values.Where(s => s.UserId == userId && s.Kind == SessionKind.User && s.Token != token).ToList())
            _sessions.TryRemove(old.Token, out _);
        var user = new User
        {
            UserId = userId,
            Role = role,
            DisplayName = Str("displayName") ?? userId,
            MustChangePassword = body.TryGetProperty("mustChangePassword", out var mcp) && mcp.ValueKind == JsonValueKind.True,
        };
        InsertSession(user, SessionKind.User, boundAgentId: null, clientFingerprint: null, refreshToken: null, expiresAt, token);
        return true;
    }

    /// <summary>
    /// Holds user and agent sessions together, told apart by Kind and keyed by Token.
    /// </summary>
    private readonly ConcurrentDictionary<string, UserSession> _sessions = new();

    public UserSession CreateSession(User user, string? clientFingerprint = null)
    {
        // Revoke any existing session for this user
        var existing = _sessions.Values
            .Where(s => s.UserId == user.UserId && s.Kind == SessionKind.User)
            .ToList();
        foreach (var old in existing)
            _sessions.TryRemove(old.Token, out _);

        // Sessions created here have no time limit; they end only through Invalidate, revocation
        // or being replaced by a newer session for the same user.
        return InsertSession(user, SessionKind.User, boundAgentId: null, clientFingerprint, refreshToken: null, expiresAt: DateTime.MaxValue);
    }

    // ── Agent sessions (JWT-equivalent) ───────────────────────────────────

    public UserSession CreateAgentSession(User user, string agentId, string? clientFingerprint = null)
        => CreateAgentSessionWithRefresh(user, agentId, clientFingerprint).Session;

    /// <summary>
    /// Replaces only this user's session bound to the same trimmed agent id; sessions for other
    /// agents stay valid. Access token and refresh token are separate GUIDs.
    /// </summary>
    public AgentSessionPair CreateAgentSessionWithRefresh(User user, string agentId, string? clientFingerprint = null)
    {
        // Revoke existing agent sessions bound to the same agent
        var existing = _sessions.Values
            .Where(s => s.UserId == user.UserId && s.Kind == SessionKind.Agent && s.BoundAgentId == agentId!.Trim())
            .ToList();
        foreach (var old in existing)
            _sessions.TryRemove(old.Token, out _);

        // Format "N" gives 32 hex digits with no hyphens.
        var refreshToken = Guid.NewGuid().ToString("N");
        var session = InsertSession(
            user,
            SessionKind.Agent,
            agentId!.Trim(),
            clientFingerprint,
            refreshToken,
            expiresAt: DateTime.UtcNow.Add(AgentAuthPolicy.AccessTokenLifetime));
        // Saved after insertion, so GetSession can restore it from the store after a restart.
        _agentStore.Save(session);

        return new AgentSessionPair { Session = session, RefreshToken = refreshToken };
    }

    public AgentSessionPair? RefreshAgentSession(string refreshToken, string agentId)
    {
        // Matches on the trimmed refresh token and the trimmed agent id, so a refresh token
        // presented for another agent finds nothing in memory. On a memory miss the store is asked
        // next.
        var existing = _sessions.Values.FirstOrDefault(s =>
            s.Kind == SessionKind.Agent &&
            s.RefreshToken == refreshToken.Trim() &&
            s.BoundAgentId == agentId!.Trim())
            ?? _agentStore.GetByRefreshToken(refreshToken, agentId);
        // Null tells the caller the refresh failed; no session is created.
        if (existing == null)
            return null;

        // The old session is removed from memory and store before the new pair is issued, so its
        // access token stops resolving.
        _sessions.TryRemove(existing.Token, out _);
        _agentStore.DeleteByAccessToken(existing.Token);

        var newRefresh = Guid.NewGuid().ToString("N");
        // The user is rebuilt from the old session, carrying over the old session's
        // MustChangePassword value.
        var session = InsertSession(
            new User { UserId = existing.UserId, Role = existing.Role, DisplayName = existing.DisplayName, MustChangePassword = existing.MustChangePassword },
            SessionKind.Agent,
            agentId!.Trim(),
            existing.ClientFingerprint,
            newRefresh,
            expiresAt: DateTime.UtcNow.Add(AgentAuthPolicy.AccessTokenLifetime));
        _agentStore.Save(session);

        return new AgentSessionPair { Session = session, RefreshToken = newRefresh };
    }

    private UserSession InsertSession(
        User user,
        SessionKind kind,
        string? boundAgentId,
        string? clientFingerprint,
        string? refreshToken,
        DateTime expiresAt,
        string? token = null)
    {
        // When token is null a new GUID becomes the key; TryAdoptAuthJson passes the Cloud token
        // so it works as the local key too.
        var session = new UserSession
        {
            Token = token ?? Guid.NewGuid().ToString("N"),
            UserId = user.UserId,
            Role = user.Role,
            DisplayName = user.DisplayName,
            ExpiresAt = expiresAt,
            CreatedAt = DateTime.UtcNow,
            LastAccessAt = DateTime.UtcNow,
            MustChangePassword = user.MustChangePassword,
            ClientFingerprint = clientFingerprint,
            Kind = kind,
            BoundAgentId = boundAgentId,
            RefreshToken = refreshToken,
        };

        // Indexer assignment overwrites an entry with the same token instead of failing.
        _sessions[session.Token] = session;
        return session;
    }

    public UserSession? GetSession(string token)
    {
        if (!_sessions.TryGetValue(token, out var session))
        {
            // Agent sessions persisted before a restart are reloaded on first use.
            session = _agentStore.GetByAccessToken(token);
            if (session is null) return null;
            // Caches the restored session so later calls with this token skip the store.
            _sessions[token] = session;
        }

        // Agent sessions enforce TTL; user sessions don't expire mid-dev cycle
        if (session.Kind == SessionKind.Agent && session.ExpiresAt < DateTime.UtcNow)
        {
            // An expired agent session is dropped from the map and the caller gets null, just as
            // for an unknown token.
            _sessions.TryRemove(token, out _);
            return null;
        }

        // Sliding window: refresh LastAccessAt on every call so that sessions
        // remain alive while the user is actively interacting with the UI.
        session.LastAccessAt = DateTime.UtcNow;
        return session;
    }

    /// <summary>
    /// Removes the token from both memory and store, so an agent session can't be reloaded after a
    /// restart.
    /// </summary>
    public void Invalidate(string token)
    {
        _sessions.TryRemove(token, out _);
        _agentStore.DeleteByAccessToken(token);
    }

    public IReadOnlyList<UserSession> GetAllActiveSessions()
        => _sessions.Values.ToList();

    public IReadOnlyList<UserSession> GetSessionsForUser(string userId)
        => _sessions.Values.Where(s => s.UserId == userId).ToList();

    /// <summary>
    /// A session's id is its token, so revoking goes through Invalidate.
    /// </summary>
    public void RevokeSession(string sessionId) => Invalidate(sessionId);

    public void RevokeAllSessionsForUser(string userId)
    {
        // Removes every session of the user, of both kinds, then clears the user's persisted agent
        // sessions.
        var toRemove = _sessions.Values.Where(s => s.UserId == userId).ToList();
        foreach (var s in toRemove)
            _sessions.TryRemove(s.Token, out _);
        _agentStore.DeleteForUser(userId);
    }

    public void UpdateMustChangePassword(string userId, bool value)
    {
        // Changes the cached session objects in place; only sessions currently in memory are
        // affected.
        foreach (var session in _sessions.Values.Where(s => s.UserId == userId))
            session.MustChangePassword = value;
    }

    public void UpdateRoleForActiveSessions(string userId, UserRole role)
    {
        // Applies to user and agent sessions alike, and only to those in memory.
        foreach (var session in _sessions.Values.Where(s => s.UserId == userId))
            session.Role = role;
    }

    public void UpdateSessionRole(string token, UserRole role)
    {
        // An unknown token is ignored.
        if (_sessions.TryGetValue(token, out var session))
            session.Role = role;
    }
}
