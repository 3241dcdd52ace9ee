using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Runtime.Security;

/// <summary>
/// The bearer token heartbeats and metric uploads send: the paired session's access token, else
/// the agent token from the manifest/config. Refreshes the session through
/// <c>POST {controlPlane}/api/auth/refresh {refreshToken, agentId}</c>.
/// </summary>
public sealed class RuntimeAgentAuthService(
    AgentHeartbeatConfig heartbeat,
    AgentSessionStore sessions,
    IHttpClientFactory httpFactory,
    ILogger<RuntimeAgentAuthService> log)
{
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public async Task<string?> GetHeartbeatAccessTokenAsync(CancellationToken ct)
    {
        var session = sessions.Current;
        if (session is not null && !string.IsNullOrWhiteSpace(session.Token))
        {
            // Refresh a minute before expiry; when refresh fails, the current token is still tried.
            if (session.AccessTokenExpiresAt != default
                && session.AccessTokenExpiresAt <= DateTime.UtcNow.AddMinutes(1)
                && !string.IsNullOrWhiteSpace(session.RefreshToken))
                await TryRefreshAsync(ct);
            return sessions.Token ?? session.Token;
        }
        // Without a session the callers send the export token as X-Agent-Token instead.
        return null;
    }

    public async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        var session = sessions.Current;
        if (!heartbeat.IsEnabled || session is null || string.IsNullOrWhiteSpace(session.RefreshToken))
            return false;

        await _refreshLock.WaitAsync(ct);
        try
        {
            var client = httpFactory.CreateClient("ControlPlaneAuth");
            using var resp = await client.PostAsJsonAsync(
                heartbeat.ControlPlaneUrl!.TrimEnd('/') + "/api/auth/refresh",
                new { refreshToken = session.RefreshToken, agentId = session.AgentId }, ct);
            if (!resp.IsSuccessStatusCode)
            {
                log.LogWarning("[AgentAuth] Session refresh refused: HTTP {Status}.", (int)resp.StatusCode);
                if (resp.StatusCode == HttpStatusCode.Unauthorized) sessions.Clear();
                return false;
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var token = Str("token");
            if (string.IsNullOrWhiteSpace(token)) return false;

            sessions.Save(session with
            {
                PreviousToken = session.Token,
                Token = token,
                RefreshToken = Str("refreshToken") ?? session.RefreshToken,
                AccessTokenExpiresAt = DateTime.TryParse(Str("expiresAt"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var exp) ? exp : default,
                AgentId = Str("agentId") ?? session.AgentId,
            });
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            log.LogWarning(ex, "[AgentAuth] Session refresh failed.");
            return false;
        }
        finally
        {
            _refreshLock.Release();
        }
    }
}

/// <summary>
/// Guards dashboard actions (run, approve, arm, cancel) while dashboard login is off: loopback
/// callers pass; others need <c>Runtime:DashboardActionToken</c> as header, cookie or <c>?accessToken=</c>.
/// </summary>
public sealed class RuntimeDashboardActionAuth(IConfiguration configuration)
{
    private const string CookieName = "dalsavik_action_token";
    private const string HeaderName = "X-Dashboard-Token";

    private string? Token => string.IsNullOrWhiteSpace(configuration["Runtime:DashboardActionToken"])
        ? null : configuration["Runtime:DashboardActionToken"]!.Trim();

    public bool IsTokenConfigured => Token is not null;

    public bool IsAuthorized(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is not null && (IPAddress.IsLoopback(remote) || (remote.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(remote.MapToIPv4()))))
            return true;
        var token = Token;
        if (token is null) return false;
        var presented = context.Request.Headers[HeaderName].FirstOrDefault()
            ?? (context.Request.Cookies.TryGetValue(CookieName, out var c) ? c : null);
        return presented is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(presented.Trim()), System.Text.Encoding.UTF8.GetBytes(token));
    }

    /// <summary>Stores a matching <c>?accessToken=</c> in an HttpOnly cookie; returns whether it was set.</summary>
    public bool TrySetCookieFromQuery(HttpContext context)
    {
        var token = Token;
        var fromQuery = context.Request.Query["accessToken"].FirstOrDefault()?.Trim();
        if (token is null || string.IsNullOrEmpty(fromQuery) || fromQuery != token) return false;
        context.Response.Cookies.Append(CookieName, token, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/", IsEssential = true,
        });
        return true;
    }
}

/// <summary>
/// Loads the signed-in dashboard user into <c>HttpContext.Items["RuntimeDashboardUserSession"]</c>;
/// while dashboard login is on, pages without a user go to /login and APIs answer 401.
/// </summary>
public sealed class RuntimeDashboardAuthMiddleware(RequestDelegate next, ILogger<RuntimeDashboardAuthMiddleware> log)
{
    private static readonly string[] ExemptPrefixes =
    [
        "/login", "/register", "/auth/", "/pair", "/api/auth/me", "/api/agent/event", "/api/agent/in", "/api/agent/resume",
        "/api/agent/pair", "/api/business-approvals", "/api/forms/",
        "/api/runtime/info", "/webhooks/stripe", "/swagger", "/css/", "/js/", "/lib/", "/favicon",
    ];

    public async Task InvokeAsync(HttpContext context, RuntimeDashboardAuthService auth)
    {
        var user = await auth.GetCurrentUserAsync(context, context.RequestAborted);
        if (user is not null)
            context.Items["RuntimeDashboardUserSession"] = user;

        var path = context.Request.Path.Value ?? "/";
        if (!auth.IsEnabled || user is not null || ExemptPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            await next(context);
            return;
        }

        if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        log.LogDebug("[DashboardAuth] {Path} needs sign-in.", path);
        var returnUrl = path + context.Request.QueryString;
        context.Response.Redirect("/login?returnUrl=" + Uri.EscapeDataString(returnUrl));
    }
}
