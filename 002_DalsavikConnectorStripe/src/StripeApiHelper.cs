/*
 * Sends form-encoded POST requests to Stripe with a bearer secret key and turns every outcome into
 * a StripeResult. Transport failures, non-JSON bodies and non-success statuses each become a Fail
 * carrying a user-facing message. A success carries a detached copy of the JSON root.
 * ParseMetadata separately turns a flat JSON object of strings into metadata[key] form fields for
 * those requests.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Stripe;

internal static class StripeApiHelper
{
    // Uses a NullLogger since there is no injected logger here.
    private static readonly ILogger _log = NullLogger.Instance;

    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public static async Task<StripeResult> PostAsync(
        HttpClient http,
        string secretKey,
        string path,
        IEnumerable<(string Key, string Value)> fields,
        CancellationToken ct,
        string? baseUrl = null)
    {
        // Without baseUrl the path is used as given. A baseUrl ending in '/' is trimmed first, so
        // "…/" plus "/v1/customers" joins with a single slash.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            string.IsNullOrWhiteSpace(baseUrl) ? path : baseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);
        request.Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct);
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(_log, ex, "[stripe] HTTP request failed.");
            return StripeResult.Fail("Unable to reach Stripe. Check network connectivity and try again.");
        }

        // The body is read even on error statuses so the provider's message can be logged.
        var body = await response.Content.ReadAsStringAsync(ct);

        JsonDocument doc;
        try
        {
            // Parsing happens before the status check, so a non-JSON error page reports
            // "unexpected response" rather than the HTTP status message.
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException ex)
        {
            LoggerExtensions.LogDebug(_log, ex, "[stripe] Response is not JSON (status {StatusCode}).", (int)response.StatusCode);
            return StripeResult.Fail("Stripe returned an unexpected response. Try again later.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // Takes error.message when present; otherwise the log falls back to the raw body.
            var providerMsg = doc.RootElement.TryGetProperty("error", out var err)
                ? err.TryGetProperty("message", out var m) ? m.GetString() : null
                : null;
            LoggerExtensions.LogWarning(_log, "[stripe] HTTP {StatusCode}: {Body}",
                (int)response.StatusCode,
                ExecutorOutcomeHelper.TruncateForLog(providerMsg ?? body, maxLen: 2000));
            return StripeResult.Fail(ExecutorOutcomeHelper.HttpUserMessage(
                response.StatusCode, "complete the Stripe request"));
        }

        // Clone gives an element that stays usable independently of the parsed document.
        return StripeResult.Success(doc.RootElement.Clone());
    }

    /// <summary>
    /// Empty input or JSON null yields no fields and no error. {"order":"42"} yields
    /// ("metadata[order]","42"). Non-string values fail deserialization and return the error text.
    /// </summary>
    public static (List<(string Key, string Value)> Fields, string? Error) ParseMetadata(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return ([], null);

        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json, _json);
            if (dict is null)
                return ([], null);
            return (dict.Select(kv => ($"metadata[{kv.Key}]", kv.Value)).ToList(), null);
        }
        catch (JsonException ex)
        {
            LoggerExtensions.LogDebug(_log, ex, "[stripe] Metadata JSON parse failed.");
            return ([], "Metadata JSON is invalid. Check the JSON syntax.");
        }
    }
}
