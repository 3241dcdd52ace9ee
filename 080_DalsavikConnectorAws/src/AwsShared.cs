using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// Shared helpers for AWS capability executors.
/// </summary>
internal static class AwsShared
{
    /// <summary>
    /// Returns the first non-null, non-whitespace string from <paramref name="primary"/>
    /// or from the first matching key when <paramref name="input"/> is a JSON object.
    /// </summary>
    internal static string CoalesceString(ILogger? logger, string? primary, object? input, params string[] keys)
    {
        // Primary (settings) value wins when present.
        if (!string.IsNullOrWhiteSpace(primary)) return primary;

        // No input and no primary value yields an empty string, which callers treat as missing.
        if (input == null) return "";

        // If the upstream input is already a string, return it directly.
        if (input is string s && !string.IsNullOrWhiteSpace(s)) return s;

        // Attempt to extract a typed key from a JSON object.
        try
        {
            // Non-string inputs are serialized first so anonymous objects and dictionaries can be
            // searched by key.
            using var json = JsonDocument.Parse(input is string str
                ? str
                : JsonSerializer.Serialize(input));

            // A JSON array, number or other non-object root is returned as its ToString text
            // rather than searched.
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return input.ToString() ?? "";

            // Keys are tried in the caller's order; a present but non-string or blank value is
            // skipped, not returned.
            foreach (var key in keys)
            {
                if (json.RootElement.TryGetProperty(key, out var el) &&
                    el.ValueKind == JsonValueKind.String)
                {
                    var val = el.GetString();
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }
            }
        }
        catch (JsonException e)
        {
            // A parse failure is only logged at debug level and falls through to the empty result.
            logger?.LogDebug(e, "[aws] CoalesceString JSON parse failed.");
        }

        return "";
    }
}
