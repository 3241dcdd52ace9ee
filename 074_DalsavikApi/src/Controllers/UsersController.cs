/*
 * Exposes on-prem HTTP endpoints for sign-in, sessions and user administration, most of which
 * relay the request to a cloud auth service through CloudAuthClient.ForwardAsync and hand back its
 * status code and JSON body unchanged. Successful auth replies are passed to
 * CloudAuthMirror.Adopt, so the local session service and user registry keep copies that Me,
 * Refresh, AgentPair and GetUsers can answer from without the cloud. Agent clients take a separate
 * path: Login, Refresh and AgentPair issue agent-bound session and refresh-token pairs locally.
 * Endpoints that delete users or revoke sessions change the local mirrors only after the cloud
 * call succeeds.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Cloud auth and user administration — authentication and user records are mastered in Dalsavik Cloud.
/// On-prem keeps session tokens and a synced user registry only.
/// </summary>
[ApiController]
public sealed class UsersController : ControllerBase
{
    private readonly CloudAuthClient _cloud;
    /// <summary>
    /// Held as the concrete mirrored types so the agent-session and roster calls below can be made
    /// on them; the constructor enforces this.
    /// </summary>
    private readonly CloudMirroredSessionService _sessions;
    private readonly CloudMirroredUserRegistry _users;
    private readonly ILogger<UsersController> _log;

    public UsersController(
        CloudAuthClient cloud,
        IUserSessionService sessions,
        IUserRegistry users,
        ILogger<UsersController> log)
    {
        _cloud = cloud;
        // A different registered implementation makes construction throw, so every request routed
        // to this controller fails at once instead of partway through a handler.
        _sessions = sessions as CloudMirroredSessionService
            ?? throw new InvalidOperationException("IUserSessionService must be CloudMirroredSessionService.");
        _users = users as CloudMirroredUserRegistry
            ?? throw new InvalidOperationException("IUserRegistry must be CloudMirroredUserRegistry.");
        _log = log;
    }

    /// <summary>
    /// Always answers hasUsers false; the registry is not consulted.
    /// </summary>
    [HttpGet("api/auth/setup")]
    public IActionResult Setup() => Ok(new { hasUsers = false });

    [HttpPost("api/auth/login")]
    public async Task<IActionResult> Login()
    {
        // The body is read as raw text so it can either be forwarded unchanged to the cloud or
        // rewritten for the agent path; a blank body becomes "{}" so JsonDocument.Parse receives a
        // valid object.
        using var reader = new StreamReader(Request.Body);
        var bodyJson = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(bodyJson))
            bodyJson = "{}";

        using var doc = JsonDocument.Parse(bodyJson);
        var root = doc.RootElement;
        var clientType = root.TryGetProperty("clientType", out var ct) ? ct.GetString() : null;
        var agentId = root.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;

        // Dashboard: proxy raw body so Cloud sees clientType/packageId/bindingMode from the browser.
        if (!(string.Equals(clientType, "agent", StringComparison.OrdinalIgnoreCase)
              && !string.IsNullOrWhiteSpace(agentId)))
        {
            // The agent path needs both clientType "agent" (any case) and a non-blank agentId; for
            // example clientType "Agent" with agentId "" still lands here.
            return await ProxyRawAsync(HttpMethod.Post, "/api/auth/login", bodyJson, adoptSession: true);
        }

        // Agent: strip agent-only fields — Cloud AuthController.Login does not accept clientType/agentId.
        var cloudBody = StripAgentLoginFields(root);
        // No bearer is sent because this call authenticates with the credentials in the body.
        var result = await _cloud.ForwardAsync(HttpMethod.Post, "/api/auth/login", cloudBody, null);
        if (!result.Ok)
            return ContentResult(result);

        // Mirroring errors are swallowed by AdoptFromBody, so a mirror failure cannot turn a
        // successful cloud login into an error.
        AdoptFromBody(result.Body);

        // Null means the reply had no userId or could not be parsed, which is answered with 502
        // even though the cloud reported success.
        var user = TryParseAuthUser(result.Body);
        if (user == null)
            return StatusCode(502, new { error = "Cloud login succeeded but returned no user." });

        // agentId is known to be non-blank from the branch test; it is trimmed so the stored
        // binding matches the trimmed Ordinal comparison in AgentPair.
        var pair = _sessions.CreateAgentSessionWithRefresh(user, agentId!.Trim());
        return Ok(AgentPairResponse(pair, user));
    }

    [HttpPost("api/auth/refresh")]
    public async Task<IActionResult> Refresh()
    {
        using var reader = new StreamReader(Request.Body);
        var bodyJson = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(bodyJson)) bodyJson = "{}";

        using var doc = JsonDocument.Parse(bodyJson);
        var root = doc.RootElement;
        var refreshToken = root.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null;
        var agentId = root.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;

        // The local path needs both agentId and refreshToken; any other body, such as a browser
        // refresh carrying only refreshToken, is relayed to the cloud.
        if (!string.IsNullOrWhiteSpace(agentId) && !string.IsNullOrWhiteSpace(refreshToken))
        {
            var pair = _sessions.RefreshAgentSession(refreshToken!, agentId!);
            // A null pair is answered with 401 and the cloud is not consulted.
            if (pair == null)
                return Unauthorized(new { error = "Invalid or revoked agent refresh token." });

            // When the registry has no record, a User built from the session's id, name and role
            // stands in, so Email and the license fields come from User defaults.
            var mirrorUser = await _users.GetUserAsync(pair.Session.UserId)
                              ?? new User
                              {
                                  UserId = pair.Session.UserId,
                                  DisplayName = pair.Session.DisplayName,
                                  Role = pair.Session.Role
                              };
            return Ok(AgentPairResponse(pair, mirrorUser));
        }

        return await ProxyRawAsync(HttpMethod.Post, "/api/auth/refresh", bodyJson, adoptSession: true);
    }

    /// <summary>
    /// Pair an on-prem compute agent with the signed-in browser user (no Cloud password).
    /// </summary>
    [HttpPost("api/auth/agent-pair")]
    public async Task<IActionResult> AgentPair()
    {
        using var reader = new StreamReader(Request.Body);
        var bodyJson = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(bodyJson)) bodyJson = "{}";

        using var doc = JsonDocument.Parse(bodyJson);
        var root = doc.RootElement;
        var agentId = root.TryGetProperty("agentId", out var ai) ? ai.GetString() : null;
        if (string.IsNullOrWhiteSpace(agentId))
            return BadRequest(new { error = "AgentId is required." });

        // Pairing is authorised by the browser user's existing bearer token rather than by a
        // password.
        var bearer = ExtractBearer();
        if (string.IsNullOrWhiteSpace(bearer))
            return Unauthorized(new { error = "Not authenticated." });

        // Falls back to the cloud /me endpoint when the token is not in the local session store.
        var session = await ResolvePairingSessionAsync(bearer);
        if (session == null)
            return Unauthorized(new { error = "Session expired. Sign in on the agent dashboard, then link again." });

        // The fallback user takes UserId as its Email as well.
        var user = await _users.GetUserAsync(session.UserId)
                   ?? new User
                   {
                       UserId = session.UserId,
                       DisplayName = session.DisplayName,
                       Role = session.Role,
                       Email = session.UserId
                   };

        // A user blocked by the license gate gets 403 with the reason, the approval status and
        // whether the license has expired, and no session is created.
        if (!LocalLicenseGate.CanUseApplication(user))
        {
            return StatusCode(403, new
            {
                error = LocalLicenseGate.GetBlockReason(user),
                approvalStatus = user.LicenseApprovalStatus,
                licenseExpired = !user.IsLicenseValid
            });
        }

        // An agent session already bound to the same trimmed agentId is re-issued rather than
        // rejected; both branches create a fresh pair the same way and differ only in the log
        // line.
        if (session.Kind == SessionKind.Agent
            && string.Equals(session.BoundAgentId, agentId.Trim(), StringComparison.Ordinal))
        {
            var reissued = _sessions.CreateAgentSessionWithRefresh(user, agentId.Trim());
            _log.LogInformation(
                "[AgentPair] Re-issued credentials for agent '{AgentId}' (user {UserId}).",
                agentId, user.UserId);
            return Ok(AgentPairResponse(reissued, user));
        }

        var pair = _sessions.CreateAgentSessionWithRefresh(user, agentId.Trim());
        _log.LogInformation(
            "[AgentPair] On-prem agent '{AgentId}' paired for cloud user {UserId}.",
            agentId, user.UserId);

        return Ok(AgentPairResponse(pair, user));
    }

    /// <summary>
    /// Checks the local session store first; on a miss it asks the cloud /me with the same bearer,
    /// mirrors the reply keyed by that bearer, then reads the store again, so a session that
    /// expired locally but is still valid in the cloud can still pair.
    /// </summary>
    private async Task<UserSession?> ResolvePairingSessionAsync(string bearer)
    {
        var session = _sessions.GetSession(bearer);
        if (session != null)
            return session;

        try
        {
            var me = await _cloud.ForwardAsync(HttpMethod.Get, "/api/auth/me", null, bearer);
            if (!me.Ok) return null;
            CloudAuthMirror.Adopt(_sessions, _users, me.Body, bearer);
            return _sessions.GetSession(bearer);
        }
        catch (Exception ex)
        {
            // Any exception, for example a network failure, yields null so the caller answers 401
            // rather than 500.
            _log.LogDebug(ex, "[AgentPair] Could not re-hydrate session from Cloud /me.");
            return null;
        }
    }

    /// <summary>
    /// Shared response shape for Login, Refresh and AgentPair; packageId repeats the bound agent
    /// id, mustChangePassword is always false, and timestamps use the round-trip "O" format.
    /// </summary>
    private static object AgentPairResponse(AgentSessionPair pair, User user) => new
    {
        token = pair.Session.Token,
        refreshToken = pair.RefreshToken,
        userId = user.UserId,
        email = user.Email,
        displayName = pair.Session.DisplayName,
        role = pair.Session.Role.ToString(),
        expiresAt = pair.Session.ExpiresAt.ToString("O"),
        mustChangePassword = false,
        agentId = pair.Session.BoundAgentId,
        packageId = pair.Session.BoundAgentId,
        licenseTier = user.LicenseTier,
        licenseExpiresAt = user.LicenseExpiresAt.ToString("O"),
        licenseApprovalStatus = user.LicenseApprovalStatus
    };

    /// <summary>
    /// Rebuilds the login object without the four agent and dashboard fields and copies every other
    /// property as it is; for example
    /// {"email":"a","password":"b","clientType":"agent","agentId":"x"} becomes
    /// {"email":"a","password":"b"}.
    /// </summary>
    private static string StripAgentLoginFields(JsonElement root)
    {
        using var ms = new MemoryStream();
        // The writer is disposed by the inner using block before ms.ToArray, which flushes its
        // buffered output into the stream; reading the stream earlier could return incomplete
        // JSON.
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("clientType") ||
                    prop.NameEquals("agentId") ||
                    prop.NameEquals("packageId") ||
                    prop.NameEquals("bindingMode"))
                    continue;

                prop.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Upserts the registry from the login reply and then reads the record back, so the returned
    /// User is the mirrored one; any parse or registry exception gives null.
    /// </summary>
    private User? TryParseAuthUser(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var userId = root.TryGetProperty("userId", out var uid) ? uid.GetString() : null;
            if (string.IsNullOrWhiteSpace(userId)) return null;
            _users.UpsertFromAuthJson(root);
            return _users.GetUserAsync(userId).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the body as an already-read string because the request stream was consumed while
    /// deciding the route; the session is mirrored only when the cloud reports success.
    /// </summary>
    private async Task<IActionResult> ProxyRawAsync(
        HttpMethod method,
        string path,
        string? body,
        bool adoptSession)
    {
        var bearer = ExtractBearer();
        var result = await _cloud.ForwardAsync(method, path, body, bearer);
        if (adoptSession && result.Ok)
            CloudAuthMirror.Adopt(_sessions, _users, result.Body, bearer);

        return ContentResult(result);
    }

    /// <summary>
    /// Registration replies are mirrored like login so the new session can be used locally at once.
    /// </summary>
    [HttpPost("api/auth/register")]
    public Task<IActionResult> Register() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/register", adoptSession: true);

    [HttpPost("api/auth/register-external")]
    public Task<IActionResult> RegisterExternal() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/register-external", adoptSession: true);

    [HttpPost("api/auth/logout")]
    public async Task<IActionResult> Logout()
    {
        var token = ExtractBearer();
        // The cloud is called before the local session is removed.
        var result = await _cloud.ForwardAsync(HttpMethod.Post, "/api/auth/logout", null, token);
        // The local session is invalidated whatever the cloud returned, and the cloud's status is
        // still passed back.
        if (token != null)
            _sessions.Invalidate(token);
        return ContentResult(result);
    }

    [HttpGet("api/auth/me")]
    public async Task<IActionResult> Me()
    {
        var bearer = ExtractBearer();
        if (!string.IsNullOrWhiteSpace(bearer))
        {
            // A bearer known locally is answered from the mirrors; email and license fields are
            // null when the registry lacks the user.
            var session = _sessions.GetSession(bearer);
            if (session != null)
            {
                var user = await _users.GetUserAsync(session.UserId);
                return Ok(new
                {
                    userId = session.UserId,
                    email = user?.Email,
                    displayName = session.DisplayName,
                    role = session.Role.ToString(),
                    expiresAt = session.ExpiresAt.ToString("O"),
                    mustChangePassword = session.MustChangePassword,
                    createdAt = session.CreatedAt.ToString("O"),
                    lastAccessAt = session.LastAccessAt.ToString("O"),
                    licenseTier = user?.LicenseTier,
                    licenseExpiresAt = user?.LicenseExpiresAt.ToString("O"),
                    licenseApprovalStatus = user?.LicenseApprovalStatus,
                    ownerUserId = user?.OwnerUserId,
                    bindingMode = session.BoundAgentId,
                    agentId = session.BoundAgentId
                });
            }
        }

        // Unknown or missing bearers are relayed with adoptSession, so a valid cloud token is
        // mirrored and later /me calls can be answered locally.
        return await ProxyAuthAsync(HttpMethod.Get, "/api/auth/me", adoptSession: true);
    }

    /// <summary>
    /// These relays do not mirror the reply.
    /// </summary>
    [HttpPost("api/auth/change-password")]
    public Task<IActionResult> ChangePassword() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/change-password");

    [HttpPost("api/auth/forgot-password")]
    public Task<IActionResult> ForgotPassword() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/forgot-password");

    [HttpPost("api/auth/reset-password")]
    public Task<IActionResult> ResetPassword() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/reset-password");

    [HttpPost("api/auth/renew-license")]
    public Task<IActionResult> RenewLicense() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/renew-license");

    [HttpGet("api/auth/license-plan")]
    public Task<IActionResult> LicensePlan() =>
        ProxyAuthAsync(HttpMethod.Get, "/api/auth/license-plan");

    [HttpPost("api/auth/change-license")]
    public Task<IActionResult> ChangeLicense() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/auth/change-license");

    [HttpGet("api/auth/registration-status")]
    public Task<IActionResult> RegistrationStatus() =>
        ProxyAuthAsync(HttpMethod.Get, "/api/auth/registration-status" + Request.QueryString);

    [HttpGet("api/auth/license-tiers")]
    public Task<IActionResult> LicenseTiers() =>
        ProxyAuthAsync(HttpMethod.Get, "/api/auth/license-tiers");

    [HttpGet("api/auth/recovery-status")]
    [HttpGet("api/auth/recovery-keys/pending")]
    [HttpPost("api/auth/recovery-keys/generate")]
    [HttpPost("api/auth/recovery-keys/acknowledge")]
    [HttpPost("api/auth/recover")]
    public IActionResult RecoveryGone() =>
        StatusCode(410, new { error = "Local recovery keys were removed. Use Dalsavik Cloud password reset." });

    [HttpGet("api/users")]
    public async Task<IActionResult> GetUsers()
    {
        var result = await _cloud.ForwardAsync(HttpMethod.Get, "/api/users", null, ExtractBearer());
        if (result.Ok)
        {
            // Mirroring a good reply refreshes the cached roster used by the fallback below.
            TryMirrorUserList(result.Body);
            return ContentResult(result);
        }

        // Only 502 and 503 fall back to the cache, and only when it holds at least one user; other
        // failures, or an empty cache, pass the cloud reply through.
        if (result.StatusCode is 502 or 503)
        {
            var cached = await _users.GetAllUsersAsync();
            if (cached.Count > 0)
            {
                _log.LogWarning(
                    "Cloud /api/users unavailable ({Status}); returning {Count} mirrored user(s).",
                    result.StatusCode,
                    cached.Count);
                // The header lets callers tell cached data from a live cloud reply.
                Response.Headers["X-Dalsavik-Users-Source"] = "cache";
                return Ok(cached.Select(u => new
                {
                    userId = u.UserId,
                    email = u.Email,
                    displayName = u.DisplayName,
                    ownerUserId = u.OwnerUserId,
                    isAccountOwner = string.IsNullOrWhiteSpace(u.OwnerUserId),
                    isLinkedEndUser = !string.IsNullOrWhiteSpace(u.OwnerUserId),
                    role = u.Role.ToString(),
                    isActive = u.IsActive,
                    mustChangePassword = u.MustChangePassword,
                    licenseTier = u.LicenseTier,
                    licenseApprovalStatus = u.LicenseApprovalStatus,
                    createdAt = u.CreatedAt.ToString("O"),
                    lastLoginAt = u.LastLoginAt?.ToString("O")
                }));
            }
        }

        return ContentResult(result);
    }

    [HttpPost("api/users")]
    public Task<IActionResult> CreateUser() =>
        ProxyAuthAsync(HttpMethod.Post, "/api/users");

    [HttpPut("api/users/{id}/role")]
    public Task<IActionResult> SetRole(string id) =>
        ProxyAuthAsync(HttpMethod.Put, $"/api/users/{Uri.EscapeDataString(id)}/role");

    [HttpDelete("api/users/{id}")]
    public Task<IActionResult> DeleteUser(string id) =>
        ProxyAuthAsync(HttpMethod.Delete, $"/api/users/{Uri.EscapeDataString(id)}");

    [HttpDelete("api/users/{id}/permanent")]
    public async Task<IActionResult> PermanentlyDeleteUser(string id)
    {
        var result = await _cloud.ForwardAsync(
            HttpMethod.Delete,
            $"/api/users/{Uri.EscapeDataString(id)}/permanent",
            null,
            ExtractBearer());
        // The mirrored user is removed only after the cloud confirms the permanent delete.
        if (result.Ok)
            _users.Remove(id);
        return ContentResult(result);
    }

    [HttpPost("api/users/{id}/reactivate")]
    public Task<IActionResult> Reactivate(string id) =>
        ProxyAuthAsync(HttpMethod.Post, $"/api/users/{Uri.EscapeDataString(id)}/reactivate");

    [HttpPost("api/users/{id}/reset-password")]
    public Task<IActionResult> ResetUserPassword(string id) =>
        ProxyAuthAsync(HttpMethod.Post, $"/api/users/{Uri.EscapeDataString(id)}/reset-password");

    [HttpGet("api/sessions")]
    public Task<IActionResult> GetSessions() =>
        ProxyAuthAsync(HttpMethod.Get, "/api/sessions");

    [HttpDelete("api/sessions/{sessionId}")]
    public async Task<IActionResult> RevokeSession(string sessionId)
    {
        var result = await _cloud.ForwardAsync(
            HttpMethod.Delete,
            $"/api/sessions/{Uri.EscapeDataString(sessionId)}",
            null,
            ExtractBearer());
        // The local session is revoked only after the cloud confirms the revocation.
        if (result.Ok)
            _sessions.RevokeSession(sessionId);
        return ContentResult(result);
    }

    private async Task<IActionResult> ProxyAuthAsync(HttpMethod method, string path, bool adoptSession = false)
    {
        string? body = null;
        // Only methods other than GET and DELETE carry a body; for example a PUT with an empty
        // body forwards "{}".
        if (method != HttpMethod.Get && method != HttpMethod.Delete)
        {
            using var reader = new StreamReader(Request.Body);
            body = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(body))
                body = "{}";
        }

        var bearer = ExtractBearer();
        var result = await _cloud.ForwardAsync(method, path, body, bearer);

        if (adoptSession && result.Ok)
            CloudAuthMirror.Adopt(_sessions, _users, result.Body, bearer);

        return ContentResult(result);
    }

    /// <summary>
    /// bearerFallback is passed through to Adopt; Login calls this without one.
    /// </summary>
    private void AdoptFromBody(string body, string? bearerFallback = null)
    {
        try
        {
            CloudAuthMirror.Adopt(_sessions, _users, body, bearerFallback);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not mirror cloud auth payload");
        }
    }

    private void TryMirrorUserList(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A reply whose root is not an array is ignored and leaves the mirror as it is.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return;

            var users = new List<User>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // The id is taken from userId, else from id; entries with neither are skipped.
                var userId = element.TryGetProperty("userId", out var uid) ? uid.GetString()
                    : element.TryGetProperty("id", out var pid) ? pid.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(userId)) continue;

                var roleText = element.TryGetProperty("role", out var role)
                    ? role.GetString()
                    : "Operator";
                // Enum.TryParse matches names case-insensitively and also accepts numeric strings;
                // a value outside the enum, such as "99", fails IsDefined and is mapped to Admin
                // only when the text is "Admin", otherwise to Operator.
                Enum.TryParse<UserRole>(roleText, true, out var userRole);
                if (!Enum.IsDefined(userRole))
                    userRole = string.Equals(roleText, "Admin", StringComparison.OrdinalIgnoreCase)
                        ? UserRole.Admin
                        : UserRole.Operator;

                users.Add(new User
                {
                    UserId = userId,
                    DisplayName = element.TryGetProperty("displayName", out var dn)
                        ? dn.GetString() ?? userId
                        : userId,
                    Email = element.TryGetProperty("email", out var em) ? em.GetString() : null,
                    OwnerUserId = element.TryGetProperty("ownerUserId", out var own) ? own.GetString() : null,
                    Role = userRole,
                    IsActive = !element.TryGetProperty("isActive", out var active) || active.ValueKind != JsonValueKind.False,
                    LicenseTier = element.TryGetProperty("licenseTier", out var tier) ? tier.GetString() ?? "Free" : "Free",
                    LicenseApprovalStatus = element.TryGetProperty("licenseApprovalStatus", out var stat)
                        ? stat.GetString() ?? "Approved"
                        : "Approved"
                });
            }

            // The roster is replaced only when at least one user parsed, so an empty array keeps
            // the existing mirror.
            if (users.Count > 0)
                _users.ReplaceRoster(users);
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and do not affect the response, which has already
            // been decided by the caller.
            _log.LogDebug(ex, "Could not mirror cloud user list");
        }
    }

    /// <summary>
    /// Reads the first Authorization value, matches the "Bearer " scheme case-insensitively and
    /// trims the token; for example "bearer abc " gives "abc", while another scheme or a missing
    /// header gives null.
    /// </summary>
    private string? ExtractBearer()
    {
        var auth = Request.Headers.Authorization.FirstOrDefault();
        if (auth == null) return null;
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return auth["Bearer ".Length..].Trim();
        return null;
    }

    /// <summary>
    /// Status and body are copied from the cloud reply unchanged, and the content type is always
    /// set to JSON.
    /// </summary>
    private static ContentResult ContentResult(CloudAuthForwardResult result) =>
        new()
        {
            StatusCode = result.StatusCode,
            Content = result.Body,
            ContentType = "application/json"
        };

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
