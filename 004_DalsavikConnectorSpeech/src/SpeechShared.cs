/*
 * Pulls a string out of loosely typed capability input. A string is returned directly; anything
 * else is serialised to JSON, and the keys are tried in order. A matching property wins only if it
 * holds a JSON string. Parse failures are logged at debug level and produce null, as do non-object
 * roots.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Speech;

internal static class SpeechShared
{
    public static string? ExtractStringField(ILogger logger, object? input, params string[] keys)
    {
        // A blank string skips this shortcut, and then serialises to a JSON string rather than an
        // object, so the method returns null.
        if (input is string s && !string.IsNullOrWhiteSpace(s))
            return s;

        try
        {
            var json = JsonSerializer.Serialize(input);
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in keys)
            {
                // Lookup is case-sensitive, and non-string values are skipped. With keys
                // ("audioPath", "path") and input {"audioPath": 5, "path": "a.wav"}, the result is
                // "a.wav".
                if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            }
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "[speech] ExtractStringField JSON parse failed.");
        }

        return null;
    }

    public static string? ExtractText(ILogger logger, object? input)
    {
        // Unlike ExtractStringField, any string is returned here, even an empty one. A root JSON
        // string is also accepted, and the keys are fixed as text, message, transcript, content,
        // in that order.
        if (input is string s) return s;
        try
        {
            var json = JsonSerializer.Serialize(input);
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind == JsonValueKind.String) return root.GetString();
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in new[] { "text", "message", "transcript", "content" })
            {
                if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            }
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "[speech] ExtractText JSON parse failed.");
        }

        return null;
    }
}
