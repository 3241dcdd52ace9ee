/*
 * Routes on-prem external sign-in through a remote cloud auth service and turns the handoff codes
 * it returns into local sessions. GetProviders lists providers from the cloud and falls back to
 * the local catalog. ChallengeProvider redirects the browser to the cloud challenge with a
 * sanitized return URL. Complete and CloudComplete redeem a code, from the local completion store
 * or by POSTing it to the cloud, then feed the resulting auth JSON to the session service and user
 * registry before returning tokens. The cloud base URL is resolved from configuration on every
 * request, and a blank result disables each cloud path.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services.Auth;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// On-prem-only external sign-in. Never consults local ASP.NET OAuth providers.
/// Starts and redeems studio handoff via Dalsavik Cloud's public <c>/api/auth/external/*</c>
/// HTTP endpoints.
/// </summary>
[ApiController]
[Route("api/auth")]
public sealed class OnPremExternalAuthController : ControllerBase
{
    private readonly ExternalAuthProviderCatalog _catalog;
    private readonly ExternalAuthCompletionStore _completion;
    /// <summary>
    /// The constructor stores only the concrete cloud-mirrored types, so resolving this controller
    /// throws InvalidOperationException when the container registers any other implementation of
    /// these interfaces.
    /// </summary>
    private readonly CloudMirroredSessionService _sessions;
    private readonly CloudMirroredUserRegistry _users;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<OnPremExternalAuthController> _log;

    public OnPremExternalAuthController(
        ExternalAuthProviderCatalog catalog,
        ExternalAuthCompletionStore completion,
        IUserSessionService sessions,
        IUserRegistry users,
        IConfiguration config,
        IHttpClientFactory httpFactory,
        ILogger<OnPremExternalAuthController> log)
    {
        _catalog = catalog;
        _completion = completion;
        // A failed `as` cast yields null, and that null triggers the throw; a null injected
        // service ends the same way.
        _sessions = sessions as CloudMirroredSessionService
            ?? throw new InvalidOperationException("IUserSessionService must be CloudMirroredSessionService.");
        _users = users as CloudMirroredUserRegistry
            ?? throw new InvalidOperationException("IUserRegistry must be CloudMirroredUserRegistry.");
        _config = config;
        _httpFactory = httpFactory;
        _log = log;
    }

    /// <summary>Providers configured on cloud, falling back to the on-prem catalog.</summary>
    [HttpGet("providers")]
    public async Task<IActionResult> GetProviders(CancellationToken ct)
    {
        // A null result (failure) and an empty list both fall through to the local catalog.
        var fromCloud = await TryLoadCloudProvidersAsync(ct);
        if (fromCloud is { Count: > 0 })
            return Ok(fromCloud);

        // Fallback so UI still renders if cloud providers fetch fails.
        var onPrem = _catalog.GetEnabledProviders()
            .Select(p => new { p.Id, p.Label, p.ChallengePath, enabled = true })
            .ToList();
        return Ok(onPrem);
    }

    /// <summary>
    /// Returns null on every failure path, whether that is no URL, a non-2xx status, a non-array
    /// body, no usable entries or any exception, so the caller only has to check for null or empty.
    /// </summary>
    private async Task<List<object>?> TryLoadCloudProvidersAsync(CancellationToken ct)
    {
        var cloudUrl = CloudUrlResolver.ResolveAuthBaseUrl(_config);
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return null;

        try
        {
            // The linked token cancels after 1.5 seconds or when the caller's request is aborted,
            // whichever comes first. The client's 2-second Timeout is a backstop that the
            // 1.5-second limit normally beats.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(1.5));

            // Timeout is set on this client instance only, so other clients from the factory keep
            // their own settings.
            var client = _httpFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(2);
            using var response = await client.GetAsync(cloudUrl + "/api/auth/providers", timeout.Token);
            if (!response.IsSuccessStatusCode)
                return null;

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return null;

            var providers = new List<object>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // GetString throws when "id" or "label" is present but not a JSON string. The
                // catch below then discards the whole list, not just that entry.
                var id           = item.TryGetProperty("id",           out var idEl) ? idEl.GetString() : null;
                var label        = item.TryGetProperty("label",        out var lbl)  ? lbl.GetString()  : null;
                // An entry is dropped only when "enabled" is literally false. A missing property,
                // true, or any other value such as a string counts as enabled.
                var enabled      = !item.TryGetProperty("enabled",     out var en)   || en.ValueKind != System.Text.Json.JsonValueKind.False;
                if (!string.IsNullOrWhiteSpace(id) && enabled)
                    providers.Add(new { id, label = label ?? id, challengePath = $"/api/auth/external/{id}/challenge", enabled = true });
            }
            // Returning null for an empty list makes GetProviders use the on-prem catalog.
            return providers.Count > 0 ? providers : null;
        }
        catch (Exception ex)
        {
            // Logged only at Debug level, because a failed fetch just falls back and is not an
            // error for the caller.
            _log.LogDebug(ex, "[ExternalAuth] Could not load providers from cloud {Url}.", cloudUrl);
            return null;
        }
    }

    /// <summary>
    /// Same contract as <c>GET /api/auth/external/{provider}/challenge</c> on cloud,
    /// with forced cloud-with-local handoff.
    ///
    /// Optional install / agent-binding params (passed through to cloud):
    ///   clientType, agentId, packageId, bindingMode
    /// </summary>
    [HttpGet("external/{provider}/challenge")]
    public IActionResult ChallengeProvider(
        string provider,
        [FromQuery] string? returnUrl = null,
        [FromQuery] string? licenseTier = null,
        [FromQuery] bool register = false,
        [FromQuery] string? clientType = null,
        [FromQuery] string? agentId = null,
        [FromQuery] string? packageId = null,
        [FromQuery] string? bindingMode = null)
    {
        // The cloud must be configured, because the challenge is always a redirect to it and no
        // local provider is used.
        var cloudUrl = CloudUrlResolver.ResolveAuthBaseUrl(_config);
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return BadRequest(new { error = "Dalsavik Cloud is not configured. Set Cloud:ControlPlaneUrl." });

        // Trimming and lowercasing let " Google " match. A null provider becomes "" and gets the
        // 404 below.
        var normalized = provider?.Trim().ToLowerInvariant() ?? "";
        if (normalized != "google" && normalized != "microsoft" && normalized != "linkedin" && normalized != "azuread")
            return NotFound(new { error = $"Provider '{provider}' is not supported." });

        // The sanitized value is never null, so the escaped returnUrl parameter is always present.
        var safeReturnUrl = SanitizeReturnUrl(returnUrl);

        // These four parameters are always sent, so the cloud is asked for a studio handoff and a
        // cloud account, and never for a local account.
        var query = new List<string>
        {
            "studioHandoff=true",
            "createCloudAccount=true",
            "createLocalAccount=false",
            "returnUrl=" + Uri.EscapeDataString(safeReturnUrl),
        };
        // The optional parameters are added only when supplied. licenseTier goes through
        // LicenseTiers.Normalize before escaping, and the rest are forwarded as given.
        if (register)              query.Add("register=true");
        if (!string.IsNullOrWhiteSpace(licenseTier))
            query.Add("licenseTier=" + Uri.EscapeDataString(LicenseTiers.Normalize(licenseTier)));
        if (!string.IsNullOrWhiteSpace(clientType))
            query.Add("clientType=" + Uri.EscapeDataString(clientType));
        if (!string.IsNullOrWhiteSpace(agentId))
            query.Add("agentId=" + Uri.EscapeDataString(agentId));
        if (!string.IsNullOrWhiteSpace(packageId))
            query.Add("packageId=" + Uri.EscapeDataString(packageId));
        if (!string.IsNullOrWhiteSpace(bindingMode))
            query.Add("bindingMode=" + Uri.EscapeDataString(bindingMode));

        // Example: provider "Google" with no other arguments gives
        // {cloud}/api/auth/external/google/challenge?studioHandoff=true&createCloudAccount=true&createLocalAccount=false&returnUrl=%2F.
        var challenge =
            $"{cloudUrl}/api/auth/external/{Uri.EscapeDataString(normalized)}/challenge?{string.Join("&", query)}";

        return Redirect(challenge);
    }

    /// <summary>Removed — cloud handoff uses <c>POST /api/auth/external/complete</c>.</summary>
    [HttpGet("external/{provider}/finish")]
    public IActionResult FinishGone(string provider)
    {
        // Returns 410 so callers of the old local finish route get a clear message instead of a
        // 404.
        return StatusCode(StatusCodes.Status410Gone, new
        {
            error = "Local OAuth finish was removed. Use Dalsavik Cloud external sign-in (studio handoff)."
        });
    }

    /// <summary>
    /// Redeems a handoff code: (1) local <see cref="ExternalAuthCompletionStore"/> if present,
    /// (2) else <c>POST {cloud}/api/auth/external/complete</c> with body <c>{ code }</c>.
    /// </summary>
    [HttpPost("external/complete")]
    public async Task<IActionResult> Complete([FromBody] ExternalAuthCompleteRequest req)
    {
        // Rejecting a blank code here means neither the local store nor the cloud is ever asked
        // about an empty code.
        if (string.IsNullOrWhiteSpace(req.Code))
            return BadRequest(new { error = "Sign-in code is required." });

        // A hit in the local completion store skips the cloud entirely; the cloud is asked only
        // when Redeem returns null.
        var localPayload = _completion.Redeem(req.Code);
        // Both branches assign every one of these, so the agent pairing and the final response
        // below can read them whatever the source.
        string? token, refreshToken, userId, email, displayName, role, expiresAt, licenseTier, licenseExpiresAt;

        if (localPayload is not null)
        {
            if (!string.IsNullOrWhiteSpace(localPayload.Error))
                return BadRequest(new { error = localPayload.Error });

            // AdoptPayload does nothing when Token is blank, but the fields are still copied, so
            // the response can carry a null token without any session having been adopted.
            AdoptPayload(localPayload);
            token         = localPayload.Token;
            refreshToken  = localPayload.RefreshToken;
            userId        = localPayload.UserId;
            email         = localPayload.Email;
            displayName   = localPayload.DisplayName;
            role          = localPayload.Role;
            expiresAt     = localPayload.ExpiresAt;
            licenseTier   = localPayload.LicenseTier;
            licenseExpiresAt = localPayload.LicenseExpiresAt;
        }
        else
        {
            var cloudUrl = CloudUrlResolver.ResolveAuthBaseUrl(_config);
            // With no cloud configured, an unknown code gets the same message as an invalid one.
            if (string.IsNullOrWhiteSpace(cloudUrl))
                return BadRequest(new { error = "Invalid or expired sign-in code." });

            try
            {
                var redeemed = await RedeemCloudHandoffAsync(cloudUrl, req.Code);
                // The checks follow the precedence of RedeemCloudHandoffAsync: an error first,
                // then pending approval, then a missing token.
                if (redeemed.Error is not null)
                    return BadRequest(new { error = redeemed.Error });
                if (redeemed.CloudPendingApproval)
                    return BadRequest(new { error = redeemed.CloudPendingMessage ?? "Registration pending approval.", cloudPendingApproval = true });
                if (string.IsNullOrWhiteSpace(redeemed.Token))
                    return BadRequest(new { error = "Invalid or expired sign-in code." });

                // The result is re-serialized into a JsonElement with the field names of the cloud
                // response so that the session service and user registry can read it. Unlike
                // AdoptPayload, no mustChangePassword field is included.
                using var authDoc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
                {
                    token = redeemed.Token,
                    refreshToken = redeemed.RefreshToken,
                    userId = redeemed.UserId,
                    email = redeemed.Email,
                    displayName = redeemed.DisplayName,
                    role = redeemed.Role,
                    expiresAt = redeemed.ExpiresAt,
                    licenseTier = redeemed.LicenseTier,
                    licenseExpiresAt = redeemed.LicenseExpiresAt,
                }));
                // The session is adopted before the user is upserted. The return value of
                // TryAdoptAuthJson is ignored, so the tokens are returned even if adoption does
                // not succeed.
                _sessions.TryAdoptAuthJson(authDoc.RootElement);
                _users.UpsertFromAuthJson(authDoc.RootElement);

                token         = redeemed.Token;
                refreshToken  = redeemed.RefreshToken;
                userId        = redeemed.UserId;
                email         = redeemed.Email;
                displayName   = redeemed.DisplayName;
                role          = redeemed.Role;
                expiresAt     = redeemed.ExpiresAt;
                licenseTier   = redeemed.LicenseTier;
                licenseExpiresAt = redeemed.LicenseExpiresAt;
            }
            catch (Exception ex)
            {
                // Network failures, unparseable success bodies and errors thrown during adoption
                // all end here as a generic 500, with details only in the log.
                _log.LogError(ex, "[ExternalAuth] Cloud redeem via /external/complete failed.");
                return StatusCode(StatusCodes.Status500InternalServerError,
                    new { error = "External sign-in failed. Check server logs and try again." });
            }
        }

        // Agent pairing happens only when all three conditions hold; otherwise the interactive
        // identity is returned unchanged.
        if (string.Equals(req.ClientType, "agent", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(req.AgentId)
            && !string.IsNullOrWhiteSpace(token))
        {
            // The token just redeemed must map to an interactive session, so a code that yields an
            // agent session, or a token the session service did not adopt, cannot be used to pair
            // another agent.
            var interactive = _sessions.GetSession(token);
            if (interactive is null || interactive.Kind != SessionKind.Interactive)
                return Unauthorized(new { error = "Interactive session required before agent pairing." });

            // When the registry has no record of the user, a minimal User is built from the
            // session, and Email falls back to the user id.
            var owner = await _users.GetUserAsync(interactive.UserId);
            owner ??= new User
            {
                UserId = interactive.UserId,
                DisplayName = interactive.DisplayName,
                Role = interactive.Role,
                Email = email ?? interactive.UserId,
            };

            // The agent id is trimmed before binding, while the log line below records the
            // untrimmed request value.
            var pair = _sessions.CreateAgentSessionWithRefresh(owner, req.AgentId.Trim(), null);
            _log.LogInformation(
                "[ExternalAuth] Agent '{AgentId}' paired via /external/complete for user {UserId}.",
                req.AgentId, owner.UserId);
            // The agent token replaces the interactive one in the response. boundAgentId and
            // agentId carry the same value, and dates are formatted with "O" as round-trip ISO
            // 8601 strings.
            return Ok(new
            {
                token = pair.Session.Token,
                refreshToken = pair.RefreshToken,
                userId = owner.UserId,
                email = owner.Email,
                displayName = pair.Session.DisplayName,
                role = pair.Session.Role.ToString(),
                expiresAt = pair.Session.ExpiresAt.ToString("O"),
                mustChangePassword = false,
                boundAgentId = pair.Session.BoundAgentId,
                agentId = pair.Session.BoundAgentId,
                licenseTier = owner.LicenseTier,
                licenseExpiresAt = owner.LicenseExpiresAt.ToString("O"),
            });
        }

        // Expose only the short-lived session token + minimal identity to the browser.
        return Ok(new
        {
            token,
            refreshToken,
            userId,
            email,
            displayName,
            role,
            expiresAt,
            mustChangePassword = false,
            licenseTier,
            licenseExpiresAt,
        });
    }

    /// <summary>
    /// Redeems a cloud handoff code and adopts the session on-prem locally:
    ///   POST /api/auth/external/cloud-complete { "code": "..." }
    /// Forwards to POST {cloud}/api/auth/external/complete with the same body.
    /// </summary>
    [HttpPost("external/cloud-complete")]
    public async Task<IActionResult> CloudComplete([FromBody] CloudExternalHandoffRequest req)
    {
        // Unlike Complete, this endpoint never checks the local completion store and offers no
        // agent pairing; the code always goes to the cloud.
        if (string.IsNullOrWhiteSpace(req.Code))
            return BadRequest(new { error = "Sign-in code is required." });

        var cloudUrl = CloudUrlResolver.ResolveAuthBaseUrl(_config);
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return BadRequest(new { error = "Dalsavik Cloud is not configured." });

        try
        {
            var redeemed = await RedeemCloudHandoffAsync(cloudUrl, req.Code);
            if (redeemed.Error is not null)
                return BadRequest(new { error = redeemed.Error });
            if (redeemed.CloudPendingApproval)
                return BadRequest(new { error = redeemed.CloudPendingMessage ?? "Registration pending approval.", cloudPendingApproval = true });
            // A success response without a token gets a different message here than in Complete,
            // pointing the caller at the cloud side.
            if (string.IsNullOrWhiteSpace(redeemed.Token))
                return BadRequest(new { error = "Cloud handoff did not return a session. Update Dalsavik Cloud and try again." });

            // Adoption uses the same JSON shape and the same order as in Complete: first the
            // session, then the user registry.
            using var authDoc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
            {
                token         = redeemed.Token,
                refreshToken  = redeemed.RefreshToken,
                userId        = redeemed.UserId,
                email         = redeemed.Email,
                displayName   = redeemed.DisplayName,
                role          = redeemed.Role,
                expiresAt     = redeemed.ExpiresAt,
                licenseTier   = redeemed.LicenseTier,
                licenseExpiresAt = redeemed.LicenseExpiresAt,
            }));
            _sessions.TryAdoptAuthJson(authDoc.RootElement);
            _users.UpsertFromAuthJson(authDoc.RootElement);

            // The response has the same shape as the non-agent response of Complete.
            return Ok(new
            {
                token            = redeemed.Token,
                refreshToken     = redeemed.RefreshToken,
                userId           = redeemed.UserId,
                email            = redeemed.Email,
                displayName      = redeemed.DisplayName,
                role             = redeemed.Role,
                expiresAt        = redeemed.ExpiresAt,
                mustChangePassword = false,
                licenseTier      = redeemed.LicenseTier,
                licenseExpiresAt = redeemed.LicenseExpiresAt,
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[ExternalAuth] Cloud handoff failed.");
            return StatusCode(StatusCodes.Status500InternalServerError,
                new { error = "External sign-in failed. Check server logs and try again." });
        }
    }

    /// <summary>
    /// Only this path forwards MustChangePassword to adoption, yet Complete still answers with
    /// mustChangePassword false.
    /// </summary>
    private void AdoptPayload(ExternalAuthCompletionPayload payload)
    {
        // With no token there is no session to adopt, so the registry is not updated either.
        if (string.IsNullOrWhiteSpace(payload.Token)) return;
        using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
        {
            token               = payload.Token,
            refreshToken        = payload.RefreshToken,
            userId              = payload.UserId,
            email               = payload.Email,
            displayName         = payload.DisplayName,
            role                = payload.Role,
            expiresAt           = payload.ExpiresAt,
            mustChangePassword  = payload.MustChangePassword,
            licenseTier         = payload.LicenseTier,
            licenseExpiresAt    = payload.LicenseExpiresAt,
        }));
        _sessions.TryAdoptAuthJson(doc.RootElement);
        _users.UpsertFromAuthJson(doc.RootElement);
    }

    /// <summary>
    /// Holds one of three outcomes: Error set, CloudPendingApproval true, or a Token with identity
    /// fields. The callers test them in that order.
    /// </summary>
    private sealed class CloudHandoffResult
    {
        public string? Token { get; init; }
        public string? RefreshToken { get; init; }
        public string? UserId { get; init; }
        public string? Email { get; init; }
        public string? DisplayName { get; init; }
        public string? Role { get; init; }
        public string? ExpiresAt { get; init; }
        public string? LicenseTier { get; init; }
        public string? LicenseExpiresAt { get; init; }
        public string? Error { get; init; }
        public bool CloudPendingApproval { get; init; }
        public string? CloudPendingMessage { get; init; }

        public static CloudHandoffResult Fail(string error) => new() { Error = error };
        public static CloudHandoffResult Pending(string? message) => new()
        {
            CloudPendingApproval = true,
            CloudPendingMessage = message,
        };
    }

    /// <summary>
    /// The request carries no cancellation token, so it runs until the cloud answers or the
    /// 30-second client timeout expires.
    /// </summary>
    private async Task<CloudHandoffResult> RedeemCloudHandoffAsync(string cloudUrl, string code)
    {
        var body = System.Text.Json.JsonSerializer.Serialize(new { code });
        using var msg = new HttpRequestMessage(HttpMethod.Post, cloudUrl + "/api/auth/external/complete")
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(30);
        // The body is read before the status check so that a non-success response can supply its
        // own error text.
        using var response = await client.SendAsync(msg);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                // A JSON error body with an "error" property wins. A non-string "error" makes
                // GetString throw an exception that this catch does not handle, so the caller's
                // catch returns a 500.
                using var errDoc = System.Text.Json.JsonDocument.Parse(content);
                if (errDoc.RootElement.TryGetProperty("error", out var err))
                    return CloudHandoffResult.Fail(err.GetString() ?? "Cloud sign-in failed.");
            }
            catch (System.Text.Json.JsonException ex)
            {
                _log.LogDebug(ex, "[ExternalAuth] Cloud handoff error body is not JSON.");
            }

            // A body that is not JSON, or JSON without "error", falls back to status alone: 400 is
            // reported as an invalid or expired code, and every other status as a generic failure.
            var message = response.StatusCode == HttpStatusCode.BadRequest
                ? "Invalid or expired sign-in code."
                : "Cloud sign-in failed.";
            return CloudHandoffResult.Fail(message);
        }

        // A non-JSON success body throws JsonException here, which the caller turns into a 500.
        using var doc = System.Text.Json.JsonDocument.Parse(content);
        var root = doc.RootElement;
        // Pending approval is checked before the token, so a pending response is never treated as
        // a missing token. A non-boolean value makes GetBoolean throw.
        var cloudPending = root.TryGetProperty("cloudPendingApproval", out var pend) && pend.GetBoolean();
        var pendMsg = root.TryGetProperty("cloudPendingMessage", out var pm) ? pm.GetString() : null;
        if (cloudPending)
            return CloudHandoffResult.Pending(pendMsg);

        var token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
        // A success response without a token becomes a Fail, so callers never see a result with no
        // error, no pending flag and no token.
        if (string.IsNullOrWhiteSpace(token))
            return CloudHandoffResult.Fail("Unexpected cloud response. Update Dalsavik Cloud to the latest version.");

        return new CloudHandoffResult
        {
            Token = token,
            RefreshToken = root.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null,
            UserId = root.TryGetProperty("userId", out var uid) ? uid.GetString() : null,
            Email = root.TryGetProperty("email", out var em) ? em.GetString() : null,
            DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null,
            Role = root.TryGetProperty("role", out var rl) ? rl.GetString() : "Operator",
            ExpiresAt = root.TryGetProperty("expiresAt", out var ea) ? ea.GetString() : null,
            LicenseTier = root.TryGetProperty("licenseTier", out var lt) ? lt.GetString() : null,
            LicenseExpiresAt = root.TryGetProperty("licenseExpiresAt", out var lea) ? lea.GetString() : null,
        };
    }

    private static string SanitizeReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
            return "/";

        // Site-relative paths are accepted as-is. A leading "//" or "/\" is protocol-relative and
        // would name another host, so it goes through the absolute checks instead.
        if (returnUrl.StartsWith('/') && !returnUrl.StartsWith("//", StringComparison.Ordinal)
            && !returnUrl.StartsWith("/\\", StringComparison.Ordinal))
            return returnUrl;

        // Values that are neither site-relative nor parseable as absolute URIs, such as
        // "studio/page", fall back to the root.
        if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var uri))
            return "/";

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return "/";

        // IsLoopback accepts both loopback addresses and the localhost name without a DNS lookup.
        if (uri.IsLoopback)
            return uri.ToString();

        // A literal IP address is judged directly, so no DNS query is made for it.
        if (IPAddress.TryParse(uri.Host, out var literalIp) && IsPrivateOrLinkLocal(literalIp))
            return uri.ToString();

        try
        {
            // Every resolved address must be private or link-local; one public address rejects the
            // URL. The lookup is synchronous and blocks the request thread.
            var addresses = Dns.GetHostAddresses(uri.Host);
            if (addresses.Length > 0 && addresses.All(IsPrivateOrLinkLocal))
                return uri.ToString();
        }
        catch
        {
        }

        return "/";
    }

    /// <summary>
    /// Checks loopback plus the private IPv4 blocks 10/8, 172.16/12 and 192.168/16, link-local
    /// 169.254/16, IPv6 unique-local fc00::/7 and link-local fe80::/10.
    /// </summary>
    private static bool IsPrivateOrLinkLocal(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip))
            return true;

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            // Masking with 0xFE ignores the lowest bit, so both 0xFC and 0xFD first bytes match.
            if ((b[0] & 0xFE) == 0xFC)
                return true;
            // Masking the second byte with 0xC0 keeps its top two bits, so FE80 through FEBF
            // match.
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80)
                return true;
        }

        return false;
    }
}
