namespace Dalsavik.Core.Engine;

/// <summary>
/// Server-side record of one signed-in session looked up by Token.
/// </summary>
public sealed class UserSession
{
    public string Token { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// Defaults to DateTime.MaxValue, so a session created without an explicit expiry never expires
    /// by time.
    /// </summary>
    public DateTime ExpiresAt { get; set; } = DateTime.MaxValue;
    /// <summary>
    /// CreatedAt and LastAccessAt both start at construction time in UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastAccessAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Per-browser / per-client identifier sent by the client at sign-in. Null if the
    /// login request didn't send one.
    /// </summary>
    public string? ClientFingerprint { get; set; }

    /// <summary>
    /// Distinguishes interactive admin/user sessions from short-lived sessions bound to a single
    /// agent. Defaults to <see cref="SessionKind.Interactive"/>.
    /// </summary>
    public SessionKind Kind { get; set; } = SessionKind.Interactive;

    /// <summary>
    /// For <see cref="SessionKind.Agent"/> sessions, the AgentId this session is permitted to act
    /// for. Null for user sessions.
    /// </summary>
    public string? BoundAgentId { get; set; }

    /// <summary>
    /// One-time refresh token issued alongside the access token. Null when this session
    /// was not issued one.
    /// </summary>
    public string? RefreshToken { get; set; }
}
