/*
 * Relays authentication HTTP calls from the local API to a cloud control plane. It reports every
 * outcome as a CloudAuthForwardResult instead of throwing. ResolveBaseUrl picks the control-plane
 * URL, falling back to the monitoring URL. ForwardAsync builds and sends the request, and turns
 * several cases into JSON error bodies: no URL gives 503, an upstream 5xx keeps its status, and a
 * transport exception gives 502. FetchPlanLimitAsync reuses ForwardAsync for one GET and reads two
 * integers from the reply. TryReadError and Escape only help build those error bodies.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>Proxies Studio-local auth calls to the configured Dalsavik Cloud control plane.</summary>
public sealed class CloudAuthClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<CloudAuthClient> _log;

    public CloudAuthClient(
        IHttpClientFactory httpClientFactory,
        IConfiguration config,
        ILogger<CloudAuthClient> log)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _log = log;
    }

    public string? ResolveBaseUrl()
    {
        var url = CloudUrlResolver.ResolveControlPlaneUrl(_config)
                  ?? CloudUrlResolver.ResolveMonitoringUrl(_config);
        return string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/');
    }

    public async Task<CloudAuthForwardResult> ForwardAsync(
        HttpMethod method,
        string relativePath,
        string? body,
        string? bearerToken,
        CancellationToken ct = default)
    {
        var baseUrl = ResolveBaseUrl();
        if (baseUrl is null)
        {
            return CloudAuthForwardResult.Fail(503,
                "{\"error\":\"Dalsavik Cloud is not configured. Set Cloud:ControlPlaneUrl (or Cloud:BaseUrl).\"}");
        }

        // Accepts paths with or without a leading slash and always produces exactly one separator.
        var path = relativePath.StartsWith('/') ? relativePath : "/" + relativePath;
        var target = baseUrl + path;
        var client = _httpClientFactory.CreateClient("dalsavik-cloud-auth");

        using var req = new HttpRequestMessage(method, target);
        // A blank token adds no Authorization header at all rather than an empty Bearer value.
        if (!string.IsNullOrWhiteSpace(bearerToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        // Only null omits the content; an empty string is still sent as an empty JSON-typed body.
        if (body is not null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            using var resp = await client.SendAsync(req, ct);
            // The body is read before the status check so both the 5xx branch and the pass-through
            // result can use it.
            var respBody = await resp.Content.ReadAsStringAsync(ct);
            var statusCode = (int)resp.StatusCode;

            // Cloud responded with a server error (5xx) — reword with full context so
            // operators know which URL Studio actually tried. This is what the user sees
            // when the cloud API crashes / returns its own HTML error page.
            if (statusCode >= 500 && statusCode < 600)
            {
                // TryReadError returns null only for an empty or whitespace body, and then the
                // text falls back to something like "HTTP 503".
                var detail = TryReadError(respBody) ?? $"HTTP {(int)resp.StatusCode}";
                _log.LogWarning(
                    "Cloud auth forward upstream {Status} for {Method} {Target}: {Detail}",
                    (int)resp.StatusCode, method, target, detail);
                // The upstream status code is kept, but the body is replaced with a local JSON
                // error and Ok is false.
                return CloudAuthForwardResult.Fail(
                    (int)resp.StatusCode,
                    $"{{\"error\":\"Dalsavik Cloud at {Escape(baseUrl)} returned {Escape(detail)}. " +
                    $"Studio uses Cloud:ControlPlaneUrl — starting a local Landing only helps when " +
                    $"that URL is http://localhost:5213.\"}}");
            }

            // Every status below 500, including 4xx, passes through with the cloud's own body, and
            // Ok is true only for 2xx.
            return new CloudAuthForwardResult(statusCode, respBody, resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            // Any exception from sending or reading, such as DNS, socket or timeout failures,
            // becomes a 502 whose message embeds the escaped exception text.
            _log.LogWarning(ex, "Cloud auth forward failed: {Method} {Target}", method, target);
            return CloudAuthForwardResult.Fail(
                502,
                $"{{\"error\":\"Could not reach Dalsavik Cloud at {Escape(baseUrl)} ({Escape(ex.Message)}). " +
                $"Check Cloud:ControlPlaneUrl (Electron Production uses https://dalsavik.com; " +
                $"VS Development uses http://localhost:5213).\"}}");
        }
    }

    /// <summary>
    /// Plan limits from <c>GET /api/auth/license-plan</c>: (<c>limit</c>, <c>maxDevices</c>).
    /// (0, 0) when the cloud is unset, unreachable or answers without them.
    /// </summary>
    public async Task<(int limit, int maxDevices)> FetchPlanLimitAsync(string? bearerToken = null, CancellationToken ct = default)
    {
        // Any non-2xx result, including the 502 and 503 that ForwardAsync produces locally, yields
        // (0, 0).
        var result = await ForwardAsync(HttpMethod.Get, "/api/auth/license-plan", null, bearerToken, ct);
        if (!result.Ok || string.IsNullOrWhiteSpace(result.Body)) return (0, 0);
        try
        {
            using var doc = JsonDocument.Parse(result.Body);
            // Returns 0 when the root is not an object, the property is absent, or the value is
            // not an Int32, as with "5" as a string, 5.5, or a number above int.MaxValue.
            int Read(string name) => doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
            return (Read("limit"), Read("maxDevices"));
        }
        catch (JsonException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Produces a short human-readable cause for a 5xx body, preferring a JSON "error" string, then
    /// a JSON "title" string, then the raw text.
    /// </summary>
    private static string? TryReadError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var trimmed = body.TrimStart();
        // A body starting with '<' is treated as a proxy HTML page, so no markup is copied into
        // the message.
        if (trimmed.StartsWith('<')) return "HTML error page (gateway/proxy)";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // When the root is an array or scalar, TryGetProperty throws
            // InvalidOperationException, which the bare catch below absorbs just like a parse
            // failure.
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.ValueKind == JsonValueKind.String)
                return err.GetString();
            if (doc.RootElement.TryGetProperty("title", out var title) &&
                title.ValueKind == JsonValueKind.String)
                return title.GetString();
        }
        catch
        {
            // not JSON
        }
        // Reached for non-JSON text and for JSON without a string "error" or "title". For example,
        // a 300-character body becomes its first 120 characters plus "…".
        return trimmed.Length > 120 ? trimmed[..120] + "…" : trimmed;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so a"b\c becomes a\"b\\c without
    /// re-escaping the backslash added for the quote.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
}

/// <summary>
/// Failures built by this client always carry a JSON object body with a single "error" string.
/// </summary>
public readonly record struct CloudAuthForwardResult(int StatusCode, string Body, bool Ok)
{
    public static CloudAuthForwardResult Fail(int status, string body) =>
        new(status, body, false);
}
