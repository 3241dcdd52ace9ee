namespace Dalsavik.Core.Engine;

/// <summary>
/// Issues and tracks bearer-token sessions for interactive users and for agents. Agent sessions can
/// be renewed a limited number of times through refresh tokens.
/// </summary>
public interface IUserSessionService
{
    /// <summary>Creates an interactive session (normal sign-in). Sliding-expiry applies.</summary>
    UserSession CreateSession(User user, string? clientFingerprint = null);

    /// <summary>Creates an agent session without a refresh token.</summary>
    UserSession CreateAgentSession(User user, string agentId, string? clientFingerprint = null);

    /// <summary>
    /// Creates an agent session with an <see cref="AgentSessionPair.RefreshToken"/>.
    /// The refresh token can be exchanged for a new session up to
    /// <see cref="UserSession.MaxRefreshCount"/> times.
    /// </summary>
    AgentSessionPair CreateAgentSessionWithRefresh(User user, string agentId, string? clientFingerprint = null);

    /// <summary>
    /// Exchanges a valid, non-revoked refresh token for a new agent session.
    /// The old session is revoked immediately.
    /// Throws <see cref="InvalidOperationException"/> when the token is unknown or expired.
    /// Throws <see cref="InvalidOperationException"/> with "session_blacklisted" when count exceeded.
    /// </summary>
    AgentSessionPair RefreshAgentSession(string refreshToken, string agentId);

    /// <summary>
    /// Looks up a session by bearer token. Updates <see cref="UserSession.LastUsedUtc"/> and
    /// <see cref="UserSession.ExpiresAtUtc"/> for interactive sessions on each hit.
    /// Returns <c>null</c> when the token is unknown, expired, or revoked.
    /// </summary>
    UserSession? GetSession(string token);

    /// <summary>Marks the session as revoked; subsequent <see cref="GetSession"/> calls return null.</summary>
    void Invalidate(string token);

    /// <summary>Returns all non-expired, non-revoked sessions. Used by the admin session monitor.</summary>
    IReadOnlyList<UserSession> GetAllActiveSessions();

    /// <summary>All non-revoked sessions (including expired) for admin inventory.</summary>
    IReadOnlyList<UserSession> GetSessionsForUser(string userId);

    /// <summary>Revokes one session by its non-secret session ID.</summary>
    void RevokeSession(string sessionId);

    /// <summary>Revokes all active sessions for a user.</summary>
    void RevokeAllSessionsForUser(string userId);

    /// <summary>Updates the cached "must change password" flag on all live sessions for a user.</summary>
    void UpdateMustChangePassword(string userId, bool value);

    /// <summary>
    /// Updates the cached role on all live sessions for a user — safety net so role/capability
    /// changes take effect on the next request regardless of whether the Identity Hub
    /// notification reaches this node.</summary>
    void UpdateRoleForActiveSessions(string userId, UserRole role);

    /// <summary>
    /// Updates the cached role on a session without changing its expiry or
    /// refresh count. Used for impersonation (swap to mimicked user's role)
    /// and for returning to the operator's original session on release/timeout.
    /// </summary>
    void UpdateSessionRole(string token, UserRole role);
}
