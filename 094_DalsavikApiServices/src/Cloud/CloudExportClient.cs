/*
 * Talks to the cloud control plane through the named "CloudProxy" HTTP client.
 * RedeemExternalCodeAsync exchanges a sign-in code for a bearer token and user id.
 * ProvisionRuntimeInstanceAsync uses that token to create a runtime instance and get its agent API
 * key and instance id, and UploadExportedWorkflowGraphAsync then sends a workflow graph to that
 * instance. Each call first picks its base URL through ResolveCloudUrl. HTTP error statuses and
 * malformed JSON come back as user-facing error strings, and ReadError lifts the server's own
 * "error" message when the body has one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>
/// Single on-prem Studio export path: login → ProvisionRuntimeInstanceAsync → UploadExportedWorkflowGraphAsync.
/// </summary>
public sealed class CloudExportClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<CloudExportClient> _log;

    public CloudExportClient(IHttpClientFactory httpFactory, IConfiguration config, ILogger<CloudExportClient> log)
    {
        _httpFactory = httpFactory;
        _config = config;
        _log = log;
    }

    public string ResolveCloudUrl(string? overrideUrl)
    {
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            var trimmed = overrideUrl.Trim().TrimEnd('/');
            if (CloudUrlResolver.IsTrustedControlPlaneRequest(_config, trimmed) ||
                CloudUrlResolver.IsTrustedControlPlaneRequest(_config, trimmed + "/"))
                return trimmed;
        }

        return CloudUrlResolver.ResolveControlPlaneUrl(_config)
            ?? CloudUrlResolver.ResolveMonitoringUrl(_config);
    }

    public async Task<(CloudSessionResult? Session, string? Error)> RedeemExternalCodeAsync(
        string? cloudUrlOverride,
        string code,
        CancellationToken ct = default)
    {
        // A blank code is rejected before any network call is made.
        if (string.IsNullOrWhiteSpace(code))
            return (null, "Sign-in code is required.");

        var cloudUrl = ResolveCloudUrl(cloudUrlOverride);
        var client = _httpFactory.CreateClient("CloudProxy");
        // The timeout is set on each created client: 30 seconds here and in provisioning, 60
        // seconds for the graph upload.
        client.Timeout = TimeSpan.FromSeconds(30);

        using var response = await client.PostAsJsonAsync(
            $"{cloudUrl}/api/auth/external/complete",
            new { code },
            ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        // The body is read before the status check so that a failure can still return the server's
        // "error" text, with a generic message when there is none.
        if (!response.IsSuccessStatusCode)
            return (null, ReadError(body) ?? "Cloud sign-in failed.");

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Studio OAuth uses the cloud SPA callback (studioHandoff) — server code exchange is web-only.
            if (root.TryGetProperty("studioHandoff", out var handoff) && handoff.GetBoolean())
                return (null, "Unexpected cloud response. Try signing in again.");

            // The token may arrive as "token" or else as "accessToken". A member that is present
            // but null or blank counts as missing.
            var token = root.TryGetProperty("token", out var t) ? t.GetString()
                : root.TryGetProperty("accessToken", out var at) ? at.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(token))
                return (null, "Cloud did not return a session token.");

            var userId = root.TryGetProperty("userId", out var u) ? u.GetString() : null;
            if (string.IsNullOrWhiteSpace(userId))
                return (null, "Cloud did not return a user id.");

            // The session carries the base URL that the code was redeemed against.
            return (new CloudSessionResult(token, userId, cloudUrl), null);
        }
        catch (JsonException ex)
        {
            // Only JSON parse failures are caught here. The exception goes to the log and the
            // caller gets a fixed message.
            _log.LogWarning(ex, "[CloudExport] Non-JSON external/complete response from {CloudUrl}.", cloudUrl);
            return (null, "Cloud returned an invalid sign-in response.");
        }
    }

    /// <summary>
    /// Creates a runtime instance on the cloud and returns an agent API key.
    /// </summary>
    public async Task<(CloudProvisionResult? Result, string? Error)> ProvisionRuntimeInstanceAsync(
        string? cloudUrlOverride,
        string bearerToken,
        string displayName,
        int? workflowId = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return (null, "Cloud session token is required.");
        if (string.IsNullOrWhiteSpace(displayName))
            return (null, "Runtime display name is required.");

        var cloudUrl = ResolveCloudUrl(cloudUrlOverride);
        if (!CloudUrlResolver.IsTrustedControlPlaneRequest(_config, cloudUrl) &&
            !CloudUrlResolver.IsTrustedControlPlaneRequest(_config, cloudUrl + "/"))
        {
            return (null, "Cloud URL is not allowed.");
        }

        var client = _httpFactory.CreateClient("CloudProxy");
        client.Timeout = TimeSpan.FromSeconds(30);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{cloudUrl}/api/instances")
        {
            Content = JsonContent.Create(new
            {
                displayName = displayName.Trim(),
                workflowId,
                generateApiKeyIfMissing = true,
                rotateApiKey = true
            })
        };
        // The bearer header goes on this request only and leaves the factory client's default
        // headers unchanged.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearerToken);

        using var response = await client.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        // 401 and 403 are handled apart from other failures so that the fallback text tells the
        // user to sign in again.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (null, ReadError(body) ?? "Cloud session expired. Sign in again.");

        if (!response.IsSuccessStatusCode)
        {
            return (null, ReadError(body)
                ?? $"Cloud agent registration failed (HTTP {(int)response.StatusCode}).");
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The key is taken from "apiKey", then the top-level "agentToken", then
            // "configSnippet.agentToken". The first non-null value wins, so an empty "apiKey"
            // string skips the later fallbacks and is rejected below.
            var apiKey = (root.TryGetProperty("apiKey", out var ak) ? ak.GetString() : null)
                ?? (root.TryGetProperty("agentToken", out var legacyToken) ? legacyToken.GetString() : null)
                ?? (root.TryGetProperty("configSnippet", out var legacy) && legacy.TryGetProperty("agentToken", out var legacyApiKey)
                    ? legacyApiKey.GetString()
                    : null);

            if (string.IsNullOrWhiteSpace(apiKey))
                return (null, "Cloud did not return an agent token.");

            // The instance id follows the same pattern: top-level "instanceId" first, then
            // "configSnippet.instanceId".
            var instanceId = (root.TryGetProperty("instanceId", out var iid) ? iid.GetString() : null)
                ?? (root.TryGetProperty("configSnippet", out var cfg) && cfg.TryGetProperty("instanceId", out var cfgId)
                    ? cfgId.GetString()
                    : null);

            if (string.IsNullOrWhiteSpace(instanceId))
                return (null, "Cloud did not return an instance id for the agent token.");

            // The URL falls back to configSnippet and finally to the request's base URL, so it is
            // never null when it is trimmed below.
            var controlPlaneUrl = (root.TryGetProperty("controlPlaneUrl", out var cu) ? cu.GetString() : null)
                ?? (root.TryGetProperty("configSnippet", out cfg) && cfg.TryGetProperty("controlPlaneUrl", out var cfgUrl)
                    ? cfgUrl.GetString()
                    : null)
                ?? cloudUrl;

            controlPlaneUrl = NormalizeControlPlaneUrl(controlPlaneUrl.Trim().TrimEnd('/'), cloudUrl);

            // Only the key's length is logged, never the key itself.
            _log.LogInformation(
                "[CloudExport] Provisioned runtime instance on {CloudUrl} (tokenLen={Len}).",
                cloudUrl,
                apiKey.Length);

            return (new CloudProvisionResult(controlPlaneUrl, apiKey, instanceId), null);
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "[CloudExport] Non-JSON instances response from {CloudUrl}.", cloudUrl);
            return (null, "Cloud returned an invalid agent registration response.");
        }
    }

    private static string NormalizeControlPlaneUrl(string provisionedUrl, string sessionCloudUrl)
    {
        // Cloud may echo a loopback URL in configSnippet; use the session base for agents.
        if (CloudUrlResolver.IsLoopbackUrl(provisionedUrl) &&
            !CloudUrlResolver.IsLoopbackUrl(sessionCloudUrl))
            return sessionCloudUrl.Trim().TrimEnd('/');

        if (CloudUrlResolver.IsLoopbackUrl(sessionCloudUrl) && CloudUrlResolver.IsLoopbackUrl(provisionedUrl))
            return sessionCloudUrl.Trim().TrimEnd('/');

        // A non-loopback session URL always wins over the provisioned URL.
        if (!CloudUrlResolver.IsLoopbackUrl(sessionCloudUrl))
            return sessionCloudUrl.Trim().TrimEnd('/');

        return provisionedUrl;
    }

    /// <summary>Push exported workflow graph to the cloud runtime instance.</summary>
    public async Task<string?> UploadExportedWorkflowGraphAsync(
        string? cloudUrlOverride,
        string bearerToken,
        string instanceId,
        string graphJson,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return "Cloud session token is required.";
        if (string.IsNullOrWhiteSpace(instanceId))
            return "Instance id is required.";
        if (string.IsNullOrWhiteSpace(graphJson))
            return "GraphJson is required.";

        var cloudUrl = ResolveCloudUrl(cloudUrlOverride);
        var client = _httpFactory.CreateClient("CloudProxy");
        client.Timeout = TimeSpan.FromSeconds(60);

        // The instance id is escaped so that characters such as '/' or spaces stay within one path
        // segment.
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            $"{cloudUrl}/api/instances/exported-workflow/{Uri.EscapeDataString(instanceId)}")
        {
            Content = JsonContent.Create(new { graphJson })
        };
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearerToken);

        using var response = await client.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // At most the first 200 characters of the response body are logged.
            _log.LogWarning(
                "[CloudExport] Exported graph upload failed for {InstanceId}: HTTP {Status} {Body}",
                instanceId,
                (int)response.StatusCode,
                body.Length > 200 ? body[..200] : body);
            return ReadError(body) ?? $"Cloud graph upload failed (HTTP {(int)response.StatusCode}).";
        }

        _log.LogInformation("[CloudExport] Uploaded exported graph for instance {InstanceId}.", instanceId);
        // Null means success; any returned string is an error message for the caller.
        return null;
    }

    /// <summary>
    /// Returns the string in the root "error" member. It returns null when the body is blank, is
    /// not JSON or has no such member, so each caller substitutes its own message.
    /// </summary>
    private string? ReadError(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[CloudExport] Error response body is not JSON.");
        }
        return null;
    }
}
