/*
 * Serves the dashboard's browser sign-in flows: the combined login/register page, password login
 * and registration, external provider sign-in through the control plane, pairing this agent with
 * an account, logout and a JSON session probe. Each flow ends by setting the session cookie
 * through the auth service and redirecting, or by re-rendering the Login or Pair view with ViewBag
 * data. Whether the agent still needs pairing is read again at each decision from
 * _heartbeat.IsEnabled and _agentSessions.HasSession, so the outcome depends on the state at that
 * moment. Success and failure notices reach the next page through TempData under "ControlSuccess"
 * and "ControlError".
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// Interactive Razor login (browser), external sign-in, agent pairing and the /api/auth/me session probe.
/// </summary>
[Route("")]
public sealed class DashboardAuthController : Controller
{
    private readonly RuntimeDashboardAuthService _auth;
    private readonly RuntimeDashboardAuthConfig _config;
    private readonly AgentHeartbeatConfig _heartbeat;
    private readonly AgentIdentity _identity;
    /// <summary>
    /// HasSession is what every handler checks to decide whether the agent still needs linking, so
    /// changes to when it turns true affect every redirect below.
    /// </summary>
    private readonly AgentSessionStore _agentSessions;
    /// <summary>
    /// The limiter is shared by login and registration; the key prefix keeps their counters apart
    /// for the same client address.
    /// </summary>
    private readonly RuntimeInMemoryRateLimiter _rateLimiter;
    private readonly RuntimeBundleManifest _bundle;

    public DashboardAuthController(
        RuntimeDashboardAuthService auth,
        RuntimeDashboardAuthConfig config,
        AgentHeartbeatConfig heartbeat,
        AgentIdentity identity,
        AgentSessionStore agentSessions,
        RuntimeInMemoryRateLimiter rateLimiter,
        RuntimeBundleManifest bundle)
    {
        _auth = auth;
        _config = config;
        _heartbeat = heartbeat;
        _identity = identity;
        _agentSessions = agentSessions;
        _rateLimiter = rateLimiter;
        _bundle = bundle;
    }

    [HttpGet("login")]
    public async Task<IActionResult> Login(
        [FromQuery] string returnUrl,
        [FromQuery] bool firstRun,
        [FromQuery] bool paired,
        [FromQuery] string tab,
        CancellationToken ct)
    {
        // With dashboard auth turned off there is nothing to sign into, so the browser goes
        // straight to the (sanitized) return URL.
        if (!_config.Enabled)
            return Redirect(SanitizeReturnUrl(returnUrl));

        var safeReturn = SanitizeReturnUrl(returnUrl);
        var existing = await _auth.GetCurrentUserAsync(HttpContext, ct);
        // An already signed-in user never sees the form; the notice is queued when the query says
        // pairing just happened or the agent already holds a session.
        if (existing != null)
        {
            if (paired || _agentSessions.HasSession)
                TempData["ControlSuccess"] = "Agent linked to control plane. Dashboard is ready.";

            return Redirect(safeReturn);
        }

        // Only a case-insensitive "register" selects the register tab; null or any other value
        // falls back to "login".
        var authTab = string.Equals(tab, "register", StringComparison.OrdinalIgnoreCase) ? "register" : "login";
        await PopulateAuthViewBagAsync(safeReturn, authTab, firstRun, paired, ct);
        return View("~/Views/Dashboard/Login.cshtml");
    }

    /// <summary>
    /// Standalone register URL — redirects to the combined login page with the register tab active.
    /// </summary>
    [HttpGet("register")]
    public Task<IActionResult> Register([FromQuery] string returnUrl, CancellationToken ct)
    {
        // The return URL is sanitized before escaping, so "/runs" becomes
        // "/login?tab=register&returnUrl=%2Fruns" and an external URL becomes "%2F".
        return Task.FromResult<IActionResult>(Redirect(
            "/login?tab=register&returnUrl=" + Uri.EscapeDataString(SanitizeReturnUrl(returnUrl))));
    }

    [HttpPost("auth/register")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RegisterPost(
        [FromForm] string email,
        [FromForm] string password,
        [FromForm] string confirmPassword,
        [FromForm] string displayName,
        [FromForm] string licenseTier,
        [FromForm] string returnUrl,
        CancellationToken ct)
    {
        // The tier is normalized once and reused, so the view redisplay and the auth service both
        // see the same value.
        var normalizedTier = RuntimeRegisterOptions.NormalizeTier(licenseTier);
        // Clients with no known remote address all share the single "unknown" bucket.
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var (limit, window) = RuntimeRateLimitPolicy.AgentPairing;
        if (!_rateLimiter.TryAcquire("dashboard-register:" + ip, limit, window))
        {
            ViewBag.Error = "Too many registration attempts. Please wait and try again.";
            await PopulateRegisterViewBagAsync(returnUrl, ct, email, displayName, normalizedTier);
            return await ReturnAuthViewAsync(returnUrl, "register", ct);
        }

        var (localSession, error, pendingReview, pendingMessage) = await _auth.RegisterAsync(
            email, password, confirmPassword, displayName, normalizedTier, ct);
        // Pending review is checked before the session, so a held registration shows a success
        // notice on the login tab even though no session exists.
        if (pendingReview)
        {
            ViewBag.Success = pendingMessage ?? "Registration submitted — pending approval.";
            ViewBag.AuthTab = "login";
            await PopulateRegisterViewBagAsync(returnUrl, ct, email, displayName, normalizedTier);
            return await ReturnAuthViewAsync(returnUrl, "login", ct);
        }

        // No session and no pending review means failure; a null error still yields a message.
        if (localSession == null)
        {
            var msg = error ?? "Registration failed.";
            ViewBag.Error = msg;

            // Email already has an account → send them to the Sign in tab with email prefilled.
            if (IsAccountExistsMessage(msg))
            {
                ViewBag.AuthTab = "login";
                ViewBag.AccountExists = true;
                ViewBag.Email = email?.Trim() ?? "";
                return await ReturnAuthViewAsync(returnUrl, "login", ct);
            }

            // Other registration failures (bad password, invalid email…) stay on Register form.
            await PopulateRegisterViewBagAsync(returnUrl, ct, email, displayName, normalizedTier);
            return await ReturnAuthViewAsync(returnUrl, "register", ct);
        }

        var effectiveSession = localSession;

        // Link this agent via password login (same as /auth/login).
        if (_heartbeat.IsEnabled && !_agentSessions.HasSession)
        {
            var (cloudSession, cloudError) = await _auth.LoginForDashboardAsync(
                email, password, _identity.AgentId, ct);
            if (cloudSession != null)
                effectiveSession = cloudSession;
            else
                TempData["ControlError"] = "Account created, but cloud monitoring could not be linked: "
                                            + (cloudError ?? "Try again from the dashboard.");
        }

        _auth.SetSessionCookie(HttpContext, effectiveSession.Token, rememberMe: false);
        // Peek reads without marking the entry for removal, so an error queued above this request
        // suppresses the success notice and still survives to the next page.
        if (TempData.Peek("ControlError") == null)
        {
            TempData["ControlSuccess"] = _agentSessions.HasSession
                ? "Account created. Agent linked to the control plane."
                : "Account created.";
        }

        return Redirect(SanitizeReturnUrl(returnUrl));
    }

    [HttpGet("pair")]
    public async Task<IActionResult> Pair([FromQuery] bool fromLogin, CancellationToken ct)
    {
        // Pairing needs both dashboard auth and heartbeat; otherwise the page has no purpose.
        if (!_config.Enabled || !_heartbeat.IsEnabled)
            return Redirect("/");

        // Already paired: a signed-in user goes home, anyone else is sent to log in with the
        // paired flag so Login shows the linked notice.
        if (_agentSessions.HasSession)
        {
            var current = await _auth.GetCurrentUserAsync(HttpContext, ct);
            if (current != null)
                return Redirect("/");

            return Redirect("/login?paired=1");
        }

        var signedInUser = await _auth.GetCurrentUserAsync(HttpContext, ct);
        if (signedInUser != null)
        {
            // The cookie token is preferred; the user's own token is used only when the cookie
            // cannot be read.
            var userToken = _auth.ReadSessionToken(HttpContext) ?? signedInUser.Token;
            var (paired, pairError) = await _auth.PairWithExistingSessionAsync(userToken, _identity.AgentId, ct);
            if (paired != null)
            {
                // The paired session replaces the current cookie so later requests carry it.
                _auth.SetSessionCookie(HttpContext, paired.Token, rememberMe: false);
                TempData["ControlSuccess"] = fromLogin
                    ? "Signed in and linked to the control plane."
                    : "Agent linked to the control plane with your current account.";
                return Redirect("/");
            }

            // A failed pairing attempt does not return early; it falls through and renders the
            // Pair view with this error above the sign-in options.
            ViewBag.Error = pairError ?? "Could not link with the current session. Use an account sign-in below.";
        }

        ViewBag.IsCloud = _config.IsCloud;
        ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
        ViewBag.AgentId = _identity.AgentId;
        ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
        ViewBag.FromLogin = fromLogin;
        ViewBag.SignedInUser = signedInUser;
        // Email falls back to UserId so the view has something to show for accounts without an
        // email.
        ViewBag.Email = signedInUser?.Email ?? signedInUser?.UserId;
        ViewBag.IsCatalogPackage = IsCatalogPackage();
        ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
        ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
        return View("~/Views/Dashboard/Pair.cshtml");
    }

    [HttpPost("auth/login")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> LoginPost(
        [FromForm] string email,
        [FromForm] string password,
        [FromForm] string returnUrl,
        [FromForm] bool rememberMe,
        CancellationToken ct)
    {
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var (limit, window) = RuntimeRateLimitPolicy.AgentPairing;
        if (!_rateLimiter.TryAcquire("dashboard-login:" + ip, limit, window))
        {
            ViewBag.Error = "Too many login attempts. Please wait and try again.";
            ViewBag.Email = email?.Trim();
            return await ReturnAuthViewAsync(returnUrl, "login", ct);
        }

        // An agent id is sent only while heartbeat is on and the agent is unpaired, letting the
        // login itself link the agent.
        string? agentId = _heartbeat.IsEnabled && !_agentSessions.HasSession ? _identity.AgentId : null;
        var (session, error) = await _auth.LoginForDashboardAsync(email, password, agentId, ct);
        if (session == null)
        {
            ViewBag.Error = error ?? "Login failed.";
            ViewBag.Email = email?.Trim();
            return await ReturnAuthViewAsync(returnUrl, "login", ct);
        }

        _auth.SetSessionCookie(HttpContext, session.Token, rememberMe);

        // If the agent is still unpaired after login, the Pair page is next; it can pair with the
        // cookie just set.
        if (_heartbeat.IsEnabled && !_agentSessions.HasSession)
            return Redirect("/pair?fromLogin=1");

        if (_heartbeat.IsEnabled)
            TempData["ControlSuccess"] = "Signed in. Agent linked to the control plane.";

        return Redirect(SanitizeReturnUrl(returnUrl));
    }

    [HttpGet("auth/external/{providerId}")]
    public async Task<IActionResult> StartExternal(
        string providerId,
        [FromQuery] string returnUrl,
        [FromQuery] string mode,
        [FromQuery] string licenseTier,
        CancellationToken ct)
    {
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.ControlPlaneUrl))
            return Redirect("/login");

        // Provider ids are trimmed and lower-cased, so " Google " and "google" start the same
        // challenge.
        providerId = (providerId ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(providerId))
            return Redirect("/login");

        var isPair = string.Equals(mode, "pair", StringComparison.OrdinalIgnoreCase);
        var isRegister = string.Equals(mode, "register", StringComparison.OrdinalIgnoreCase);
        var safeReturn = SanitizeReturnUrl(returnUrl);
        var callbackPath = isPair ? "/auth/external/pair-callback" : "/auth/external/callback";
        // Example: returnUrl "/runs" with mode=register gives
        // "/auth/external/callback?returnUrl=%2Fruns&mode=register"; mode=pair uses the
        // pair-callback path and never adds the register flag.
        var callbackLocal = callbackPath + "?returnUrl=" + Uri.EscapeDataString(safeReturn);
        if (isRegister)
            callbackLocal += "&mode=register";
        // The callback must be absolute because the provider redirects back from another host; it
        // is built from the incoming request's scheme and host.
        var callbackAbsolute = $"{Request.Scheme}://{Request.Host}{callbackLocal}";

        var challengeBase = await _auth.ResolveExternalChallengeBaseUrlAsync(ct);
        // Without a challenge host the flow cannot start, so the user lands back on the login
        // page.
        if (string.IsNullOrWhiteSpace(challengeBase))
            return Redirect("/login");

        var startUrl = $"{challengeBase}/api/auth/external/{Uri.EscapeDataString(providerId)}/challenge" +
                       $"?returnUrl={Uri.EscapeDataString(callbackAbsolute)}&register={(isRegister ? "true" : "false")}";

        // The handoff flag is added only on non-cloud installs when the challenge host differs
        // from the configured control plane URL, compared case-insensitively and ignoring a
        // trailing slash on the latter.
        var studioHandoff = !_config.IsCloud
            && !string.Equals(challengeBase, _config.ControlPlaneUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        if (studioHandoff)
            startUrl += "&studioHandoff=true";
        // Registration asks the challenge to create the cloud account for the chosen tier.
        if (isRegister)
        {
            startUrl += "&licenseTier=" + Uri.EscapeDataString(RuntimeRegisterOptions.NormalizeTier(licenseTier));
            startUrl += "&createCloudAccount=true";
        }
        // Agent identity goes along when pairing, when registering, or whenever the agent is still
        // unpaired, so the returned code can be exchanged for an agent-linked session.
        if (isPair || (_heartbeat.IsEnabled && !_agentSessions.HasSession) || isRegister)
            startUrl += "&clientType=agent&agentId=" + Uri.EscapeDataString(_identity.AgentId);
        if (!string.IsNullOrWhiteSpace(_bundle.PackageId))
            startUrl += "&packageId=" + Uri.EscapeDataString(_bundle.PackageId);
        if (!string.IsNullOrWhiteSpace(_bundle.BindingMode))
            startUrl += "&bindingMode=" + Uri.EscapeDataString(_bundle.BindingMode);

        return Redirect(startUrl);
    }

    [HttpGet("auth/external/callback")]
    public async Task<IActionResult> ExternalCallback(
        [FromQuery] string returnUrl,
        [FromQuery] string code,
        [FromQuery] string error,
        [FromQuery] string mode,
        [FromQuery] string accountExists,
        CancellationToken ct)
    {
        var safeReturn = SanitizeReturnUrl(returnUrl);
        // Only "1" or "true" (any case) count; when the control plane reports an existing account,
        // register mode is cancelled so the user is shown the login tab.
        var sawAccountExists = string.Equals(accountExists, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(accountExists, "true", StringComparison.OrdinalIgnoreCase);
        var isRegister = !sawAccountExists
            && string.Equals(mode, "register", StringComparison.OrdinalIgnoreCase);

        // A provider or control-plane error short-circuits before any code exchange and is shown
        // as given.
        if (!string.IsNullOrWhiteSpace(error))
        {
            ViewBag.Error = error;
            ViewBag.AccountExists = sawAccountExists;
            if (isRegister)
            {
                await PopulateRegisterViewBagAsync(safeReturn, ct);
                return await ReturnAuthViewAsync(safeReturn, "register", ct);
            }

            return await ReturnAuthViewAsync(safeReturn, "login", ct);
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            ViewBag.Error = "Google/Microsoft sign-in did not return a code. "
                            + "If the browser stayed on dalsavik.com or Google, close that tab and try again "
                            + "from this agent dashboard.";
            if (isRegister)
            {
                await PopulateRegisterViewBagAsync(safeReturn, ct);
                return await ReturnAuthViewAsync(safeReturn, "register", ct);
            }

            return await ReturnAuthViewAsync(safeReturn, "login", ct);
        }

        // While the agent is unpaired the code is exchanged together with the agent id; otherwise
        // it is a plain sign-in exchange.
        var pairWithAgent = _heartbeat.IsEnabled && !_agentSessions.HasSession;
        (RuntimeDashboardUserSession? session, string? exchangeError) = pairWithAgent
            ? await _auth.CompleteExternalPairAsync(code, _identity.AgentId, ct)
            : await _auth.CompleteExternalAsync(code, ct: ct);
        if (session == null)
        {
            ViewBag.Error = exchangeError ?? "External sign-in failed.";
            if (isRegister)
            {
                await PopulateRegisterViewBagAsync(safeReturn, ct);
                return await ReturnAuthViewAsync(safeReturn, "register", ct);
            }

            return await ReturnAuthViewAsync(safeReturn, "login", ct);
        }

        _auth.SetSessionCookie(HttpContext, session.Token, rememberMe: false);

        // Same rule as password login: an agent still unpaired after sign-in is sent on to the
        // Pair page.
        if (_heartbeat.IsEnabled && !_agentSessions.HasSession)
            return Redirect("/pair?fromLogin=1");

        if (_heartbeat.IsEnabled)
        {
            // The success wording depends on register mode, which was already cleared when the
            // account existed.
            TempData["ControlSuccess"] = isRegister
                ? "Account created. Agent linked to your Dalsavik Cloud account."
                : "Signed in. Agent linked to the control plane.";
        }

        return Redirect(safeReturn);
    }

    [HttpGet("auth/external/pair-callback")]
    public async Task<IActionResult> ExternalPairCallback(
        [FromQuery] string returnUrl,
        [FromQuery] string code,
        [FromQuery] string error,
        CancellationToken ct)
    {
        var safeReturn = SanitizeReturnUrl(returnUrl);
        // Errors re-render the Pair view rather than Login, filling the same fields as Pair except
        // FromLogin, SignedInUser and Email.
        if (!string.IsNullOrWhiteSpace(error))
        {
            ViewBag.Error = error;
            ViewBag.IsCloud = _config.IsCloud;
            ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
            ViewBag.AgentId = _identity.AgentId;
            ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
            ViewBag.IsCatalogPackage = IsCatalogPackage();
            ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
            ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
            return View("~/Views/Dashboard/Pair.cshtml");
        }

        // A missing code is passed as an empty string and left for the exchange to reject.
        var (session, exchangeError) = await _auth.CompleteExternalPairAsync(code ?? "", _identity.AgentId, ct);
        // Any exchange error counts as failure even if a session object also came back.
        if (exchangeError != null || session == null)
        {
            ViewBag.Error = exchangeError ?? "External pairing failed.";
            ViewBag.IsCloud = _config.IsCloud;
            ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
            ViewBag.AgentId = _identity.AgentId;
            ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
            ViewBag.IsCatalogPackage = IsCatalogPackage();
            ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
            ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
            return View("~/Views/Dashboard/Pair.cshtml");
        }

        _auth.SetSessionCookie(HttpContext, session.Token, rememberMe: false);
        TempData["ControlSuccess"] = "Agent linked to control plane. Dashboard is ready.";
        return Redirect("/");
    }

    [HttpPost("auth/logout")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout(CancellationToken ct)
    {
        // The auth service clears the session before the redirect back to the login page.
        await _auth.LogoutAsync(HttpContext, ct);
        return RedirectToAction(nameof(Login));
    }

    /// <summary>SPA session probe (used when RuntimeDashboard UI calls /api/auth/me).</summary>
    [HttpGet("api/auth/me")]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // A 200 with authRequired=false lets the SPA tell "auth off" apart from the 401 for a
        // signed-out user.
        if (!_config.Enabled)
            return Ok(new { authRequired = false, authenticated = false });

        var user = await _auth.GetCurrentUserAsync(HttpContext, ct);
        if (user == null)
            return Unauthorized(new { error = "Not authenticated." });

        // Anonymous members keep their source names (UserId, DisplayName, Email); Role is sent as
        // its string form.
        return Ok(new
        {
            authRequired = true,
            authenticated = true,
            user.UserId,
            user.DisplayName,
            user.Email,
            role = user.Role.ToString(),
            isCloud = _config.IsCloud,
        });
    }

    private static string SanitizeReturnUrl(string returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
            return "/";

        if (!returnUrl.StartsWith('/')
            || returnUrl.StartsWith("//", StringComparison.Ordinal)
            || returnUrl.StartsWith("/\\", StringComparison.Ordinal))
            return "/";

        return returnUrl;
    }

    /// <summary>
    /// Case-insensitive substring test on the service's error text; null or blank is never treated
    /// as an existing account.
    /// </summary>
    private static bool IsAccountExistsMessage(string? error) =>
        !string.IsNullOrWhiteSpace(error)
        && (error.Contains("already exists", StringComparison.OrdinalIgnoreCase)
            || error.Contains("use sign in", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fills every field the Login view reads; register fields are added only for the register tab,
    /// with no prefilled email or name.
    /// </summary>
    private async Task PopulateAuthViewBagAsync(
        string safeReturn,
        string authTab,
        bool firstRun,
        bool paired,
        CancellationToken ct)
    {
        ViewBag.AuthTab = authTab;
        ViewBag.ReturnUrl = safeReturn;
        ViewBag.IsCloud = _config.IsCloud;
        ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
        ViewBag.NeedsPairing = _heartbeat.IsEnabled && !_agentSessions.HasSession;
        ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
        ViewBag.FirstRun = firstRun;
        ViewBag.PairSuccess = paired;
        ViewBag.IsCatalogPackage = IsCatalogPackage();
        ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
        ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
        if (authTab == "register")
            await PopulateRegisterViewBagAsync(safeReturn, ct);
    }

    /// <summary>
    /// True when the bundle has any package id, or when its binding mode is "catalogClaimable" (any
    /// case).
    /// </summary>
    private bool IsCatalogPackage() =>
        !string.IsNullOrWhiteSpace(_bundle.PackageId)
        || string.Equals(_bundle.BindingMode, "catalogClaimable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-render the Login view with the chosen tab applied. Used by POST handlers
    /// (login / register) so a validation failure or successful submission shows the
    /// combined split view with the right tab active.
    /// </summary>
    private async Task<IActionResult> ReturnAuthViewAsync(
        string returnUrl,
        string authTab,
        CancellationToken ct)
    {
        // The tab is always overwritten, but the other fields use ??= so values already set by a
        // handler or PopulateRegisterViewBagAsync are kept.
        ViewBag.AuthTab = authTab;
        ViewBag.ReturnUrl ??= SanitizeReturnUrl(returnUrl);
        ViewBag.IsCloud ??= _config.IsCloud;
        ViewBag.ControlPlaneUrl ??= _config.ControlPlaneUrl ?? "";
        ViewBag.NeedsPairing ??= _heartbeat.IsEnabled && !_agentSessions.HasSession;
        ViewBag.ExternalProviders ??= await _auth.GetExternalProvidersAsync(ct);
        ViewBag.IsCatalogPackage ??= IsCatalogPackage();
        ViewBag.AccountRecoveryUrl ??= RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
        ViewBag.ForgotPasswordUrl ??= RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
        if (authTab == "register")
            await PopulateRegisterViewBagAsync(returnUrl, ct, ViewBag.Email as string, ViewBag.DisplayName as string, ViewBag.LicenseTier as string);
        return View("~/Views/Dashboard/Login.cshtml");
    }

    /// <summary>
    /// Unlike ReturnAuthViewAsync this overwrites every field it touches, so prefilled values
    /// passed as null clear what was set before.
    /// </summary>
    private async Task PopulateRegisterViewBagAsync(
        string returnUrl,
        CancellationToken ct,
        string? email = null,
        string? displayName = null,
        string? licenseTier = null)
    {
        ViewBag.ReturnUrl = SanitizeReturnUrl(returnUrl);
        ViewBag.IsCloud = _config.IsCloud;
        ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
        ViewBag.NeedsPairing = _heartbeat.IsEnabled && !_agentSessions.HasSession;
        ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
        // Normalizing here means a null or unrecognized tier still gives the register form a tier
        // value.
        ViewBag.LicenseTier = Dalsavik.Runtime.Security.RuntimeRegisterOptions.NormalizeTier(licenseTier);
        ViewBag.Email = email;
        ViewBag.DisplayName = displayName;
        ViewBag.IsCatalogPackage = IsCatalogPackage();
        ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
        ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
    }

    /// <summary>
    /// Returns the default only when the field is absent or has no values. Otherwise any value
    /// equal to "true" or "on" (any case) gives true, so a checkbox sending "true" plus a hidden
    /// "false" reads as true; other values give false.
    /// </summary>
    private bool ParseFormBool(string name, bool defaultValue)
    {
        if (!Request.Form.TryGetValue(name, out var raw) || raw.Count == 0)
            return defaultValue;

        foreach (var value in raw)
        {
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
