using System.Net.Http.Json;
using System.Text.Json;

namespace Dalsavik.Api.Services;

/// <summary>
/// Pushes workflow share-link tokens to the cloud platform and revokes them there.
/// Failures are logged and swallowed; the methods never throw.
/// </summary>
public sealed class CloudShareLinkService(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    IHttpClientFactory httpFactory,
    ILogger<CloudShareLinkService> log)
{
    /// <summary>
    /// Both values are read once at construction; configuration changes after startup are not
    /// picked up.
    /// </summary>
    private readonly string? _controlPlaneUrl = configuration["Cloud:ControlPlaneUrl"];
    private readonly string? _apiKey = configuration["Cloud:ApiKey"];

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>True when cloud push is enabled.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_controlPlaneUrl) &&
        !string.IsNullOrWhiteSpace(_apiKey);

    /// <summary>
    /// Register a share-link token with the cloud platform.
    /// Returns the canonical web URL on success, or null on any failure.
    /// </summary>
    public async Task<string?> PushShareLinkAsync(
        string token,
        int workflowId,
        string workflowName,
        string scope,
        string label,
        DateTime expiresAt,
        int? maxAccesses)
    {
        // Without both URL and key the call is a no-op returning null, so callers treat "not
        // configured" and "failed" alike.
        if (!IsConfigured)
            return null;

        try
        {
            var client = httpFactory.CreateClient("CloudShareLink");
            var url = _controlPlaneUrl!.TrimEnd('/') + "/api/share-links";

            // Anonymous object serialised with camelCase, so the wire names are token, workflowId,
            // workflowName, scope, label, expiresAt and maxAccesses; a null maxAccesses is sent as
            // null.
            var body = new
            {
                token,
                workflowId,
                workflowName,
                scope,
                label,
                expiresAt,
                maxAccesses,
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body, options: _jsonOpts),
            };
            // The API key travels as a per-request header rather than on the shared named client.
            req.Headers.Add("X-Agent-Token", _apiKey);

            using var resp = await client.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                log.LogWarning(
                    "[CloudShareLink] Cloud platform returned {Code} when pushing share link.",
                    resp.StatusCode);
                return null;
            }

            using var doc = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A success body without a "url" property yields null, same as a failure.
            return doc.RootElement.TryGetProperty("url", out var urlEl)
                ? urlEl.GetString()
                : null;
        }
        catch (Exception ex)
        {
            // Catches everything, including timeouts and malformed JSON, to keep the never-throws
            // contract.
            log.LogWarning(ex, "[CloudShareLink] Failed to push share link to cloud platform.");
            return null;
        }
    }

    /// <summary>
    /// Notify the cloud platform that a share link has been revoked.
    /// Failures are logged but do not propagate.
    /// </summary>
    public async Task RevokeShareLinkAsync(string token)
    {
        if (!IsConfigured)
            return;

        try
        {
            var client = httpFactory.CreateClient("CloudShareLink");
            // The token is escaped because it forms a path segment; characters like "/" would
            // otherwise change the route.
            var url = _controlPlaneUrl!.TrimEnd('/') + "/api/share-links/" + Uri.EscapeDataString(token);

            using var req = new HttpRequestMessage(HttpMethod.Delete, url);
            req.Headers.Add("X-Agent-Token", _apiKey);

            using var resp = await client.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                log.LogWarning(
                    "[CloudShareLink] Cloud platform returned {Code} when revoking share link.",
                    resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "[CloudShareLink] Failed to revoke share link on cloud platform.");
        }
    }
}
