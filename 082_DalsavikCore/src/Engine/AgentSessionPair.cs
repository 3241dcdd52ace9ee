namespace Dalsavik.Core.Engine;

/// <summary>Service account session plus one-time refresh token (plain token is never stored).</summary>
public sealed class AgentSessionPair
{
    /// <summary>
    /// Null until assigned by the creator of the pair.
    /// </summary>
    public UserSession Session { get; init; } = null!;

    /// <summary>Plain refresh token — clients must store securely; server stores only a salted hash.</summary>
    public string RefreshToken { get; init; } = "";
}
