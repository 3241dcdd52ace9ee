/*
 * Supplies shared plumbing for the writePoint and queryFlux executors. It reads trimmed string
 * settings with a fallback, parses a positive timeout, and builds an HttpClient on the shared
 * handler with token auth and a normalized base address. It also turns measurement, tags, field
 * and timestamp settings into one line-protocol line. Executors read settings first, then call
 * BuildLineProtocol (writes only), then CreateClient, and post relative paths against its
 * BaseAddress.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.InfluxDb;

internal static class InfluxDbHttpHelper
{
    private static readonly ILogger _log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>
    /// The fallback applies only when the key is absent or its value is null; a present but
    /// whitespace value comes back as "" after Trim.
    /// </summary>
    public static string S(NodeInstance node, string key, string fallback = "") =>
        node.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;

    public static int TimeoutMs(NodeInstance node, string settingName, int fallback)
    {
        // Non-numeric, zero or negative text yields the fallback: "abc" or "0" gives the fallback,
        // "5000" gives 5000.
        return int.TryParse(S(node, settingName, ""), out var t) && t > 0 ? t : fallback;
    }

    public static string NormalizeUrl(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return "http://" + trimmed;
        return trimmed;
    }

    public static HttpClient CreateClient(string baseUrl, string token, int timeoutMs)
    {
        // disposeHandler: false lets each executor dispose its per-call client without disposing
        // the shared handler.
        var http   = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
        {
            BaseAddress = new Uri(NormalizeUrl(baseUrl)),
            Timeout     = TimeSpan.FromMilliseconds(timeoutMs),
        };
        // InfluxDB 2.x expects "Authorization: Token <token>"; a blank token sends no header.
        if (!string.IsNullOrWhiteSpace(token))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", token);
        return http;
    }

    /// <summary>
    /// Builds an InfluxDB line protocol string from structured settings.
    /// If the user provides a full line protocol string, it is returned as-is.
    /// </summary>
    public static string? BuildLineProtocol(NodeInstance node, object? input)
    {
        // An explicit string wins and is returned unescaped, with no tags, field or timestamp
        // added.
        var explicit_ = S(node, "lineProtocol", "");
        if (!string.IsNullOrWhiteSpace(explicit_))
            return explicit_;

        var measurement = S(node, "measurement", "");
        if (string.IsNullOrWhiteSpace(measurement)) return null;

        var field = S(node, "field", "value");
        var val   = S(node, "value", "");
        // When the value setting is blank, the input's ToString() becomes the value. A null input
        // or a blank result makes the method return null.
        if (string.IsNullOrWhiteSpace(val) && input is not null)
            val = input.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(val)) return null;

        var sb = new StringBuilder();
        sb.Append(EscapeMeasurementOrTagKey(measurement));

        // Tags
        var tagsRaw = S(node, "tags", "");
        if (!string.IsNullOrWhiteSpace(tagsRaw))
        {
            try
            {
                using var doc = JsonDocument.Parse(tagsRaw);
                // A non-object root such as an array adds no tags. JSON order is kept:
                // {"sensor":"dht22","room":"lab"} gives ",sensor=dht22,room=lab".
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        sb.Append(',');
                        sb.Append(EscapeMeasurementOrTagKey(prop.Name));
                        sb.Append('=');
                        sb.Append(EscapeTagValue(prop.Value.ToString()));
                    }
                }
            }
            catch (JsonException ex)
            {
                // Malformed tag JSON drops every tag, but the point is still built.
                _log.LogDebug(ex, "[InfluxDbHttpHelper] Malformed tags JSON — skipping tags.");
            }
        }

        // Trace: measurement temperature, tags {"room":"lab"}, field value, value 23.5 and
        // timestamp 123 give "temperature,room=lab value=23.5 123".
        sb.Append(' ');
        sb.Append(EscapeFieldKey(field));
        sb.Append('=');
        sb.Append(FormatFieldValue(val));

        var ts = S(node, "timestamp", "");
        if (!string.IsNullOrWhiteSpace(ts))
        {
            sb.Append(' ');
            sb.Append(ts.Trim());
        }

        return sb.ToString();
    }

    /// <summary>
    /// The backslash is replaced first so the escapes added afterwards are not doubled: "a b,c"
    /// becomes "a\ b\,c".
    /// </summary>
    private static string EscapeMeasurementOrTagKey(string value)
        => value.Replace("\\", "\\\\").Replace(",", "\\,").Replace(" ", "\\ ").Replace("=", "\\=");

    private static string EscapeTagValue(string value)
        => EscapeMeasurementOrTagKey(value);

    private static string EscapeFieldKey(string value)
        => EscapeMeasurementOrTagKey(value);

    /// <summary>
    /// Text that parses as a double under the invariant culture, such as "23.5" or "42", is sent
    /// unchanged. "TRUE" or "false" becomes a lowercase boolean. Anything else is quoted with
    /// backslashes and quotes escaped, so on becomes "on".
    /// </summary>
    private static string FormatFieldValue(string value)
    {
        if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _)) return value;
        if (long.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out _)) return value + "i";
        if (bool.TryParse(value, out var b)) return b ? "true" : "false";
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
