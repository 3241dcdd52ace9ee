using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Shared HTTP utilities for the E-Commerce connector. All capability executors
/// (WooCommerce, Magento, OpenCart, PrestaShop) route through these helpers so
/// timeout handling, auth injection, and response parsing live in one place.
/// </summary>
internal static class ECommerceHttpHelper
{
    /// <summary>
    /// Writes go to a null logger, so LogDebug and LogWarning calls in this class produce no output
    /// unless this field is changed.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    // Reuse one handler across all HTTP calls
    private static readonly SocketsHttpHandler SharedHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    };

    /// <summary>
    /// Case-insensitive reads let "Qty" and "qty" bind alike; the camelCase policy only renames C#
    /// properties on write, not keys already inside strings or dictionaries.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Sends an HTTP request and returns the parsed JSON response body.
    /// Never throws — returns a (success, statusCode, body, errorMessage) tuple.
    /// </summary>
    internal static async Task<(bool Success, int StatusCode, object? Body, string? ErrorMessage)> SendAsync(
        string method,
        string url,
        object? bodyPayload,
        Action<HttpClient> applyAuth,
        int timeoutMs,
        CancellationToken ct)
    {
        // disposeHandler is false because the handler is shared and static; disposing it here
        // would break every later call. The per-call HttpClient exists so auth headers and timeout
        // stay private to one request.
        using var http = new HttpClient(SharedHandler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMs)
        };

        // Auth goes onto DefaultRequestHeaders of this short-lived client only, so credentials
        // never leak between stores or steps.
        applyAuth(http);
        http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            HttpResponseMessage response;
            // GET and DELETE are sent with no content; bodyPayload is ignored for them.
            if (method is "GET" or "DELETE")
            {
                response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), url), ct);
            }
            else
            {
                // A string payload is sent as-is and assumed to be JSON already; null becomes "{}"
                // so PUT and POST always carry a body.
                var bodyJson = bodyPayload is string s
                    ? s
                    : (bodyPayload is null ? "{}" : JsonSerializer.Serialize(bodyPayload, JsonOpts));
                response = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                }, ct);
            }

            // The body is read before the status check so error replies can still be logged and
            // returned to the caller.
            var rawBody = await response.Content.ReadAsStringAsync(ct);
            object? parsedBody;
            try
            {
                // Clone is needed because the JsonDocument is not kept; the cloned element stays
                // valid after the document is collected. An empty body also throws JsonException
                // and falls back to the raw string.
                parsedBody = JsonDocument.Parse(rawBody).RootElement.Clone();
            }
            catch (JsonException ex)
            {
                // Response body is not JSON (e.g. plain text or HTML error page)
                _log.LogDebug(ex, "[ecommerce] Response is not JSON — using raw string.");
                parsedBody = rawBody;
            }

            // On failure the parsed body is still returned so callers can show the platform's own
            // error detail.
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning("[ecommerce] HTTP {StatusCode}: {Body}",
                    (int)response.StatusCode, ExecutorOutcomeHelper.TruncateForLog(rawBody, 2000));
                return (false, (int)response.StatusCode, parsedBody,
                    ExecutorOutcomeHelper.HttpUserMessage(response.StatusCode, "complete the e-commerce request"));
            }

            return (true, (int)response.StatusCode, parsedBody, null);
        }
        catch (TaskCanceledException ex)
        {
            // Also reached when ct is cancelled by the caller, since both cases surface as
            // TaskCanceledException; the message names a timeout either way.
            _log.LogWarning(ex, "[ecommerce] Request timed out after {TimeoutMs} ms.", timeoutMs);
            // Status 0 marks a failure where no HTTP reply came back, as opposed to a real status
            // code.
            return (false, 0, null, $"The request timed out. Try again or increase the timeout.");
        }
        catch (Exception ex)
        {
            // Any other exception, such as DNS failure or refused connection, ends here, so
            // SendAsync does not throw for transport errors.
            _log.LogWarning(ex, "[ecommerce] HTTP request failed.");
            return (false, 0, null, "Unable to reach the e-commerce platform. Check network connectivity and try again.");
        }
    }

    /// <summary>Applies HTTP Basic auth header to the client.</summary>
    internal static void ApplyBasicAuth(HttpClient client, string user, string password)
    {
        // The value is Base64 of "user:password" in UTF-8; for example, user "ck" and password
        // "cs" encode "ck:cs".
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
    }

    /// <summary>Applies Bearer token auth header to the client.</summary>
    internal static void ApplyBearer(HttpClient client, string token)
    {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Applies an arbitrary custom header (for API keys etc.).</summary>
    internal static void ApplyApiKey(HttpClient client, string header, string value)
    {
        // Without validation, a header name or value the typed API would reject is still added; a
        // false result is ignored.
        client.DefaultRequestHeaders.TryAddWithoutValidation(header, value);
    }

    /// <summary>
    /// Resolves a JSONPath-style field (e.g. "productId" or "order.id") from the
    /// pipeline payload. Used to extract product IDs / SKUs from upstream nodes.
    /// </summary>
    internal static string? ResolveField(object? payload, string fieldPath)
    {
        // Null payload or blank path returns null rather than throwing, so callers can chain
        // fallbacks with ??.
        if (payload is null || string.IsNullOrWhiteSpace(fieldPath))
            return null;

        try
        {
            // A string payload is parsed as JSON text directly; other objects go through a
            // serialize-then-parse round trip.
            var json = payload as string ?? JsonSerializer.Serialize(payload, JsonOpts);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Segments split on '.', so "order.id" reads root.order.id. Array indexes are not
            // supported, and a segment landing on a non-object ends in null.
            foreach (var segment in fieldPath.Split('.'))
            {
                if (root.ValueKind != JsonValueKind.Object) return null;
                if (!root.TryGetProperty(segment, out var nested)) return null;
                root = nested;
            }
            // Strings return unquoted; numbers, booleans and objects return their raw JSON text,
            // so 5 becomes "5" and true becomes "true".
            return root.ValueKind == JsonValueKind.String
                ? root.GetString()
                : root.GetRawText();
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[ecommerce] Field resolution failed for path '{FieldPath}'.", fieldPath);
            return null;
        }
    }
}
