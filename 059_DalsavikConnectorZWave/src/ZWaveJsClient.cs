using System.Net.Http.Headers;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ZWave;

/// <summary>
/// Shared HTTP client factory for Z-Wave JS UI REST API calls.
/// Uses <see cref="SharedHttpHandler"/> so all Z-Wave calls share one TCP connection pool.
/// </summary>
internal static class ZWaveJsClient
{
    /// <summary>
    /// The returned client is disposed by each caller, but the handler is shared and kept alive
    /// because disposeHandler is false, so the connection pool outlives every request.
    /// </summary>
    public static HttpClient Build(string? apiKey, int timeoutMs)
    {
        var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        };

        // A blank or whitespace key sends no Authorization header rather than an empty Bearer
        // token.
        if (!string.IsNullOrWhiteSpace(apiKey))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        return http;
    }
}
