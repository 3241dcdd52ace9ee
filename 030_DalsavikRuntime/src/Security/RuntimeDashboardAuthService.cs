/*
 * Signs dashboard users in against a remote control plane over HTTP and keeps their sessions in a
 * browser cookie and an in-memory cache keyed by token. Login, registration, external-provider
 * completion and agent pairing each post to a control-plane endpoint, turn the JSON reply into a
 * RuntimeDashboardUserSession through ParseMePayload, and store it with CacheSession. The paths
 * that pair this runtime also save an AgentSessionRecord to the shared AgentSessionStore.
 * GetCurrentUserAsync resolves a cookie token from the cache first, then from the stored agent
 * record, and only then by calling /api/auth/me. Most failures come back as error strings or empty
 * results instead of exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dalsavik.Core;
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Security;

public sealed class RuntimeDashboardAuthService
{
    private readonly RuntimeDashboardAuthConfig _config;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<RuntimeDashboardAuthService> _log;
    /// <summary>
    /// Shared store of the paired agent credentials. Its Current record is read when choosing the
    /// cookie lifetime, when reusing a pairing and when resolving cookies locally, and it is
    /// written by every successful pairing path.
    /// </summary>
    private readonly AgentSessionStore _agentSessions;
    private readonly RuntimeBundleManifest _bundle;

    public RuntimeDashboardAuthConfig Config => _config;
    /// <summary>
    /// Maps a session token to the resolved session and the UTC instant after which the entry is
    /// ignored. Expired entries are not swept. They stay until they are overwritten or removed by
    /// logout, InvalidateCachedToken or a rejected /api/auth/me call, and every lookup compares
    /// Expires against the current time.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (RuntimeDashboardUserSession Session, DateTime Expires)> _cache = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Ranks order the roles for minimum-role checks, with None at 0 as the lowest. A role missing
    /// from this table is treated as rank 0 by Rank.
    /// </summary>
    private static readonly IReadOnlyDictionary<UserRole, int> RoleRank = new Dictionary<UserRole, int>
    {
        [UserRole.Auditor] = 1,
        [UserRole.Operator] = 2,
        [UserRole.Supervisor] = 3,
        [UserRole.Administrator] = 4,
        [UserRole.None] = 0
    };

    public RuntimeDashboardAuthService(
        RuntimeDashboardAuthConfig config,
        IHttpClientFactory httpFactory,
        ILogger<RuntimeDashboardAuthService> log,
        AgentSessionStore agentSessions,
        RuntimeBundleManifest bundle)
    {
        _config = config;
        _httpFactory = httpFactory;
        _log = log;
        _agentSessions = agentSessions;
        _bundle = bundle;
    }

    public bool IsEnabled => _config.Enabled;

    /// <summary>
    /// Any role value missing from the table, including an undefined numeric enum value, ranks 0
    /// and so passes only checks whose minimum is None.
    /// </summary>
    public static int Rank(UserRole role) => RoleRank.TryGetValue(role, out var v) ? v : 0;

    /// <summary>
    /// Compares ranks rather than exact roles. For example, HasMinimumRole(Operator, Supervisor)
    /// compares 2 with 3 and is false, while HasMinimumRole(Administrator, Supervisor) compares 4
    /// with 3 and is true.
    /// </summary>
    public static bool HasMinimumRole(UserRole actual, UserRole minimum) => Rank(actual) >= Rank(minimum);

    /// <summary>
    /// The cookie name must match the one used by SetSessionCookie and ClearSessionCookie.
    /// </summary>
    public string? ReadSessionToken(HttpContext context)
    {
        if (!context.Request.Cookies.TryGetValue("dalsavik_dashboard_session", out var token))
            return null;
        // A whitespace-only cookie trims to an empty string. Every caller tests it with
        // IsNullOrWhiteSpace, so it is handled like a missing cookie.
        return token.Trim();
    }

    /// <summary>
    /// Chooses the cookie lifetime in three ways: 30 days when rememberMe is set, the remaining
    /// life of the stored agent token when the cookie carries that same token, and otherwise the
    /// default access-token lifetime from AgentAuthPolicy.
    /// </summary>
    public void SetSessionCookie(HttpContext context, string token, bool rememberMe = false)
    {
        // The cookie is marked Secure only when the current request came over HTTPS. HttpOnly
        // keeps it out of page scripts, and Path "/" covers the whole dashboard.
        var opts = new CookieOptions
        {
            HttpOnly = true,
            Secure = context.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            Path = "/",
        };
        var agentSession = _agentSessions.Current;
        if (rememberMe)
        {
            opts.MaxAge = TimeSpan.FromDays(30);
        }
        else
        {
            // The agent record's lifetime is used only when the token matches it exactly and has
            // not expired yet, because an expired record would produce a zero or negative MaxAge.
            if (agentSession is not null
                && string.Equals(agentSession.Token, token, StringComparison.Ordinal)
                && agentSession.AccessTokenExpiresAt > DateTime.UtcNow)
            {
                // For example, an agent token that expires 45 minutes from now gets a cookie
                // lasting 45 minutes, so the cookie does not outlive the token it carries.
                opts.MaxAge = agentSession.AccessTokenExpiresAt - DateTime.UtcNow;
            }
            else
            {
                opts.MaxAge = AgentAuthPolicy.AccessTokenLifetime;
            }
        }

        // Cookies.Append overwrites any earlier session cookie with the same name and path.
        context.Response.Cookies.Append("dalsavik_dashboard_session", token, opts);
    }

    public void ClearSessionCookie(HttpContext context)
    {
        // The delete must use the same Path "/" as Append, or the browser keeps the original
        // cookie.
        context.Response.Cookies.Delete(
            "dalsavik_dashboard_session",
            new CookieOptions { Path = "/" });
    }

    /// <summary>Dashboard-only login against the control plane. Does not require an agent pair code.</summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> DashboardLoginAsync(
        string userId,
        string password,
        CancellationToken ct = default)
    {
        // Uses plain dashboard mode with no agent id. The pairing record slot is discarded because
        // it is null unless clientTypeAgent is true.
        var (session, _, error) = await AuthenticateWithControlPlaneAsync(
            userId,
            password,
            agentId: null,
            clientTypeAgent: false,
            ct);

        // The error string from the control plane or from local validation is passed through
        // unchanged.
        if (session is null)
            return (null, error);

        return (session, null);
    }

    /// <summary>
    /// Dashboard sign-in. When <paramref name="pairAgentId"/> is set, also registers the runtime with the
    /// fleet control plane in the same request (no second username/password flow).
    /// </summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> LoginForDashboardAsync(
        string email,
        string password,
        string? pairAgentId,
        CancellationToken ct = default)
    {
        // A blank pair id falls back to the plain dashboard login, so the same entry point covers
        // both sign-in forms.
        if (string.IsNullOrWhiteSpace(pairAgentId))
            return await DashboardLoginAsync(email, password, ct);

        // Agent mode sends agent, package and binding fields in the same /api/auth/login request.
        // The reply then carries both the dashboard session and the agent credentials.
        var (session, pairSession, error) = await AuthenticateWithControlPlaneAsync(
            email,
            password,
            pairAgentId.Trim(),
            clientTypeAgent: true,
            ct);

        if (session is null)
            return (null, error);

        // The agent credentials are saved only after the login itself succeeded, so a failed login
        // never touches the stored pairing.
        if (pairSession is not null)
            _agentSessions.Save(pairSession);

        return (session, null);
    }

    /// <summary>Create an account on the control plane and sign in.</summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error, bool PendingApproval, string? Message)> RegisterAsync(
        string email,
        string password,
        string confirmPassword,
        string? displayName,
        string? licenseTier = null,
        CancellationToken ct = default)
    {
        // Registration is refused before any network call when the control plane is disabled or
        // has no URL.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return (null, "Registration is not configured on this agent.", false, null);

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return (null, "Email and password are required.", false, null);

        // The tier is normalised before it is sent, and it may stay null when none was given.
        var tier = RuntimeRegisterOptions.NormalizeTier(licenseTier);

        try
        {
            // Email and display name are trimmed, but the two password fields go out exactly as
            // typed. A blank display name is sent as null.
            var body = new
            {
                email = email.Trim(),
                password,
                confirmPassword,
                displayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
                licenseTier = tier
            };

            using var client = CreateClient();
            // The generic object argument serialises the anonymous body by its runtime shape.
            using var response = await client.PostAsJsonAsync<object>("/api/auth/register", body, ct);
            var json = await response.Content.ReadAsStringAsync(ct);

            // On a non-success status, the control plane's "error" field is shown if present,
            // otherwise a generic message.
            if (!response.IsSuccessStatusCode)
            {
                var err = TryReadError(json);
                return (null, err ?? "Registration failed.", false, null);
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Pending approval returns no session, no error and PendingApproval true, so the
            // caller shows the message instead of signing in. A non-boolean value here makes
            // GetBoolean throw, and the catch below handles it.
            if (root.TryGetProperty("pendingApproval", out var pendingEl) && pendingEl.GetBoolean())
            {
                var pendingMsg = ReadString(root, "message")
                    ?? "Registration is pending approval.";
                return (null, null, true, pendingMsg);
            }

            // A cloud-only account is also reported through the PendingApproval flag with its own
            // message. The user is not signed in on this runtime.
            if (root.TryGetProperty("cloudOnly", out var cloudOnlyEl) && cloudOnlyEl.GetBoolean())
            {
                var cloudMsg = ReadString(root, "message")
                    ?? "Cloud account created. Sign in when ready.";
                return (null, null, true, cloudMsg);
            }

            // A success reply without a token means the account exists but there is no session.
            // The user is told to sign in separately.
            var token = ReadString(root, "token");
            if (string.IsNullOrWhiteSpace(token))
                return (null, "Account created but no session was returned. Try signing in.", false, null);

            // The session is cached with the default one-hour lifetime, because this reply's
            // expiresAt is not read here.
            var session = ParseMePayload(root, token);
            CacheSession(session);
            return (session, null, false, null);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and malformed JSON all end up here and produce the same
            // connectivity message.
            _log.LogWarning(ex, "[DashboardAuth] Registration failed.");
            return (null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.", false, null);
        }
    }

    /// <summary>Enabled external OIDC providers from the control plane (claims-server federation).</summary>
    public async Task<IReadOnlyList<RuntimeExternalAuthProvider>> GetExternalProvidersAsync(CancellationToken ct = default)
    {
        // An unconfigured control plane yields an empty list rather than an error, so the login
        // page simply shows no external buttons.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return Array.Empty<RuntimeExternalAuthProvider>();

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The six-second limit is shared by every provider fetch, because they all receive the
            // linked token.
            cts.CancelAfter(TimeSpan.FromSeconds(6));

            // Cloud mode asks only its own endpoint. Otherwise the runtime also asks the paired
            // cloud's provider endpoint, and the two requests run in parallel.
            var paths = _config.IsCloud
                ? new[] { "/api/auth/providers" }
                : new[] { "/api/auth/providers", "/api/cloud/auth-providers" };

            // Each fetch catches its own errors and returns an empty list, so one failing path
            // does not discard the other's providers.
            var fetches = paths.Select(path => FetchProvidersFromPathAsync(path, cts.Token));
            var results = await Task.WhenAll(fetches);

            // Ids are compared ignoring case. Task.WhenAll keeps results in path order, so for a
            // duplicate id the entry from /api/auth/providers wins over the cloud one.
            var merged = new Dictionary<string, RuntimeExternalAuthProvider>(StringComparer.OrdinalIgnoreCase);
            foreach (var list in results)
            {
                foreach (var p in list)
                {
                    if (!merged.ContainsKey(p.Id))
                        merged[p.Id] = p;
                }
            }

            return merged.Values.ToList();
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the individual fetches. It logs at debug level and
            // returns an empty list.
            _log.LogDebug(ex, "[DashboardAuth] External providers fetch failed from {Url}.", _config.ControlPlaneUrl);
            return Array.Empty<RuntimeExternalAuthProvider>();
        }
    }

    /// <summary>
    /// Reads one provider endpoint that must return a JSON array. A non-success status, a non-array
    /// body or any exception yields an empty list rather than an error.
    /// </summary>
    private async Task<IReadOnlyList<RuntimeExternalAuthProvider>> FetchProvidersFromPathAsync(string path, CancellationToken ct)
    {
        try
        {
            using var client = CreateClient();
            using var resp = await client.GetAsync(path, ct);
            // A non-success status is not logged. The path simply contributes nothing to the
            // merged list.
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<RuntimeExternalAuthProvider>();

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<RuntimeExternalAuthProvider>();

            var list = new List<RuntimeExternalAuthProvider>();
            // Entries whose id or label is missing, blank or not a string are skipped, and kept
            // values are trimmed.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var id = ReadString(el, "id");
                var label = ReadString(el, "label");
                // ReadString returns null for non-string JSON values, so a numeric id is skipped
                // as well.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label))
                    continue;
                list.Add(new RuntimeExternalAuthProvider { Id = id.Trim(), Label = label.Trim() });
            }

            return list;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[DashboardAuth] Providers path {Path} failed.", path);
            return Array.Empty<RuntimeExternalAuthProvider>();
        }
    }

    /// <summary>Browser OAuth target — end-user cloud host, not Studio on the owner's runtime.</summary>
    public async Task<string> ResolveExternalChallengeBaseUrlAsync(CancellationToken ct = default)
    {
        // Resolution order: cloud mode or an unset control plane returns the control-plane base,
        // then a configured CloudAuthUrl, then the URL discovered from /api/cloud/status, and
        // finally the control-plane base again.
        var fallback = ChallengeBase(_config.ControlPlaneUrl);
        // When ControlPlaneUrl is blank, ChallengeBase returns an empty string and no discovery is
        // attempted.
        if (_config.IsCloud || string.IsNullOrWhiteSpace(fallback))
            return fallback;

        // Discovery via /api/cloud/status returns the Studio's own cloud URL, which can be
        // stale if the Studio lost its pairing. CloudAuthUrl (when configured) is treated as
        // the authoritative cloud — it's what the user is actually allowlisted on, so it must
        // win over whatever the remote Studio happens to advertise.
        if (!string.IsNullOrWhiteSpace(_config.CloudAuthUrl))
            return ChallengeBase(_config.CloudAuthUrl);

        // Discovery is best effort. Any failure is logged and falls through to the control-plane
        // base.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Discovery has only two seconds, because it blocks the redirect to the sign-in page.
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            using var client = CreateClient();
            using var resp = await client.GetAsync("/api/cloud/status", cts.Token);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync(cts.Token);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // "controlPlaneUrl" is preferred, and "baseUrl" is used only when the first is
                // absent or not a string.
                var candidate = ReadString(root, "controlPlaneUrl")
                    ?? ReadString(root, "baseUrl");
                if (!string.IsNullOrWhiteSpace(candidate))
                    return ChallengeBase(candidate);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[DashboardAuth] Could not resolve cloud OAuth URL; using Studio {Url}.", fallback);
        }

        // Also reached on a non-success status or when neither URL field is usable.
        return fallback;
    }

    /// <summary>
    /// Turns a configured or discovered URL into the base used for browser redirects. Blank input
    /// gives an empty string.
    /// </summary>
    private static string ChallengeBase(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "";

        var trimmed = url.Trim().TrimEnd('/');
        // When the normaliser returns null, the trimmed input is used as is.
        return DalsavikPublicOrigin.NormalizeControlPlaneBase(trimmed, null) ?? trimmed;
    }

    /// <summary>True when the cloud Studio paired with this runtime allows self-service registration.</summary>
    public async Task<bool> GetCloudRegisterAvailableAsync(CancellationToken ct = default)
    {
        // Only a non-cloud runtime with a configured control plane asks the paired cloud. Every
        // other case answers false without a network call.
        if (_config.IsCloud || !_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return false;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            using var client = CreateClient();
            using var resp = await client.GetAsync("/api/cloud/status", cts.Token);
            if (!resp.IsSuccessStatusCode)
                return false;

            var json = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            // Only the JSON literal true counts. A string "true", a missing field or any other
            // value gives false.
            return doc.RootElement.TryGetProperty("connected", out var cEl)
                   && cEl.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // A timeout, network error or bad JSON also means registration is not offered.
            return false;
        }
    }

    /// <summary>Exchange an external provider sign-in code (Google/Apple) for a dashboard session.</summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> CompleteExternalAsync(
        string? code,
        string? pairAgentId = null,
        CancellationToken ct = default)
    {
        // Two flows exist. A non-cloud runtime redeems the code through the Studio handoff
        // endpoint and then optionally pairs with the resulting token. A cloud runtime completes
        // the code directly and can request agent credentials in the same call.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return (null, "Dashboard login is not configured on this agent.");

        if (string.IsNullOrWhiteSpace(code))
            return (null, "Invalid or expired sign-in code.");

        try
        {
            // Exceptions thrown by the handoff or by pairing are caught by the catch at the end of
            // this method.
            if (!_config.IsCloud)
            {
                var (interactive, cloudError) = await RedeemStudioCloudHandoffAsync(code.Trim(), ct);
                if (interactive is null)
                    return (null, cloudError);

                // Pairing is optional here. If it fails, the warning is logged and the already
                // valid interactive session is returned with no error.
                if (!string.IsNullOrWhiteSpace(pairAgentId))
                {
                    var (pairedSession, pairErr) = await PairWithExistingSessionAsync(interactive.Token, pairAgentId.Trim(), ct);
                    if (pairedSession is not null)
                        return (pairedSession, null);

                    // The user stays signed in even though the agent is not linked, and the
                    // pairing error is visible only in the log.
                    _log.LogWarning("[DashboardAuth] Optional post-login pair failed ({Error}); keeping interactive session.", pairErr);
                }

                return (interactive, null);
            }

            // With a pair id, the body adds clientType "agent" and agentId so the reply can
            // include a refresh token. Without it, only the code is sent.
            using var client = CreateClient();
            using var response = await client.PostAsJsonAsync(
                "/api/auth/external/complete",
                string.IsNullOrWhiteSpace(pairAgentId)
                    ? (object)new { code = code.Trim() }
                    : new { code = code.Trim(), clientType = "agent", agentId = pairAgentId.Trim() },
                ct);
            var json = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                var err = TryReadError(json);
                return (null, err ?? "External sign-in failed.");
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var token = ReadString(root, "token");
            // Without a token there is nothing to cache or put in the cookie, so the flow fails
            // even if other fields came back.
            if (string.IsNullOrWhiteSpace(token))
                return (null, "Control plane did not return a session token.");

            var session = ParseMePayload(root, token);
            CacheSession(session);

            // PersistAgentSessionFromResponse saves nothing when the reply has no refresh token,
            // so pairing can silently not happen while the sign-in still succeeds.
            if (!string.IsNullOrWhiteSpace(pairAgentId))
                PersistAgentSessionFromResponse(root, session, pairAgentId.Trim());

            return (session, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[DashboardAuth] External complete failed.");
            return (null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.");
        }
    }

    /// <summary>
    /// Cloud mode: pair during external OAuth complete using <c>clientType:"agent"</c> body fields
    /// so the token tuple has a proper refresh token.
    /// </summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> CompleteExternalPairAsync(
        string? code,
        string? agentId,
        CancellationToken ct = default)
    {
        // Unlike CompleteExternalAsync, an agent id is required here, and in cloud mode a reply
        // without a refresh token is an error rather than a silent skip.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return (null, "Agent pairing is not configured on this runtime.");

        if (string.IsNullOrWhiteSpace(code))
            return (null, "Invalid or expired sign-in code.");

        if (string.IsNullOrWhiteSpace(agentId))
            return (null, "Agent identity is missing.");

        try
        {
            // Outside cloud mode, pairing goes through the interactive token from the Studio
            // handoff, as in CompleteExternalAsync.
            if (!_config.IsCloud)
            {
                var (interactive, cloudError) = await RedeemStudioCloudHandoffAsync(code.Trim(), ct);
                if (interactive is null)
                    return (null, cloudError);

                var (paired, pairErr) = await PairWithExistingSessionAsync(
                    interactive.Token,
                    agentId.Trim(),
                    ct);
                if (paired is not null)
                    return (paired, null);

                // A failed pairing still returns the interactive session with a null error, so
                // callers cannot tell it from success by the error field alone. They have to
                // compare the stored agent record.
                _log.LogWarning("[DashboardAuth] Post-OAuth agent-pair failed ({Error}); keeping interactive session for retry.", pairErr);
                return (interactive, null);
            }

            using var client = CreateClient();
            using var response = await client.PostAsJsonAsync(
                "/api/auth/external/complete",
                new { code = code.Trim(), clientType = "agent", agentId = agentId.Trim() },
                ct);

            var json = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryReadError(json);
                return (null, err ?? "External pairing failed.");
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var token = ReadString(root, "token");
            var refresh = ReadString(root, "refreshToken");
            var expStr = ReadString(root, "expiresAt");

            if (string.IsNullOrWhiteSpace(token))
                return (null, "Control plane did not return a session token.");

            if (string.IsNullOrWhiteSpace(refresh))
                return (null, "Control plane did not return a refresh token for agent pairing.");

            // RoundtripKind keeps the offset or UTC marker of an ISO timestamp. A missing or
            // unparseable expiry defaults to 24 hours from now, which differs from the
            // AgentAuthPolicy default used by ReadExpiresAt.
            if (!DateTime.TryParse(expStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt))
                expiresAt = DateTime.UtcNow.AddHours(24);

            var session = ParseMePayload(root, token);
            CacheSession(session);
            // The access token is stored together with its refresh token and expiry, so later
            // calls can reuse the agent credentials without another login.
            _agentSessions.Save(new AgentSessionRecord
            {
                Token = token,
                RefreshToken = refresh,
                AccessTokenExpiresAt = expiresAt,
                UserId = session.UserId,
                DisplayName = session.DisplayName,
                Role = session.Role.ToString(),
                AgentId = agentId.Trim(),
                PairedAt = DateTime.UtcNow,
            });

            return (session, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[DashboardAuth] External agent complete failed.");
            return (null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.");
        }
    }

    /// <summary>
    /// One-time cloud handoff from Studio after OAuth relay — returns an interactive dashboard session (not a runtime pair).
    /// </summary>
    private async Task<(RuntimeDashboardUserSession? Session, string? Error)> RedeemStudioCloudHandoffAsync(
        string code,
        CancellationToken ct)
    {
        // Has no try/catch of its own. Network and JSON exceptions propagate to the calling
        // method's catch.
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync(
            "/api/auth/external/cloud-complete",
            new { code },
            ct);

        var json = await response.Content.ReadAsStringAsync(ct);
        // A rejected or expired one-time code arrives here as a non-success status, and its
        // "error" text is passed to the user.
        if (!response.IsSuccessStatusCode)
        {
            var err = TryReadError(json);
            return (null, err ?? "External sign-in failed.");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var token = ReadString(root, "token");
        if (string.IsNullOrWhiteSpace(token))
            return (null, "Control plane did not return a session token.");

        var session = ParseMePayload(root, token);
        CacheSession(session);
        return (session, null);
    }

    /// <summary>
    /// Username/password variant of agent pairing.
    /// The runtime inherits this user's role, letting the same account manage
    /// both cloud and this agent with a single login.
    /// </summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> PairAgentAsync(
        string userId,
        string password,
        string agentId,
        CancellationToken ct = default)
    {
        // Same login request as LoginForDashboardAsync with a pair id, but the agent id is
        // mandatory and both the session and the pairing record must be present.
        var (session, pairSession, error) = await AuthenticateWithControlPlaneAsync(
            userId, password, agentId, clientTypeAgent: true, ct);

        // Without a pairing record the whole call fails, even if the user's credentials were
        // accepted.
        if (session is null || pairSession is null)
            return (null, error);

        _agentSessions.Save(pairSession);
        return (session, null);
    }

    /// <summary>
    /// Links this runtime to the fleet control plane using an existing interactive dashboard JWT
    /// (post–external-OAuth).
    /// </summary>
    public async Task<(RuntimeDashboardUserSession? Session, string? Error)> PairWithExistingSessionAsync(
        string bearerToken,
        string agentId,
        CancellationToken ct = default)
    {
        // Checks run in order of configuration, bearer token and agent id, and each returns its
        // own message before any network call.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return (null, "Dashboard login is not configured on this agent.");

        if (string.IsNullOrWhiteSpace(bearerToken))
            return (null, "You are not signed in. Sign in first, then link monitoring.");

        if (string.IsNullOrWhiteSpace(agentId))
            return (null, "Agent identity is not available.");

        var bearer = bearerToken.Trim();
        agentId = agentId.Trim();

        // Reuse a still-valid monitoring session for the same agent instead of pairing again, but
        // only when the bearer token is that session's token or belongs to the same user.
        var existingMonitoring = _agentSessions.Current;
        // Reuse needs the same agent id, an unexpired stored token, and either the bearer being
        // that very token or the bearer's unexpired cache entry naming the same user. Example:
        // user U's fresh OAuth token, cached with UserId U, reuses an agent record for U that has
        // 3 hours left, with no request to the control plane.
        if (existingMonitoring is not null
            && string.Equals(existingMonitoring.AgentId, agentId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(existingMonitoring.Token)
            && existingMonitoring.AccessTokenExpiresAt > DateTime.UtcNow
            && (string.Equals(existingMonitoring.Token, bearer, StringComparison.Ordinal)
                || (_cache.TryGetValue(bearer, out var bearerCached)
                    && bearerCached.Expires > DateTime.UtcNow
                    && !string.IsNullOrWhiteSpace(bearerCached.Session.UserId)
                    && string.Equals(bearerCached.Session.UserId, existingMonitoring.UserId, StringComparison.Ordinal))))
        {
            var reused = new RuntimeDashboardUserSession
            {
                Token = existingMonitoring.Token,
                UserId = existingMonitoring.UserId,
                DisplayName = existingMonitoring.DisplayName,
                Role = ParseRole(existingMonitoring.Role),
            };
            // The reused session is cached only for the stored token's remaining life.
            CacheSession(reused, existingMonitoring.AccessTokenExpiresAt - DateTime.UtcNow);
            return (reused, null);
        }

        try
        {
            // Dropping the bearer's cache entry makes the next GetCurrentUserAsync for that token
            // fetch fresh user details from the control plane.
            InvalidateCachedToken(bearer);

            // Best-effort /api/auth/me call before pairing; failures here don't
            // abort the pair attempt.
            try
            {
                // The reply is disposed unread. Only the request's effect on the control plane
                // matters, and any failure is logged at debug level without stopping the pairing.
                using var meClient = CreateClient(bearer);
                using var _ = await meClient.GetAsync("/api/auth/me", ct);
            }
            catch (Exception meEx)
            {
                _log.LogDebug(meEx, "[DashboardAuth] Pre-pair /me hydrate skipped.");
            }

            using var client = CreateClient(bearer);
            // The pairing call is authorised by the bearer token and identifies this runtime by
            // agent id, package id and binding mode from the bundle manifest.
            using var response = await client.PostAsJsonAsync("/api/auth/agent-pair", new
            {
                agentId,
                packageId = _bundle.PackageId,
                bindingMode = _bundle.BindingMode,
            }, ct);
            var json = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                var err = TryReadError(json);
                return (null, err ?? "Could not link this agent with your current session.");
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var token = ReadString(root, "token");
            // The refresh token is coalesced to empty so the check below treats missing and
            // non-string values the same way.
            var refreshToken = ReadString(root, "refreshToken") ?? "";

            // Both tokens are required, because a stored agent record without a refresh token
            // could not be renewed.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(refreshToken))
                return (null, "Control plane did not return agent credentials.");

            var session = ParseMePayload(root, token);
            // The cache lifetime follows the reply's expiresAt, with one hour when it is absent.
            CacheSession(session, ReadCacheTtl(root));

            _agentSessions.Save(new AgentSessionRecord
            {
                Token = token,
                RefreshToken = refreshToken,
                AccessTokenExpiresAt = ReadExpiresAt(root),
                UserId = session.UserId,
                DisplayName = session.DisplayName,
                Role = session.Role.ToString(),
                AgentId = agentId,
                PairedAt = DateTime.UtcNow,
            });

            return (session, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[DashboardAuth] Pair-with-session failed.");
            return (null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.");
        }
    }

    /// <summary>Drop a cached token after re-login so /api/auth/me hydrates from the control plane.</summary>
    public void InvalidateCachedToken(string? token)
    {
        // Cache keys are trimmed tokens as read from the cookie, so the argument is trimmed too
        // before removal.
        if (string.IsNullOrWhiteSpace(token))
            return;
        // Removing a missing key is a no-op.
        _cache.TryRemove(token.Trim(), out _);
    }

    private async Task<(RuntimeDashboardUserSession? Session, AgentSessionRecord? PairSession, string? Error)>
        AuthenticateWithControlPlaneAsync(
            string userId,
            string password,
            string? agentId,
            bool clientTypeAgent,
            CancellationToken ct)
    {
        // Validation order matters to the user: configuration, then blank credentials, then the
        // agent id, which is needed only in agent mode.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return (null, null, "Dashboard login is not configured on this agent.");

        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(password))
            return (null, null, "Email and password are required.");

        // Agent mode without an agent id is rejected here, which allows the null-forgiving
        // agentId! below.
        if (clientTypeAgent && string.IsNullOrWhiteSpace(agentId))
            return (null, null, "Agent identity is not available.");

        // Up to three attempts, retried only for transient exceptions, with waits of 400 ms after
        // the first and 800 ms after the second. A non-success HTTP status, such as wrong
        // credentials, returns at once without a retry.
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // deviceName is filled with the trimmed email in both shapes, and only agent mode
                // adds the agent, package and binding fields.
                object body = clientTypeAgent
                    ? new
                    {
                        email = userId.Trim(),
                        password,
                        clientType = "agent",
                        agentId = agentId!.Trim(),
                        deviceName = userId.Trim(),
                        packageId = _bundle.PackageId,
                        bindingMode = _bundle.BindingMode,
                    }
                    : new
                    {
                        email = userId.Trim(),
                        password,
                        deviceName = userId.Trim()
                    };

                // A new client is created per attempt and disposed at the end of the iteration.
                using var client = CreateClient();
                using var response = await client.PostAsJsonAsync("/api/auth/login", body, ct);
                var json = await response.Content.ReadAsStringAsync(ct);

                // Failed logins are not retried, so a bad password is sent only once.
                if (!response.IsSuccessStatusCode)
                {
                    var err = TryReadError(json);
                    return (null, null, err ?? "Login failed.");
                }

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var token = ReadString(root, "token");
                if (string.IsNullOrWhiteSpace(token))
                    return (null, null, "Control plane did not return a session token.");

                var session = ParseMePayload(root, token);
                CacheSession(session);

                AgentSessionRecord? pairSession = null;
                if (clientTypeAgent)
                {
                    // Unlike PairWithExistingSessionAsync, a missing refresh token is not rejected
                    // here, and the pairing record is saved with an empty one.
                    var refreshToken = ReadString(root, "refreshToken") ?? "";
                    var expiresAt = ReadExpiresAt(root);
                    pairSession = new AgentSessionRecord
                    {
                        Token = token,
                        RefreshToken = refreshToken,
                        AccessTokenExpiresAt = expiresAt,
                        UserId = session.UserId,
                        DisplayName = session.DisplayName,
                        Role = session.Role.ToString(),
                        AgentId = agentId!.Trim(),
                        PairedAt = DateTime.UtcNow,
                    };
                }

                return (session, pairSession, null);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientControlPlaneError(ex))
            {
                _log.LogWarning(ex, "[DashboardAuth] Control plane login attempt {Attempt} failed — retrying.", attempt);
                // The delay honours the caller's cancellation token.
                await Task.Delay(attempt * 400, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[DashboardAuth] Login request failed.");
                return (null, null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.");
            }
        }

        return (null, null, "Could not reach the control plane. Check Runtime:ControlPlaneUrl and network access.");
    }

    /// <summary>
    /// Stores agent credentials from an external-complete reply only when it contains a refresh
    /// token. Otherwise the current agent record is left unchanged.
    /// </summary>
    private void PersistAgentSessionFromResponse(
        JsonElement root,
        RuntimeDashboardUserSession session,
        string agentId)
    {
        var refresh = ReadString(root, "refreshToken");
        // No refresh token means no pairing was granted, so there is nothing to persist.
        if (string.IsNullOrWhiteSpace(refresh))
            return;

        _agentSessions.Save(new AgentSessionRecord
        {
            Token = session.Token,
            RefreshToken = refresh,
            AccessTokenExpiresAt = ReadExpiresAt(root),
            UserId = session.UserId,
            DisplayName = session.DisplayName,
            Role = session.Role.ToString(),
            AgentId = agentId,
            PairedAt = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// HttpRequestException covers connection and HTTP failures, TaskCanceledException covers
    /// HttpClient timeouts, and IOException covers broken streams.
    /// </summary>
    private static bool IsTransientControlPlaneError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException;

    /// <summary>
    /// Local sign-out comes first: the cache entry is dropped, then the control plane is told on a
    /// best-effort basis, and the cookie is cleared in every case.
    /// </summary>
    public async Task LogoutAsync(HttpContext context, CancellationToken ct = default)
    {
        var token = ReadSessionToken(context);
        if (!string.IsNullOrWhiteSpace(token))
        {
            // Dropping the entry first means the token stops resolving from the cache even if the
            // remote logout fails.
            _cache.TryRemove(token, out _);

            if (_config.Enabled && !string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            {
                try
                {
                    using var client = CreateClient(token);
                    // The request carries the session token as its bearer and has an empty body.
                    // The reply is ignored.
                    using var _ = await client.PostAsync("/api/auth/logout", content: null, ct);
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "[DashboardAuth] Logout notify failed (cookie cleared locally).");
                }
            }
        }

        // Runs even when there was no token, so a blank cookie is also removed.
        ClearSessionCookie(context);
    }

    /// <summary>
    /// Resolves the cookie token in three steps: an unexpired cache entry, a match with the stored
    /// agent record, and finally a network check. Only the last step does any I/O.
    /// </summary>
    public Task<RuntimeDashboardUserSession?> GetCurrentUserAsync(HttpContext context, CancellationToken ct = default)
    {
        if (!_config.Enabled)
            return Task.FromResult<RuntimeDashboardUserSession?>(null);

        var token = ReadSessionToken(context);
        if (string.IsNullOrWhiteSpace(token))
            return Task.FromResult<RuntimeDashboardUserSession?>(null);

        // An expired entry is skipped but not removed here, and a later step overwrites it.
        if (_cache.TryGetValue(token, out var cached) && cached.Expires > DateTime.UtcNow)
            return Task.FromResult<RuntimeDashboardUserSession?>(cached.Session);

        // Tokens held by the paired agent session are resolved locally.
        var agentSession = TryResolveFromAgentSession(token);
        // A token held by the stored agent record, current or previous, resolves without
        // contacting the control plane.
        if (agentSession is not null)
            return Task.FromResult<RuntimeDashboardUserSession?>(agentSession);

        // The cache and the agent record missed, so the token is checked remotely.
        return ValidateInteractiveSessionAsync(token, ct);
    }

    /// <summary>
    /// Asks the control plane who the token belongs to and caches the answer until the reply's
    /// expiresAt, or for one hour.
    /// </summary>
    private async Task<RuntimeDashboardUserSession?> ValidateInteractiveSessionAsync(string token, CancellationToken ct)
    {
        try
        {
            using var client = CreateClient(token);
            using var response = await client.GetAsync("/api/auth/me", ct);
            if (!response.IsSuccessStatusCode)
            {
                // A rejected token is evicted so an old cache entry cannot serve it again.
                _cache.TryRemove(token, out _);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var session = ParseMePayload(root, token);
            // A reply whose expiresAt has passed gives a zero TTL, so the session is returned but
            // not cached.
            CacheSession(session, ReadCacheTtl(root));
            return session;
        }
        catch (Exception ex)
        {
            // Network failures return null without evicting, so a cached entry for the token is
            // not lost during an outage.
            _log.LogDebug(ex, "[DashboardAuth] Session validation failed.");
            return null;
        }
    }

    /// <summary>
    /// Builds a session from the locally stored agent record when the cookie holds its current or
    /// previous token. No request is made, and no email is known on this path.
    /// </summary>
    private RuntimeDashboardUserSession? TryResolveFromAgentSession(string cookieToken)
    {
        var record = _agentSessions.Current;
        if (record is null || string.IsNullOrWhiteSpace(record.Token))
            return null;

        var tokenMatch = string.Equals(record.Token, cookieToken, StringComparison.Ordinal);
        // The previous token is accepted as well as the current one, but the expiry check that
        // follows always uses the record's current expiry.
        var previousMatch = !string.IsNullOrWhiteSpace(record.PreviousToken)
                            && string.Equals(record.PreviousToken, cookieToken, StringComparison.Ordinal);

        if (!tokenMatch && !previousMatch)
            return null;

        // Only trust the locally-stored snapshot while the access token is still unexpired.
        if (record.AccessTokenExpiresAt <= DateTime.UtcNow)
            return null;

        var session = new RuntimeDashboardUserSession
        {
            Token = cookieToken,
            UserId = record.UserId,
            DisplayName = record.DisplayName,
            Email = null,
            Role = ParseRole(record.Role)
        };

        // Cache only for the token's remaining life.
        var ttl = record.AccessTokenExpiresAt - DateTime.UtcNow;
        // The cache key is the cookie token, so a match on the previous token gets its own entry.
        CacheSession(session, ttl);

        return session;
    }

    /// <summary>
    /// Stores the session under its token. Without a TTL it lives one hour, a zero or negative TTL
    /// skips caching, and longer TTLs are capped.
    /// </summary>
    private void CacheSession(RuntimeDashboardUserSession session, TimeSpan? ttl = null)
    {
        var cacheTtl = ttl ?? TimeSpan.FromHours(1);
        // A token that has already expired is not cached.
        if (cacheTtl <= TimeSpan.Zero)
            return;
        // Cap the cache lifetime at 12 hours. Example: a token with 20 hours left is cached for 12
        // hours, and one with 2 minutes left for those 2 minutes, so the entry never outlives the
        // token.
        if (cacheTtl > TimeSpan.FromHours(12))
            cacheTtl = TimeSpan.FromHours(12);

        // Indexer assignment replaces any earlier entry for the same token, along with its expiry.
        var expires = DateTime.UtcNow.Add(cacheTtl);
        _cache[session.Token] = (session, expires);
    }

    /// <summary>Use <c>expiresAt</c> from login/complete so the cache does not outlive the JWT.</summary>
    private static TimeSpan ReadCacheTtl(JsonElement root)
    {
        if (root.TryGetProperty("expiresAt", out var expEl))
        {
            DateTime? expires = null;
            // A string is tried with DateTime.TryParse first, and the JSON date reader is the
            // fallback. Both results are converted to UTC.
            if (expEl.ValueKind == JsonValueKind.String && DateTime.TryParse(expEl.GetString(), out var exp))
                expires = exp.ToUniversalTime();
            else if (expEl.TryGetDateTime(out var exp2))
                expires = exp2.ToUniversalTime();

            // An unparseable expiresAt falls through to the one-hour default, just like a missing
            // one.
            if (expires is not null)
            {
                // The remaining lifetime is returned as is; a passed expiry yields zero so the
                // session is not cached.
                var ttl = expires.Value - DateTime.UtcNow;
                return ttl > TimeSpan.Zero ? ttl : TimeSpan.Zero;
            }
        }

        // The one-hour default matches CacheSession's own default.
        return TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Builds a client for the control plane, with a bearer token when one is given. The caller
    /// owns and disposes it.
    /// </summary>
    private HttpClient CreateClient(string? bearerToken = null)
    {
        var client = _httpFactory.CreateClient("ControlPlaneAuth");
        // Trailing slashes are collapsed into exactly one before the URI is built. A blank
        // ControlPlaneUrl makes this Uri constructor throw, which is why callers check
        // configuration first.
        client.BaseAddress = new Uri(_config.ControlPlaneUrl.TrimEnd('/') + "/");
        // A null or blank token leaves the Authorization header unset, which the anonymous calls
        // (login, register, providers, status) rely on.
        if (!string.IsNullOrWhiteSpace(bearerToken))
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        return client;
    }

    /// <summary>
    /// Maps a login or /api/auth/me reply onto a session. A missing userId becomes an empty string,
    /// the display name falls back to the userId, the email may stay null, and an unknown role
    /// becomes None.
    /// </summary>
    private static RuntimeDashboardUserSession ParseMePayload(JsonElement root, string token)
    {
        var userId = ReadString(root, "userId") ?? "";
        // Example: a reply with userId "u1" and no displayName gets the display name "u1".
        var displayName = ReadString(root, "displayName") ?? userId;
        var email = ReadString(root, "email");
        var role = ParseRole(ReadString(root, "role"));

        return new RuntimeDashboardUserSession
        {
            Token = token,
            UserId = userId,
            DisplayName = displayName,
            Email = email,
            Role = role
        };
    }

    /// <summary>
    /// Parses a role name from the control plane or from the stored agent record into the enum,
    /// with None for anything it cannot map.
    /// </summary>
    private static UserRole ParseRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
            return UserRole.None;

        // Exact enum names match in any case. Enum.TryParse also accepts numeric strings, so "2"
        // parses directly to that numeric value.
        if (Enum.TryParse<UserRole>(role, ignoreCase: true, out var parsed))
            return parsed;

        // Aliases used only when the enum parse fails: "admin" maps to Administrator and
        // "automationadmin" to Supervisor. Anything else gives None, which ranks 0.
        return role.Trim().ToLowerInvariant() switch
        {
            "administrator" or "admin" => UserRole.Administrator,
            "supervisor" or "automationadmin" => UserRole.Supervisor,
            "operator" => UserRole.Operator,
            "auditor" => UserRole.Auditor,
            _ => UserRole.None
        };
    }

    /// <summary>
    /// Returns the property only when it exists and is a JSON string. A number, a boolean or null
    /// gives null, and so does a non-object root, because TryGetProperty then throws.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    /// <summary>
    /// Like ReadCacheTtl, but returns the absolute UTC expiry and does not clamp a time that has
    /// already passed.
    /// </summary>
    private static DateTime ReadExpiresAt(JsonElement root)
    {
        if (root.TryGetProperty("expiresAt", out var expEl))
        {
            // A string is parsed with DateTime.TryParse and converted to UTC, so a value without
            // an offset is read as local time.
            if (expEl.ValueKind == JsonValueKind.String
                && DateTime.TryParse(expEl.GetString(), out var exp))
                return exp.ToUniversalTime();

            // Fallback for strings that DateTime.TryParse rejects but the JSON reader's ISO date
            // format accepts.
            if (expEl.TryGetDateTime(out var exp2))
                return exp2.ToUniversalTime();
        }

        // A missing or unusable expiry assumes a fresh token lasting the default access-token
        // lifetime from now.
        return DateTime.UtcNow.Add(AgentAuthPolicy.AccessTokenLifetime);
    }

    /// <summary>
    /// Pulls the "error" string from a failure body. Returns null when the body is not JSON or has
    /// no string "error", and callers then use their own default message.
    /// </summary>
    private static string? TryReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The JsonDocument is disposed on return. The string is read out of it before that
            // happens.
            return ReadString(doc.RootElement, "error");
        }
        catch
        {
            // Parse errors and a non-object root both end here, so an HTML error page gives null
            // instead of an exception.
            return null;
        }
    }
}
