/*
 * Serves the api/cloud endpoints. They report whether a remote cloud control plane is configured
 * and reachable, list external sign-in providers, and relay registration, login, session checks
 * and instance provisioning to that control plane. Base URLs come from CloudUrlResolver reading
 * IConfiguration. Login, verify-session and provision-instance all go through ForwardToCloudAsync,
 * which picks a base URL with ResolveCloudUrl, runs the full target through
 * IsTrustedControlPlaneRequest, and relays the upstream status code and JSON body. Upstream
 * timeouts become 504, and connection errors or non-JSON bodies become 502. Redeeming external
 * sign-in codes is handed to CloudExportClient.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Cloud.Services.Auth;
using System.Net.Http.Json;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/cloud")]
public class CloudController : ControllerBase
{
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudExportClient _exportClient;
    private readonly ExternalAuthProviderCatalog _externalAuth;
    private readonly ILogger<CloudController> _logger;

    public CloudController(
        IConfiguration config,
        IHttpClientFactory httpFactory,
        CloudExportClient exportClient,
        ExternalAuthProviderCatalog externalAuth,
        ILogger<CloudController> logger)
    {
        _config       = config;
        _httpFactory  = httpFactory;
        _exportClient = exportClient;
        _externalAuth = externalAuth;
        _logger       = logger;
    }

    /// <summary>GET /api/cloud/status — check whether cloud is configured and reachable.</summary>
    [HttpGet("status")]
    public async Task<IActionResult> Status(CancellationToken ct)
    {
        var controlPlaneUrl = CloudUrlResolver.ResolveControlPlaneUrl(_config);
        var monitoringUrl   = CloudUrlResolver.ResolveMonitoringUrl(_config);
        // Configured means only that a control-plane URL resolved. Reachability is probed
        // separately below.
        var configured      = !string.IsNullOrWhiteSpace(controlPlaneUrl);

        bool reachable = false;
        string? reachError = null;

        if (configured)
        {
            try
            {
                // Linking to the request token means the probe stops after 2 seconds or when the
                // caller aborts, whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));

                var client = _httpFactory.CreateClient("dalsavik-cloud-auth");
                // The null-forgiving operator holds because this block runs only when configured
                // is true. Trailing slashes are trimmed so the path is joined with a single slash.
                using var probe = await client.GetAsync(controlPlaneUrl!.TrimEnd('/') + "/api/auth/license-tiers", timeout.Token);
                reachable = probe.IsSuccessStatusCode;
                // A non-success reply is reported as its numeric code, for example a 503 reply
                // gives "HTTP 503".
                if (!reachable)
                    reachError = $"HTTP {(int)probe.StatusCode}";
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including the 2-second timeout and a caller
                // abort. Each one is reported as an error string rather than a failed request.
                reachError = ex.Message;
            }
        }

        // Connected needs both a configured URL and a successful probe. If monitoringUrl is null,
        // C# string concatenation treats it as empty, so the login links become bare relative
        // paths such as "/app/".
        return Ok(new
        {
            connected = configured && reachable,
            configured,
            reachable,
            error = reachError,
            useOA132Api = false,
            cloudUrl = monitoringUrl,
            controlPlaneUrl,
            controlPlaneLogin = monitoringUrl + "/app/",
            cloudLogin = monitoringUrl + "/app/",
            accountProfileUrl = monitoringUrl + "/account/profile",
            capabilities = new
            {
                supportsLogin = true,
                supportsRegister = true,
                supportsExternalAuth = true,
                supportsSessionVerify = true,
            },
        });
    }

    /// <summary>GET /api/cloud/health — API config + cloud TCP/HTTP reachability.</summary>
    [HttpGet("health")]
    public async Task<IActionResult> Health(CancellationToken ct)
    {
        // Passing null skips any override, so this uses the configured control-plane URL, falling
        // back to the monitoring URL. The result is null only when neither is set.
        var cloudUrl = ResolveCloudUrl(null);
        if (cloudUrl == null)
            return Ok(new
            {
                connected = false,
                cloudUrl = (string?)null,
                error = "Cloud is not configured. Set Cloud:ControlPlaneUrl in appsettings.Development.json (e.g. http://localhost:5213).",
            });

        var client = _httpFactory.CreateClient("CloudProxy");
        // Timeout is set on the client instance from the named factory. Here it bounds the whole
        // probe to 15 seconds.
        client.Timeout = TimeSpan.FromSeconds(15);

        try
        {
            // The probe reports its result in its return value rather than by throwing. The
            // reachable, status-code and error fields come from it, and its CloudUrl is used when
            // it supplies one.
            var probe = await CloudConnectionHelper.ProbeReachabilityAsync(client, cloudUrl, ct);
            if (!probe.Reachable)
                _logger.LogDebug("[Cloud] Health check unreachable for {CloudUrl}: {Error}", cloudUrl, probe.Error);

            return Ok(new
            {
                connected = probe.Reachable,
                cloudUrl = probe.CloudUrl ?? cloudUrl,
                statusCode = probe.StatusCode,
                error = probe.Error,
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Cloud] Health check failed for {CloudUrl}.", cloudUrl);
            return Ok(new
            {
                connected = false,
                cloudUrl,
                error = CloudConnectionHelper.DescribeConnectionFailure(ex, cloudUrl),
            });
        }
    }

    /// <summary>
    /// GET /api/cloud/auth-providers — external sign-in options for the control plane login UI.
    /// Proxies the cloud catalog when reachable; falls back to locally configured providers.
    /// </summary>
    [HttpGet("auth-providers")]
    public async Task<IActionResult> GetAuthProviders(CancellationToken ct)
    {
        var cloudUrl = CloudUrlResolver.ResolveAuthBaseUrl(_config);

        if (!string.IsNullOrWhiteSpace(cloudUrl))
        {
            var client = _httpFactory.CreateClient("CloudProxy");
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The budget is short (1.5 seconds) because a failure here only switches to the
                // locally configured provider list.
                timeout.CancelAfter(TimeSpan.FromSeconds(1.5));

                using var response = await client.GetAsync(
                    $"{cloudUrl}/api/auth/providers",
                    timeout.Token);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync(timeout.Token);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    // The cloud reply is passed through as raw JSON only when it is a non-empty
                    // array. An empty array, an object or any other shape falls through to the
                    // local list.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                        && doc.RootElement.GetArrayLength() > 0)
                    {
                        return Content(json, "application/json");
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure from JsonDocument.Parse, a timeout or a connection error is
                // logged at debug level and ends in the same local fallback.
                _logger.LogDebug(ex, "[Cloud] Could not load auth providers from {CloudUrl}.", cloudUrl);
            }
        }

        // Enabled is always true because GetEnabledProviders is the source. Each entry exposes
        // only id, label and challengePath.
        var local = _externalAuth.GetEnabledProviders()
            .Select(p => new
            {
                id = p.Id,
                label = p.Label,
                challengePath = p.ChallengePath,
                enabled = true,
            })
            .ToList();

        return Ok(local);
    }

    /// <summary>POST /api/cloud/register — proxy self-service registration to cloud (bypasses CORS).</summary>
    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] CloudRegisterProxyRequest request)
    {
        // Unlike the other forwarding endpoints, this reads Cloud:ControlPlaneUrl straight from
        // configuration. No override is taken and IsTrustedControlPlaneRequest is not called.
        var cloudUrl = _config["Cloud:ControlPlaneUrl"]?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return BadRequest(new { error = "Cloud control plane is not configured." });

        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
            return BadRequest(new { error = "Email and Password are required." });

        var client = _httpFactory.CreateClient("CloudProxy");
        // 30 seconds here matches the timeout used in ForwardToCloudAsync.
        client.Timeout = TimeSpan.FromSeconds(30);

        // The whole request object is serialized with default options, so property names keep
        // their C# casing, and the optional DisplayName, ConfirmPassword and LicenseTier go along
        // too.
        using var msg = new HttpRequestMessage(HttpMethod.Post, $"{cloudUrl}/api/auth/register")
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(request),
                System.Text.Encoding.UTF8,
                "application/json"),
        };

        try
        {
            using var response = await client.SendAsync(msg);
            var body = await response.Content.ReadAsStringAsync();
            // The upstream status code is kept. An empty or non-JSON body makes Deserialize throw
            // JsonException, which becomes a 502 below.
            return StatusCode((int)response.StatusCode, System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(body));
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogDebug(ex, "[Cloud] Registration timed out for {CloudUrl}.", cloudUrl);
            return StatusCode(StatusCodes.Status504GatewayTimeout, new { error = "Cloud registration timed out." });
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "[Cloud] Registration request failed for {CloudUrl}.", cloudUrl);
            return StatusCode(StatusCodes.Status502BadGateway, new
            {
                error = CloudConnectionHelper.DescribeConnectionFailure(ex, cloudUrl),
            });
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogWarning(ex, "[Cloud] Registration returned non-JSON response from {CloudUrl}.", cloudUrl);
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "Cloud returned non-JSON response." });
        }
    }

    /// <summary>POST /api/cloud/login — authenticate with a cloud account via the Control Plane.</summary>
    [HttpPost("login")]
    public Task<IActionResult> Login([FromBody] CloudLoginForwardRequest request)
    {
        // Email wins over UserId whenever Email is not null. For example, Email null and UserId "
        // bob " gives "bob". An Email of "" hides UserId and fails the check below.
        var loginId = (request.Email ?? request.UserId)?.Trim();
        if (string.IsNullOrWhiteSpace(loginId) || string.IsNullOrWhiteSpace(request.Password))
            return Task.FromResult<IActionResult>(BadRequest(new { error = "Email and Password are required." }));

        return ForwardToCloudAsync(request.CloudUrl, HttpMethod.Post, "/api/auth/login", new
        {
            email = loginId,
            password = request.Password,
        });
    }

    /// <summary>POST /api/cloud/verify-session — validate stored bearer token with cloud control plane.</summary>
    [HttpPost("verify-session")]
    public Task<IActionResult> VerifySession([FromBody] CloudSessionForwardRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Token))
            return Task.FromResult<IActionResult>(BadRequest(new { error = "token is required." }));

        // Verification is a GET to /api/auth/me that carries only the token as a bearer header.
        // The null body is never sent.
        return ForwardToCloudAsync(
            request.CloudUrl,
            HttpMethod.Get,
            "/api/auth/me",
            null,
            bearerToken: request.Token);
    }

    /// <summary>POST /api/cloud/provision-instance — create a cloud instance from the control plane tenant UI.</summary>
    [HttpPost("provision-instance")]
    public Task<IActionResult> ProvisionInstance([FromBody] CloudProvisionInstanceRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Token))
            return Task.FromResult<IActionResult>(BadRequest(new { error = "token is required." }));
        if (string.IsNullOrWhiteSpace(request.DisplayName))
            return Task.FromResult<IActionResult>(BadRequest(new { error = "displayName is required." }));

        // DisplayName is trimmed and WorkflowId may be null. autoProvision and startInstance are
        // always sent as true.
        return ForwardToCloudAsync(
            request.CloudUrl,
            HttpMethod.Post,
            "/api/instances",
            new
            {
                displayName = request.DisplayName.Trim(),
                workflowId = request.WorkflowId,
                autoProvision = true,
                startInstance = true,
            },
            bearerToken: request.Token);
    }

    /// <summary>POST /api/cloud/external/complete — redeem code from OAuth/OIDC browser callback.</summary>
    [HttpPost("external/complete")]
    public async Task<IActionResult> ExternalComplete([FromBody] CloudExternalCompleteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Code))
            return BadRequest(new { error = "code is required." });

        // The redeem call returns a session or an error message. This code treats a non-null error
        // as failure and otherwise dereferences the session.
        var (session, error) = await _exportClient.RedeemExternalCodeAsync(
            request.CloudUrl, request.Code, default);

        if (error != null)
            return BadRequest(new { error });

        return Ok(new
        {
            token = session!.Token,
            userId = session.UserId,
            cloudUrl = session.CloudUrl,
        });
    }

    /// <summary>
    /// This is the shared relay for login, verify-session and provision-instance. It returns 400
    /// before any network call when no base URL resolves or the full target fails the allow check.
    /// </summary>
    private async Task<IActionResult> ForwardToCloudAsync(
        string? cloudUrlOverride,
        HttpMethod method,
        string path,
        object? body,
        string? bearerToken = null)
    {
        var cloudUrl = ResolveCloudUrl(cloudUrlOverride);
        if (cloudUrl == null)
            return BadRequest(new { error = "Cloud control plane is not configured." });

        // The base URL has no trailing slash and each path starts with "/", so the two join
        // directly.
        var targetUrl = $"{cloudUrl}{path}";
        // The check runs on the full target as well as inside ResolveCloudUrl, so a configured
        // fallback URL is checked too.
        if (!CloudUrlResolver.IsTrustedControlPlaneRequest(_config, targetUrl))
            return BadRequest(new { error = "Cloud URL is not allowed." });

        var client = _httpFactory.CreateClient("CloudProxy");
        client.Timeout = TimeSpan.FromSeconds(30);

        using var msg = new HttpRequestMessage(method, targetUrl);

        try
        {
            // A body is attached only for non-GET methods.
            if (body != null && method != HttpMethod.Get)
                msg.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            if (!string.IsNullOrWhiteSpace(bearerToken))
                msg.Headers.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");

            using var response = await client.SendAsync(msg);
            var content = await response.Content.ReadAsStringAsync();

            if (string.IsNullOrWhiteSpace(content))
                return StatusCode((int)response.StatusCode);

            try
            {
                return StatusCode((int)response.StatusCode, System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(content));
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "[Cloud] Forward non-JSON from {Url}: HTTP {Status}.", targetUrl, (int)response.StatusCode);
                // Non-JSON replies become 502, and the upstream status is kept in the status field
                // for diagnosis.
                return StatusCode(StatusCodes.Status502BadGateway, new
                {
                    error = "Cloud returned a non-JSON response.",
                    status = (int)response.StatusCode,
                });
            }
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogDebug(ex, "[Cloud] Forward request timed out for {Url}.", targetUrl);
            return StatusCode(StatusCodes.Status504GatewayTimeout, new { error = "Cloud request timed out." });
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "[Cloud] Forward request failed for {Url}.", targetUrl);
            return StatusCode(StatusCodes.Status502BadGateway, new
            {
                error = CloudConnectionHelper.DescribeConnectionFailure(ex, cloudUrl!),
            });
        }
    }

    /// <summary>
    /// Returns the override, trimmed of whitespace and trailing slashes, when it passes
    /// IsTrustedControlPlaneRequest with or without a trailing slash. For example, " X/ " becomes
    /// "X". A failing override is ignored, not rejected, and the configured control plane and then
    /// the monitoring URL are used instead.
    /// </summary>
    private string? ResolveCloudUrl(string? overrideUrl)
    {
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            var normalized = overrideUrl.Trim().TrimEnd('/');
            if (CloudUrlResolver.IsTrustedControlPlaneRequest(_config, normalized)
                || CloudUrlResolver.IsTrustedControlPlaneRequest(_config, normalized + "/"))
                return normalized;
        }

        return CloudUrlResolver.ResolveControlPlaneUrl(_config)
            ?? CloudUrlResolver.ResolveMonitoringUrl(_config);
    }
}

/// <summary>
/// Describes a generic proxied request: a target Url that defaults to empty, plus an optional
/// method, body and headers.
/// </summary>
public sealed class CloudProxyRequest
{
    public string Url { get; set; } = "";
    public string? Method { get; set; }
    public object? Body { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}

/// <summary>
/// Bound from the register body and forwarded whole to the cloud. Email and Password default to
/// empty strings, so the whitespace check in Register catches a missing value.
/// </summary>
public sealed class CloudRegisterProxyRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? ConfirmPassword { get; set; }
    public string? LicenseTier { get; set; }
}

/// <summary>
/// Either Email or UserId serves as the login id. CloudUrl is an optional override for
/// ResolveCloudUrl.
/// </summary>
public sealed class CloudLoginForwardRequest
{
    public string? Email { get; set; }
    public string? UserId { get; set; }
    public string? Password { get; set; }
    public string? CloudUrl { get; set; }
}

/// <summary>
/// Token is sent as the bearer credential. CloudUrl is an optional override for ResolveCloudUrl.
/// </summary>
public sealed class CloudSessionForwardRequest
{
    public string? Token { get; set; }
    public string? CloudUrl { get; set; }
}

/// <summary>
/// Token and DisplayName are required by ProvisionInstance. WorkflowId and CloudUrl are optional.
/// </summary>
public sealed class CloudProvisionInstanceRequest
{
    public string? Token { get; set; }
    public string? DisplayName { get; set; }
    public int? WorkflowId { get; set; }
    public string? CloudUrl { get; set; }
}

/// <summary>
/// Code comes from the browser sign-in callback. CloudUrl is passed on unchanged to
/// RedeemExternalCodeAsync.
/// </summary>
public sealed class CloudExternalCompleteRequest
{
    public string? Code { get; set; }
    public string? CloudUrl { get; set; }
}
