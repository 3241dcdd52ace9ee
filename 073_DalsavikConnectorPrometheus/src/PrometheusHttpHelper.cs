using System.Net.Http.Headers;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Prometheus;

/// <summary>
/// Shared configuration helpers for Prometheus connector executors.
/// Prometheus HTTP API uses no authentication for local instances — the helper
/// provides only timeout-safe client construction.
/// </summary>
internal static class PrometheusHttpHelper
{
    /// <summary>
    /// Trim runs before the fallback, so whitespace-only text gives "", not fallback. Only a
    /// missing key or null value uses fallback.
    /// </summary>
    public static string S(NodeInstance node, string key, string fallback = "")
        => node.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;

    public static int TimeoutMs(NodeInstance node, string settingName, int fallback)
    {
        // "2500" gives 2500, while "0", "-5" or "abc" give fallback.
        return int.TryParse(S(node, settingName, ""), out var ms) && ms > 0 ? ms : fallback;
    }

    /// <summary>
    /// Creates an HttpClient using the shared TLS handler.
    /// Caller owns the returned client and MUST dispose it (using / await using).
    /// </summary>
    public static HttpClient CreateClient(int timeoutMs)
    {
        // With disposeHandler false, disposing this client leaves the shared handler usable by
        // other clients.
        return new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        };
    }

    /// <summary>Accept header for raw text responses (e.g. /metrics).</summary>
    public static void AcceptText(HttpClient http)
        => http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("text/plain"));

    /// <summary>Accept header for JSON API responses.</summary>
    public static void AcceptJson(HttpClient http)
        => http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
}
