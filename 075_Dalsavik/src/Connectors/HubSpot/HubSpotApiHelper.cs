/*
 * Wraps the HubSpot CRM v3 object endpoints for the connector executors. It builds
 * bearer-authenticated JSON requests, sends create (POST) and update (PATCH) calls, resolves a
 * contact ID from an email, and merges user-supplied extra properties into a property map. Create
 * and update share BuildRequest and SendAsync, which turn transport exceptions, unsuccessful
 * statuses and unreadable bodies into a failed HubSpotResult instead of throwing. The email lookup
 * bypasses SendAsync and reports failure as null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalsavik.Connectors.HubSpot;

internal static class HubSpotApiHelper
{
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// These options are shared by the deserializing calls below; case-insensitive matching lets
    /// response fields bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Only id and properties are read from HubSpot's object responses; other fields are ignored.
    /// </summary>
    private sealed class HubSpotObjectResponse
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }
        [JsonPropertyName("properties")]
        public Dictionary<string, object>? Properties { get; init; }
    }

    private const string ApiBase = "/crm/v3/objects/";

    public static async Task<HubSpotResult> CreateObjectAsync(
        HttpClient http, string accessToken, string objectType,
        Dictionary<string, object> properties, string? associatedContactId,
        CancellationToken ct)
    {
        object body = BuildCreateBody(properties, associatedContactId);

        using var request = BuildRequest(HttpMethod.Post, ApiBase + objectType, accessToken);
        request.Content = JsonContent.Create(body);
        return await SendAsync(http, request, ct);
    }

    public static async Task<HubSpotResult> UpdateObjectAsync(
        HttpClient http, string accessToken, string objectType, string objectId,
        Dictionary<string, object> properties, CancellationToken ct)
    {
        var body = new { properties };

        using var request = BuildRequest(HttpMethod.Patch, ApiBase + objectType + "/" + objectId, accessToken);
        request.Content = JsonContent.Create(body);
        return await SendAsync(http, request, ct);
    }

    public static async Task<string?> ResolveContactIdByEmailAsync(
        HttpClient http, string accessToken, string email, CancellationToken ct)
    {
        // The email is escaped so that characters such as @ and + survive as one path segment, and
        // the idProperty=email query asks HubSpot to match that segment against the email
        // property.
        var url = ApiBase + "contacts/" + Uri.EscapeDataString(email) + "?idProperty=email&properties=hs_object_id";
        using var request = BuildRequest(HttpMethod.Get, url, accessToken);
        // Unlike SendAsync below, exceptions from this call are not caught here and reach the
        // caller.
        var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) return null;
        var body = await response.Content.ReadAsStringAsync(ct);
        var parsed = JsonSerializer.Deserialize<HubSpotObjectResponse>(body, _jsonOpts);
        return parsed?.Id;
    }

    private static object BuildCreateBody(Dictionary<string, object> properties, string? associatedContactId)
    {
        // Without a contact the body is just the properties; otherwise one association to that
        // contact ID is added.
        if (string.IsNullOrWhiteSpace(associatedContactId))
            return new { properties };

        var associations = new[]
        {
            new
            {
                to = new { id = associatedContactId },
                types = new[]
                {
                    new { associationCategory = "HUBSPOT_DEFINED", associationTypeId = 3 },
                },
            },
        };
        return new { properties, associations };
    }

    private static HttpRequestMessage BuildRequest(HttpMethod method, string relativeUrl, string token)
    {
        return new HttpRequestMessage(method, relativeUrl)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", token),
                Accept        = { new MediaTypeWithQualityHeaderValue("application/json") },
            },
        };
    }

    private static async Task<HubSpotResult> SendAsync(
        HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // The broad catch also turns cancellation during the send into a failure result instead of
        // an OperationCanceledException.
        try { response = await http.SendAsync(request, ct); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[hubspot] HTTP request failed.");
            return HubSpotResult.Fail("Unable to reach HubSpot. Check network connectivity and try again.");
        }

        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // HubSpot's error message is logged when it parses, otherwise the raw body; the caller
            // gets only the generic text.
            var err = TryParseError(body);
            _log.LogWarning("[hubspot] HTTP {StatusCode} for node: {Body}",
                (int)response.StatusCode, Core.Connectors.ExecutorOutcomeHelper.TruncateForLog(err ?? body));
            return HubSpotResult.Fail("Unable to complete the HubSpot request. Please verify the object type, ID, and access token.");
        }

        try
        {
            // A body of literal null is forced into the catch below; an object that lacks id still
            // succeeds, with a null Id.
            var parsed = JsonSerializer.Deserialize<HubSpotObjectResponse>(body, _jsonOpts)
                         ?? throw new InvalidOperationException("Null response.");
            return HubSpotResult.Success(parsed.Id, parsed.Properties);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[hubspot] Failed to parse HubSpot response. Body: {Body}",
                Core.Connectors.ExecutorOutcomeHelper.TruncateForLog(body));
            return HubSpotResult.Fail("HubSpot returned an unexpected response. Please verify the object type, properties, and access token.");
        }
    }

    private sealed class HubSpotErrorResponse
    {
        [JsonPropertyName("message")]
        public string? Message { get; init; }
        [JsonPropertyName("status")]
        public string? Status { get; init; }
    }

    /// <summary>
    /// Returns null for a body that won't parse or has no message, so the caller logs the raw body
    /// instead.
    /// </summary>
    private static string? TryParseError(string body)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<HubSpotErrorResponse>(body, _jsonOpts);
            return parsed?.Message;
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[hubspot] Error response parse failed.");
            return null;
        }
    }

    /// <summary>
    /// Returns (true, null) for blank input or JSON null and leaves target unchanged; each extra
    /// key overwrites any existing entry with its JsonElement value, e.g. {"dealname":"X"} replaces
    /// the name set by the caller.
    /// </summary>
    public static (bool Ok, string? ErrorMessage) MergeExtraProperties(
        string? json, Dictionary<string, object> target)
    {
        if (string.IsNullOrWhiteSpace(json)) return (true, null);
        try
        {
            var extra = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, _jsonOpts);
            if (extra is null) return (true, null);
            foreach (var kvp in extra)
                target[kvp.Key] = kvp.Value;
            return (true, null);
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[hubspot] Extra properties JSON parse failed.");
            return (false, "Extra Properties JSON is invalid. Check the JSON syntax.");
        }
    }
}

/// <summary>
/// Outcome of a create or update call; Fail always leaves Id and Properties null, while Success may
/// still carry a null Id.
/// </summary>
internal sealed record HubSpotResult(
    bool                       Ok,
    string?                    Id,
    Dictionary<string, object>? Properties,
    string?                    ErrorMessage)
{
    public static HubSpotResult Success(string? id, Dictionary<string, object>? props)
        => new(true, id, props, null);
    public static HubSpotResult Fail(string error)
        => new(false, null, null, error);
}
