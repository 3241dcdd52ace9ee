/*
 * Runs one workflow step that sends an HTTP request built from node settings and returns the
 * response as the step outcome. ExecuteAsync resolves the URL, body and headers through
 * ResolveSettingWithGlobalVariablesAsync, optionally merges the node's input into a JSON body via
 * MergeJson, then calls ApplyAuth, which may first post to an OAuth2 token endpoint through
 * FetchOAuth2TokenAsync. Each execution creates its own HttpClient over
 * SharedHttpHandler.Instance, so headers set during one run stay off other runs. Auth, timeout,
 * transport and HTTP status errors become failed outcomes, while bad extra headers or merge errors
 * are only logged and skipped.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
namespace Dalsavik.Connector.Http;

/// <summary>
/// Executes HTTP requests against the user's actual API endpoints.
/// This is the primary bridge between Dalsavik workflows and the outside world.
/// Supports all HTTP methods, Bearer / Basic / API-Key authentication,
/// OAuth2 client-credentials token fetch, custom headers, and JSON body merge.
/// </summary>
public sealed class HttpRequestExecutor : CapabilityExecutor
{
    public override string ConnectorId => "http";
    public override string CapabilityId => "request";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s    = node.Settings;
        var input = ResolveInput(node, ctx);

        var url = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("url")?.ToString(), input, ctx, ct);
        var method  = s.GetValueOrDefault("method")?.ToString()  ?? "GET";
        // A missing or non-numeric timeoutMs, such as "abc", falls back to 15000 ms.
        var timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15_000;
        // Merging is on by default; only the exact string "false" turns it off, so "False" or an
        // absent setting leaves it on.
        var mergeInput = s.GetValueOrDefault("mergeInput")?.ToString() != "false";

        Logger.LogDebug(
            "[http.request] Entry — node='{NodeId}' method={Method} url='{Url}' timeout={Timeout}ms device='{Device}'",
            node.NodeId, method, url, timeout, device.DisplayName);

        // This check runs before the test-mode branch, so a node without a URL fails even in test
        // mode.
        if (string.IsNullOrWhiteSpace(url))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "URL is required.");
        }

        // ── TEST MODE: skip the actual HTTP call and return a stubbed success.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Test)
        {
            // Test mode returns a fixed 200 with an empty JSON body and a testModeStub flag, so no
            // request, auth or token fetch takes place.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                status       = 200,
                body         = "{}",
                headers      = new { },
                success      = true,
                testModeStub = true
            });
        }

        // Body for non-GET requests
        var bodyTemplate = s.GetValueOrDefault("body")?.ToString();
        // A missing body setting becomes "{}", giving the merge an empty object to fill.
        var body = (await ResolveSettingWithGlobalVariablesAsync(bodyTemplate, input, ctx, ct)) ?? "{}";

        // Merge upstream data into JSON body
        if (mergeInput && input is not null && method != "GET")
        {
            try
            {
                // A string input is taken as JSON text as it stands; any other object is
                // serialized first. If the string is not valid JSON, MergeJson returns the body
                // unchanged.
                string jsonInputStr = input is string str ? str : System.Text.Json.JsonSerializer.Serialize(input);
                body = MergeJson(body, jsonInputStr);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "[http.request] Body merge failed for node '{Id}' — using raw body.", node.NodeId);
            }
        }

        // disposeHandler: false lets the using block dispose this client without closing the
        // shared handler that other requests still use.
        using var client = new HttpClient(Dalsavik.Core.Connectors.SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeout) };

        // ── Apply authentication ──────────────────────────────────────────
        try
        {
            // Any exception from auth, including an unreachable token endpoint or a non-JSON token
            // response, ends the step here before the main request is sent.
            await ApplyAuth(client, s.GetValueOrDefault("authMode")?.ToString() ?? "none", s, input, ctx, ct);
        }
        catch (Exception authEx)
        {
            Logger.LogWarning(authEx, "[http.request] Auth error for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Authentication failed. Check your credentials and try again.", authEx,
                            Microsoft.Extensions.Logging.LogLevel.Warning);
        }

        // ── Append custom headers ─────────────────────────────────────────
        var extraHeadersProp = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("extraHeaders")?.ToString(), input, ctx, ct);
        if (!string.IsNullOrWhiteSpace(extraHeadersProp))
        {
            try
            {
                // The setting must be a JSON object whose values are strings; a number value makes
                // GetString throw, and headers added before that property stay on the client.
                var hdrs = System.Text.Json.JsonDocument.Parse(extraHeadersProp);
                foreach (var prop in hdrs.RootElement.EnumerateObject())
                    client.DefaultRequestHeaders.TryAddWithoutValidation(prop.Name, prop.Value.GetString());
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex,
                    "[http.request] extraHeaders parse failed for node '{Id}' — skipping custom headers.", node.NodeId);
            }
        }

        // ── Execute ───────────────────────────────────────────────────────
        try
        {
            // GET and DELETE are sent without content; every other method name carries the body as
            // UTF-8 application/json.
            var msg = method switch
            {
                "GET" or "DELETE" => new HttpRequestMessage(new HttpMethod(method), url),
                _ => new HttpRequestMessage(new HttpMethod(method), url) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") }
            };

            var resp = await client.SendAsync(msg, ct);
            var respBody = await resp.Content.ReadAsStringAsync(ct);

            // Try to parse as JSON — fall back to raw string
            object? parsed = null;
            // For JSON responses the parsed root element becomes the output body; plain text or
            // HTML is passed on as the raw string.
            try { parsed = System.Text.Json.JsonDocument.Parse(respBody).RootElement; }
            catch (System.Text.Json.JsonException ex)
            {
                Logger.LogDebug(ex, "[http.request] Response body is not JSON for node '{NodeId}' — using raw string.", node.NodeId);
                parsed = respBody;
            }

            // Treat 4xx / 5xx as a step FAILURE — otherwise the engine logs the
            // node as "OK" and downstream success branches keep wiring legitimate
            // user actions, which makes debugging a remote 401/500 silent.
            if (!resp.IsSuccessStatusCode)
            {
                // Non-success responses fail with the raw body text, not the parsed form.
                return FailHttp(node, resp.StatusCode, respBody,
                                HttpUserMessage(resp.StatusCode, "complete the HTTP request"));
            }

            // resp.Headers holds only response headers, so content headers such as Content-Type
            // are absent; repeated values are joined with ", ".
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                status  = (int)resp.StatusCode,
                body    = parsed,
                headers = resp.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value))
            });
        }
        catch (TaskCanceledException timeoutEx)
        {
            // HttpClient reports an elapsed Timeout as TaskCanceledException, which is why this
            // case is matched before the general handler.
            Logger.LogWarning(timeoutEx, "[http.request] Request timed out for node '{NodeId}' after {Timeout}ms.", node.NodeId, timeout);
            return FailUser(node, "The HTTP request timed out. Try increasing timeoutMs or check the endpoint.", timeoutEx,
                            Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[http.request] HTTP error for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to complete the HTTP request. Please check the URL and connection.", ex,
                            Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }

    // ── Authentication builder ────────────────────────────────────────────
    private async Task ApplyAuth(HttpClient client, string authMode, Dictionary<string, object> s, object? input, ExecutionContext ctx, CancellationToken ct)
    {
        // authMode values are matched case-sensitively; unknown values such as "Bearer" or "none"
        // add no auth header.
        switch (authMode)
        {
            case "apikey":
                // Only the key value goes through variable resolution; the header name is used as
                // written, and a blank key adds no header.
                var hdr = s.GetValueOrDefault("apiKeyHeader")?.ToString() ?? "X-Api-Key";
                var key = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiKeyValue")?.ToString(), input, ctx, ct);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation(hdr, key);
                }
                break;

            case "bearer":
                var token = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("bearerToken")?.ToString(), input, ctx, ct);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                break;

            case "basic":
                var user = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicUser")?.ToString(), input, ctx, ct) ?? string.Empty;
                var pass = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("basicPass")?.ToString(), input, ctx, ct) ?? string.Empty;
                // Basic always sets a header, even when both parts are blank; user "u" and pass
                // "p" are joined as "u:p" before Base64 encoding.
                var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{user}:{pass}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", b64);
                break;

            case "oauth2":
                // A null token, whether from missing settings, a rejected request or no
                // access_token, leaves the request without auth and raises no error.
                var accessToken = await FetchOAuth2TokenAsync(s, ct);
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Performs a client-credentials grant, posting form fields to the token URL on every call;
    /// these settings are read raw, without variable resolution.
    /// </summary>
    private static async Task<string?> FetchOAuth2TokenAsync(Dictionary<string, object> s, CancellationToken ct)
    {
        var tokenUrl    = s.GetValueOrDefault("oauth2TokenUrl")?.ToString();
        var clientId    = s.GetValueOrDefault("oauth2ClientId")?.ToString();

        if (string.IsNullOrWhiteSpace(tokenUrl) || string.IsNullOrWhiteSpace(clientId))
            return null;

        var tokenBody = new Dictionary<string, string>
        {
            ["grant_type"]    = "client_credentials",
            ["client_id"]     = clientId,
            ["client_secret"] = s.GetValueOrDefault("oauth2ClientSecret")?.ToString() ?? string.Empty,
        };

        var scope = s.GetValueOrDefault("oauth2Scope")?.ToString();
        if (!string.IsNullOrWhiteSpace(scope)) tokenBody["scope"] = scope;

        using var http = new HttpClient(Dalsavik.Core.Connectors.SharedHttpHandler.Instance, disposeHandler: false);
        using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(tokenBody), ct);
        // A rejected token request returns null rather than throwing, while a 2xx response with a
        // non-JSON body throws from Parse and surfaces as an auth failure.
        if (!resp.IsSuccessStatusCode) return null;
        var json = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // GetString throws if access_token is present but not a string.
        return json.RootElement.TryGetProperty("access_token", out var at) ? at.GetString() : null;
    }

    // ── JSON body merge (input overrides body keys) ───────────────────────
    private string MergeJson(string body, string inputJson)
    {
        try
        {
            // Merges top-level keys only: body {"a":1,"b":{"x":1}} with input {"b":2} gives
            // {"a":1,"b":2}, replacing nested objects wholesale. A body that is not a JSON object,
            // such as an array, is returned unchanged.
            var b = System.Text.Json.JsonDocument.Parse(body).RootElement;
            if (b.ValueKind != System.Text.Json.JsonValueKind.Object)
                return body;
            var i = System.Text.Json.JsonDocument.Parse(inputJson).RootElement;
            var dict = new Dictionary<string, System.Text.Json.JsonElement>();

            if (b.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var p in b.EnumerateObject()) dict[p.Name] = p.Value;
            // Input that is not an object, such as an array or number, contributes nothing, and
            // the body's keys are reserialized alone.
            if (i.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var p in i.EnumerateObject()) dict[p.Name] = p.Value; // input wins

            return System.Text.Json.JsonSerializer.Serialize(dict);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Invalid JSON in either the body or the input lands here and keeps the body exactly
            // as resolved.
            Logger.LogDebug(ex, "[http.request] MergeJson failed — returning original body.");
            return body;
        }
    }
}
