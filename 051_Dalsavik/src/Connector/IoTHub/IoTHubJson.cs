/*
 * Combines two JSON object strings into one, returning null when either text fails to parse as
 * JSON or either root is not an object.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connector.IoTHub;

internal static class IoTHubJson
{
    private static readonly ILogger _log = NullLogger.Instance;

    internal static string? Merge(string? a, string? b)
    {
        try
        {
            var ja = JsonDocument.Parse(a!).RootElement;
            var jb = JsonDocument.Parse(b!).RootElement;
            if (ja.ValueKind != JsonValueKind.Object || jb.ValueKind != JsonValueKind.Object)
                return null;
            var dict = new Dictionary<string, JsonElement>();
            foreach (var prop in ja.EnumerateObject()) dict[prop.Name] = prop.Value;
            // The second pass overwrites clashing keys: a {"x":1,"y":2} and b {"y":3} give
            // {"x":1,"y":3}.
            foreach (var prop in jb.EnumerateObject()) dict[prop.Name] = prop.Value;
            return JsonSerializer.Serialize(dict);
        }
        catch (JsonException ex)
        {
            // _log is a NullLogger, so this debug message is discarded.
            _log.LogDebug(ex, "[IoTHubJson] Merge failed — payloads are not mergeable JSON objects.");
            return null;
        }
    }
}
