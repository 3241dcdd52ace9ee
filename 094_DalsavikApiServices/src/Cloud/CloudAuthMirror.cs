/*
 * Feeds a cloud auth response body to the local session service and user registry. Responses
 * flagged as pending approval are skipped, and a caller-supplied bearer token is spliced in when
 * the body has no token of its own.
 */
using System.Text.Json;
using Dalsavik.Api.Engine;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>Adopts Dalsavik Cloud JWTs into local Studio sessions.</summary>
public static class CloudAuthMirror
{
    public static void Adopt(
        CloudMirroredSessionService sessions,
        CloudMirroredUserRegistry users,
        string body,
        string? bearerFallback = null)
    {
        // An empty body is parsed as "{}" and so reaches adoption with no token; non-empty invalid
        // JSON throws JsonException to the caller.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;

        // A pending-approval reply means nothing is adopted into sessions or users.
        if (root.TryGetProperty("pendingApproval", out var pending) &&
            pending.ValueKind == JsonValueKind.True)
        {
            return;
        }

        var hasToken = root.TryGetProperty("token", out var tok) &&
                       tok.ValueKind == JsonValueKind.String &&
                       !string.IsNullOrWhiteSpace(tok.GetString());

        // The fallback applies only when the body lacks a non-blank string token; a token in the
        // body always wins.
        if (!hasToken && !string.IsNullOrWhiteSpace(bearerFallback))
        {
            using var merged = MergeBearer(root, bearerFallback);
            sessions.TryAdoptAuthJson(merged.RootElement);
            users.UpsertFromAuthJson(merged.RootElement);
            return;
        }

        sessions.TryAdoptAuthJson(root);
        users.UpsertFromAuthJson(root);
    }

    /// <summary>
    /// Rewrites the object with "token" first and drops any existing "token" property, such as null
    /// or "", so it is not duplicated. The caller owns and must dispose the returned document.
    /// </summary>
    private static JsonDocument MergeBearer(JsonElement root, string bearer)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("token", bearer);
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("token")) continue;
                prop.WriteTo(writer);
            }
            writer.WriteEndObject();
        }

        return JsonDocument.Parse(ms.ToArray());
    }
}
