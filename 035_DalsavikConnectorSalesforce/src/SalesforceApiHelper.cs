/*
 * Creates Salesforce records with POST and updates them with PATCH over an HttpClient the caller
 * supplies, and turns each outcome into a small result record with a user-facing message instead
 * of throwing. Both operations build a versioned URL, attach a bearer token and send the field
 * dictionary as JSON. Failed sends, non-success statuses and rejected bodies become failures, with
 * bodies logged after truncation to 2000 characters. MergeExtraFields adds a caller's JSON object
 * to a field dictionary of the kind both send methods take.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Salesforce;

/// <summary>
/// Low-level HTTP helper for the Salesforce REST API.
/// POST /services/data/{apiVersion}/sobjects/{ObjectType}/ — creates a record.
/// PATCH /services/data/{apiVersion}/sobjects/{ObjectType}/{Id} — updates a record.
/// Auth: Bearer token in the Authorization header.
/// </summary>
internal static class SalesforceApiHelper
{
    /// <summary>
    /// NullLogger discards every entry, so the warnings and debug messages below produce no output
    /// as written.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// Used for every deserialization here; case-insensitive matching lets the response and
    /// extra-field keys bind regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Reports Ok with the new Id only when the status is a success code and the body's success
    /// flag is true.
    /// </summary>
    public static async Task<SalesforceCreateResult> CreateRecordAsync(
        HttpClient http, string instanceUrl, string accessToken, string apiVersion,
        string objectType, Dictionary<string, object?> fields, CancellationToken ct)
    {
        var url     = BuildUrl(instanceUrl, apiVersion, $"sobjects/{objectType}/");
        // Disposed in the finally block on every path, including the early returns.
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        try
        {
            ApplyAuth(request, accessToken);
            request.Content = JsonContent.Create(fields);

            HttpResponseMessage response;
            try
            {
                // The catch below takes any exception, so a cancellation through ct also comes
                // back as the connectivity failure rather than being thrown.
                response = await http.SendAsync(request, ct);
            }
            catch (Exception hex)
            {
                _log.LogWarning(hex, "[salesforce] HTTP request failed.");
                return new SalesforceCreateResult(false, null, null,
                    "Unable to reach Salesforce. Check network connectivity and try again.");
            }

            // Read before the status check so the same body can be logged and parsed on both the
            // error and rejection paths.
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                // Yields null when the body is not a JSON array, so Errors may be empty even on
                // failure.
                var parsedErrors = TryParseErrors(body);
                _log.LogWarning("Salesforce HTTP {StatusCode}: {Body}",
                    (int)response.StatusCode, ExecutorOutcomeHelper.TruncateForLog(body, 2000));
                return new SalesforceCreateResult(false, null, parsedErrors,
                    ExecutorOutcomeHelper.HttpUserMessage(response.StatusCode, "create the Salesforce record"));
            }

            var result = JsonSerializer.Deserialize<SfCreateResponse>(body, _jsonOpts);
            if (result is not null && result.Success)
                return new SalesforceCreateResult(true, result.Id, null, null);

            _log.LogWarning("Salesforce rejected record: {Body}",
                ExecutorOutcomeHelper.TruncateForLog(body, 2000));
            // Passes along whatever Id the body held, which may be null.
            return new SalesforceCreateResult(false, result?.Id, TryParseErrors(body),
                "Salesforce rejected the record. Check required fields and field values.");
        }
        finally { request.Dispose(); }
    }

    public static async Task<SalesforceUpdateResult> UpdateRecordAsync(
        HttpClient http, string instanceUrl, string accessToken, string apiVersion,
        string objectType, string recordId, Dictionary<string, object?> fields, CancellationToken ct)
    {
        var url     = BuildUrl(instanceUrl, apiVersion, $"sobjects/{objectType}/{recordId}");
        var request = new HttpRequestMessage(HttpMethod.Patch, url);
        try
        {
            ApplyAuth(request, accessToken);
            request.Content = JsonContent.Create(fields);

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, ct);
            }
            catch (Exception hex)
            {
                _log.LogWarning(hex, "[salesforce] HTTP request failed.");
                return new SalesforceUpdateResult(false,
                    "Unable to reach Salesforce. Check network connectivity and try again.");
            }

            // Salesforce returns 204 No Content on successful PATCH.
            if (response.StatusCode == HttpStatusCode.NoContent)
                return new SalesforceUpdateResult(true, null);

            // Every status other than 204 lands here, including other 2xx codes, and is reported
            // as a failure.
            var body = await response.Content.ReadAsStringAsync(ct);
            _log.LogWarning("Salesforce HTTP {StatusCode}: {Body}",
                (int)response.StatusCode, ExecutorOutcomeHelper.TruncateForLog(body, 2000));
            return new SalesforceUpdateResult(false,
                ExecutorOutcomeHelper.HttpUserMessage(response.StatusCode, "update the Salesforce record"));
        }
        finally { request.Dispose(); }
    }

    /// <summary>
    /// Trimming prevents doubled slashes: an instance URL ending in "/" with version "/v1/" gives
    /// base + "/services/data/v1/" + path.
    /// </summary>
    private static string BuildUrl(string instanceUrl, string version, string path)
    {
        var baseUrl = instanceUrl.TrimEnd('/');
        var ver     = version.TrimStart('/').TrimEnd('/');
        return $"{baseUrl}/services/data/{ver}/{path}";
    }

    private static void ApplyAuth(HttpRequestMessage req, string token)
    {
        // Set on the request rather than the client's default headers, so callers sharing one
        // HttpClient can use different tokens.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    // Salesforce returns errors as an array of {statusCode, message, fields} objects.
    private static object[]? TryParseErrors(string body)
    {
        try
        {
            // Each element comes back as a JsonElement; a JSON object or malformed body throws and
            // falls to the catch.
            return JsonSerializer.Deserialize<object[]>(body, _jsonOpts);
        }
        catch (JsonException jex)
        {
            _log.LogDebug(jex, "[salesforce] Error array parse failed.");
            return null;
        }
    }

    // Returns (true, null) on success; (false, error) when the JSON is invalid.
    public static (bool ok, string? error) MergeExtraFields(
        string? extraFieldsJson, Dictionary<string, object?> target)
    {
        // Empty or whitespace input counts as success and leaves target unchanged.
        if (string.IsNullOrWhiteSpace(extraFieldsJson)) return (true, null);
        try
        {
            var extras = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(extraFieldsJson, _jsonOpts);
            // The JSON literal null deserializes to null and is also treated as success.
            if (extras is null) return (true, null);
            foreach (var kv in extras)
                target[kv.Key] = kv.Value;
            return (true, null);
        }
        catch (JsonException jex)
        {
            _log.LogDebug(jex, "[salesforce] Extra fields JSON parse failed.");
            return (false, "Extra Fields JSON is invalid. Check the JSON syntax.");
        }
    }

    // Salesforce createSobject response: { id, success, errors[] }
    private sealed class SfCreateResponse
    {
        [JsonPropertyName("id")]       public string?   Id      { get; init; }
        /// <summary>
        /// Defaults to false when the body lacks "success", so such a 2xx response is treated as a
        /// rejection.
        /// </summary>
        [JsonPropertyName("success")]  public bool      Success { get; init; }
        [JsonPropertyName("errors")]   public object[]? Errors  { get; init; }
    }
}

/// <summary>Result of a Salesforce create operation.</summary>
internal sealed record SalesforceCreateResult(
    bool Ok, string? Id, object[]? Errors, string? ErrorMessage);

/// <summary>Result of a Salesforce update operation.</summary>
internal sealed record SalesforceUpdateResult(
    bool Ok, string? ErrorMessage);
