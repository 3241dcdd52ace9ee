/*
 * Combines two JSON objects into one at the top level.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connector.ZigBee;

internal static class ZigBeeJson
{
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// Copies a's top-level properties, then b's, so b wins on shared keys and nested objects are
    /// replaced whole: a = {"x":1,"y":2} with b = {"y":3} gives {"x":1,"y":3}. Returns null when
    /// either root is not an object or either string fails to parse.
    /// </summary>
    internal static string? Merge(string a, string b)
    {
        try
        {
            var ea = JsonDocument.Parse(a).RootElement;
            var eb = JsonDocument.Parse(b).RootElement;
            if (ea.ValueKind != JsonValueKind.Object || eb.ValueKind != JsonValueKind.Object)
                return null;

            var merged = new Dictionary<string, JsonElement>();
            foreach (var p in ea.EnumerateObject()) merged[p.Name] = p.Value;
            foreach (var p in eb.EnumerateObject()) merged[p.Name] = p.Value;

            return JsonSerializer.Serialize(merged);
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[ZigBeeJson] Merge failed — payloads are not mergeable JSON objects.");
            return null;
        }
    }
}
