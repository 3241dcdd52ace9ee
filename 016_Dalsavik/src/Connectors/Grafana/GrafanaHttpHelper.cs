/*
 * Builds an HttpClient for Grafana calls on a connector-wide shared handler, with a JSON Accept
 * header, a timeout and optional authorization.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Dalsavik.Connectors.Grafana;

internal static class GrafanaHttpHelper
{
    public static System.Net.Http.HttpClient CreateHttpClient(string url, string authMode, string apiKey, string basicUser, string basicPass, int timeoutMs = 10000)
    {
        var handler = Dalsavik.Core.Connectors.SharedHttpHandler.Instance;
        // Because disposeHandler is false, callers can dispose the client without disposing the
        // shared handler. The base address always ends in exactly one slash, so a URL ending in
        // /grafana or /grafana/ both become .../grafana/.
        var http = new System.Net.Http.HttpClient(handler, disposeHandler: false)
        {
            BaseAddress = new Uri(url.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The mode match is exact and case-sensitive. A blank user or API key leaves the
        // Authorization header unset.
        if (authMode == "basic")
        {
            if (!string.IsNullOrWhiteSpace(basicUser))
            {
                var byteArray = Encoding.UTF8.GetBytes($"{basicUser}:{basicPass}");
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            }
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
        }

        return http;
    }
}
