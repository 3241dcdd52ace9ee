namespace Dalsavik.Core.Engine;

/// <summary>
/// Shared lifetime constants for agent access/refresh tokens.
/// Single source of truth for both the backend token issuer (IUserAuthService) and
/// client-side proactive-refresh timing (ApiClient / WorkflowCatalogService).
/// </summary>
public static class AgentAuthPolicy
{
    /// <summary>Lifetime of a newly issued agent access token.</summary>
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(24);

    /// <summary>How far before local expiry Studio should proactively refresh the access token.</summary>
    public static readonly TimeSpan RefreshLeadTime = TimeSpan.FromHours(1);
}
