/*
 * Serves the agent's pairing endpoints. Two antiforgery-protected form posts link this agent to
 * the control plane, one with email and password and one with the browser's existing session
 * cookie. A JSON API links with a user id and password, a read reports pairing status, and two
 * actions unlink. Each pairing entry point first requires both dashboard auth and heartbeat
 * monitoring to be enabled, then takes a slot from a shared per-IP rate limit before calling the
 * auth service. Form failures redraw the Pair view from ViewBag values, and form successes set a
 * session cookie and redirect to the root with a TempData message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// @note Agent local pairing UI + bootstrap pair API for the control plane.
/// </summary>
[ApiController]
[Route("")]
public sealed class AgentPairingController : Controller
{
    private readonly RuntimeDashboardAuthService _auth;
    private readonly RuntimeDashboardAuthConfig _config;
    private readonly AgentHeartbeatConfig _heartbeat;
    private readonly AgentIdentity _identity;
    /// <summary>
    /// Holds this agent's pairing record. The status read and the already-linked check read it, and
    /// both unlink actions clear it.
    /// </summary>
    private readonly AgentSessionStore _agentSessions;
    private readonly RuntimeInMemoryRateLimiter _rateLimiter;
    private readonly RuntimeBundleManifest _bundle;

    public AgentPairingController(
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

    /// <summary>
    /// @note Signs in on the control plane and links this agent tools to the account.
    /// </summary>
    [HttpPost("auth/pair")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PairPost(
        [FromForm] string email,
        [FromForm] string password,
        CancellationToken ct)
    {
        // Refuses with 400 when either setting is off. This happens before the rate limit, so a
        // refused request consumes no permit.
        if (!_config.Enabled || !_heartbeat.IsEnabled)
        {
            return BadRequest(new { Error = "Agent pairing is not configured." });
        }

        // Runs before any credential check, so repeated wrong passwords from one IP count against
        // the limit. A non-null result is the ready-made 429 response and is returned as is.
        var limited = CheckPairingRateLimit();
        if (limited is not null)
        {
            return limited;
        }

        // A null session means failure; the error text, when the service gives one, is shown to
        // the user.
        var (session, error) = await _auth.PairAgentAsync(
            email,
            password,
            _identity.AgentId,
            ct);

        if (session is null)
        {
            // Refills every value the Pair view reads so the form redraws with the error and the
            // trimmed email. The password is not sent back.
            ViewBag.Error = error ?? "Pairing failed.";
            ViewBag.Email = email?.Trim();
            ViewBag.IsCloud = _config.IsCloud;
            ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
            ViewBag.AgentId = _identity.AgentId;
            ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
            ViewBag.SignedInUser = await _auth.GetCurrentUserAsync(HttpContext, ct);
            ViewBag.IsCatalogPackage = IsCatalogPackage();
            ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
            ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
            return View("~/Views/Dashboard/Pair.cshtml");
        }

        // The cookie is issued without remember-me, so the browser gets the new session token only
        // for a non-persistent sign-in.
        _auth.SetSessionCookie(HttpContext, session.Token, rememberMe: false);
        TempData["ControlSuccess"] = "Agent linked to control plane. Dashboard is ready.";
        return Redirect("/");
    }

    /// <summary>
    /// @note Links this agent using the browser session cookie (Studio sign-in / already logged in).
    /// </summary>
    [HttpPost("auth/pair-session")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PairWithSession(CancellationToken ct)
    {
        if (!_config.Enabled || !_heartbeat.IsEnabled)
        {
            return BadRequest(new { Error = "Agent pairing is not configured." });
        }

        var limited = CheckPairingRateLimit();
        if (limited is not null)
        {
            return limited;
        }

        // If the store already holds a session for this same agent id (ordinal comparison), no new
        // pairing is made. When the stored token is non-blank, it is copied into the browser
        // cookie so the browser signs in with the agent's existing session.
        if (_agentSessions.HasSession
            && string.Equals(_agentSessions.Current?.AgentId, _identity.AgentId, StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(_agentSessions.Token))
            {
                _auth.SetSessionCookie(HttpContext, _agentSessions.Token!, rememberMe: false);
            }

            TempData["ControlSuccess"] = "Agent is already linked to the control plane.";
            return Redirect("/");
        }

        // A missing cookie is passed on as an empty string. The auth service then decides the
        // outcome and supplies the error for the view.
        var token = _auth.ReadSessionToken(HttpContext);
        var (session, error) = await _auth.PairWithExistingSessionAsync(
            token ?? "",
            _identity.AgentId,
            ct);

        if (session is null)
        {
            ViewBag.Error = error ?? "Pairing failed.";
            ViewBag.IsCloud = _config.IsCloud;
            ViewBag.ControlPlaneUrl = _config.ControlPlaneUrl ?? "";
            ViewBag.AgentId = _identity.AgentId;
            ViewBag.ExternalProviders = await _auth.GetExternalProvidersAsync(ct);
            ViewBag.SignedInUser = await _auth.GetCurrentUserAsync(HttpContext, ct);
            // The form is prefilled from the signed-in user, using the email and falling back to
            // the user id when the email is null.
            ViewBag.Email = (ViewBag.SignedInUser as RuntimeDashboardUserSession)?.Email ??
                            (ViewBag.SignedInUser as RuntimeDashboardUserSession)?.UserId;
            ViewBag.IsCatalogPackage = IsCatalogPackage();
            ViewBag.AccountRecoveryUrl = RuntimeAccountRecovery.ResolveCloudAppUrl(_config);
            ViewBag.ForgotPasswordUrl = RuntimeAccountRecovery.ResolveForgotPasswordUrl(_config);
            return View("~/Views/Dashboard/Pair.cshtml");
        }

        _auth.SetSessionCookie(HttpContext, session.Token, rememberMe: false);
        TempData["ControlSuccess"] = "Agent linked to control plane with your current account.";
        return Redirect("/");
    }

    /// <summary>
    /// @note Authenticates against the hosted control plane (same account as Studio) without a browser form.
    /// </summary>
    [HttpPost("api/agent/pair")]
    public async Task<IActionResult> PairApi(
        [FromBody] AgentPairRequest req,
        CancellationToken ct)
    {
        if (!_config.Enabled || !_heartbeat.IsEnabled)
        {
            return BadRequest(new { Error = "Agent pairing is not configured." });
        }

        var limited = CheckPairingRateLimit();
        if (limited is not null)
        {
            return limited;
        }

        // Checked after the rate limit, so malformed requests also use up a permit.
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(req.UserId) || string.IsNullOrWhiteSpace(req.Password))
        {
            return BadRequest(new { Error = "UserId and Password are required." });
        }

        var (session, error) = await _auth.PairAgentAsync(
            req.UserId,
            req.Password,
            _identity.AgentId,
            ct);

        if (session is null)
        {
            // A failed sign-in maps to 401 with the service's error or a generic message.
            return Unauthorized(new { Error = error ?? "Pairing failed." });
        }

        // The body confirms the pairing and carries the role as a string, but not the session
        // token.
        return Ok(new
        {
            IsPaired = true,
            session.UserId,
            session.DisplayName,
            Role = session.Role.ToString(),
            AgentId = _identity.AgentId
        });
    }

    [HttpGet("api/agent/pair/status")]
    public IActionResult PairStatus()
    {
        // Has no enabled check and no rate limit. When unpaired, the record fields are null and
        // AgentId falls back to this agent's own identity.
        var record = _agentSessions.Current;
        return Ok(new
        {
            IsPaired = _agentSessions.HasSession,
            record?.UserId,
            record?.DisplayName,
            record?.Role,
            AgentId = record?.AgentId ?? _identity.AgentId,
            record?.PairedAt,
            MonitoringEnabled = _heartbeat.IsEnabled
        });
    }

    /// <summary>
    /// @note Local agent admin: clearing the pairing snapshot stops heartbeats (agent offline in Studio).
    /// </summary>
    [HttpPost("auth/unpair")]
    [ValidateAntiForgeryToken]
    public IActionResult Unpair()
    {
        // Only the heartbeat setting is checked here, so unlinking works even when dashboard auth
        // is disabled.
        if (!_heartbeat.IsEnabled)
        {
            TempData["ControlError"] = "Monitoring is not configured on this agent.";
            return Redirect("/");
        }

        // An empty store is reported as already unlinked instead of being cleared again.
        if (!_agentSessions.HasSession)
        {
            TempData["ControlSuccess"] = "Monitoring was already unlinked.";
            return Redirect("/");
        }

        _agentSessions.Clear();
        TempData["ControlSuccess"] =
            "Monitoring unlinked. This agent will no longer appear online in Studio until you link it again.";
        return Redirect("/");
    }

    /// <summary>
    /// @note Local agent-only admin API for unlinking.
    /// </summary>
    [HttpPost("api/agent/unpair")]
    public IActionResult UnpairApi()
    {
        if (!_heartbeat.IsEnabled)
        {
            return BadRequest(new { Error = "Monitoring is not configured." });
        }

        var remoteIp = HttpContext.Connection.RemoteIpAddress;
        // A null remote address is treated as not local and refused with 403, as is any
        // non-loopback address.
        if (remoteIp is null || !System.Net.IPAddress.IsLoopback(remoteIp))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { Error = "Unlinking is only available locally on this agent." });
        }

        // Read before Clear so the response can report whether a pairing existed. The call
        // succeeds either way.
        var wasPaired = _agentSessions.HasSession;
        _agentSessions.Clear();
        return Ok(new { IsUnpaired = true, WasPaired = wasPaired, AgentId = _identity.AgentId });
    }

    private IActionResult? CheckPairingRateLimit()
    {
        // All three pairing actions share one key per client IP, so attempts across the form,
        // session and API routes count together. Requests with no remote address all share the
        // "unknown" bucket.
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // The permit count and window come from the AgentPairing policy, not from this controller.
        var (permit, window) = RuntimeRateLimitPolicy.AgentPairing;
        if (_rateLimiter.TryAcquire($"agent-pair:{ip}", permit, window))
        {
            return null;
        }

        return StatusCode(StatusCodes.Status429TooManyRequests, new
        {
            Error = "Too many pairing attempts. Please wait and try again."
        });
    }

    /// <summary>
    /// Counts as a catalog package when the bundle has a non-blank package id or its binding mode
    /// is "catalogClaimable" in any letter case. The result only feeds the Pair view.
    /// </summary>
    private bool IsCatalogPackage()
        => !string.IsNullOrWhiteSpace(_bundle.PackageId)
            || string.Equals(_bundle.BindingMode, "catalogClaimable", StringComparison.OrdinalIgnoreCase);
}
