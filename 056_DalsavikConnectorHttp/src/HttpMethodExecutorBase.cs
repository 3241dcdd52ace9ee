/*
 * Sends one HTTP request for a workflow node, built from the node's settings dictionary, and turns
 * the reply into a step outcome. ExecuteAsync reads the URL, timeout and merge flag, resolves the
 * upstream input, and in dry-run mode returns a mocked success without touching the network.
 * Otherwise it merges that input into the JSON body through MergeJson and sets auth headers
 * through ApplyAuth, which calls FetchOAuth2TokenAsync in oauth2 mode. It then adds extra headers
 * and sends the request. Each call builds its own HttpClient over a shared handler, so headers set
 * on DefaultRequestHeaders apply only to that one request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Http;

/// <summary>
/// Shared base for HTTP method executors that send a request body (POST, PUT).
/// Implements resolveInput body merging, auth modes (none/apikey/bearer/basic/oauth2),
/// timeout, and structured HTTP error handling.
/// Concrete subclasses declare their HTTP method and CapabilityId.
/// </summary>
public abstract class HttpMethodExecutorBase : CapabilityExecutor
{
    public override string ConnectorId => "http";

    protected abstract string HttpMethod { get; }
    protected abstract bool HasBody { get; }

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        var url = s.GetValueOrDefault("url")?.ToString();
        // A missing or non-numeric setting falls back to 15000 ms, so "abc" gives a 15-second
        // limit.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15_000;
        // Merging stays on unless the setting's text is exactly the lowercase string "false"; a
        // missing setting also leaves it on.
        var mergeInput = s.GetValueOrDefault("mergeInput")?.ToString() != "false";

        // Resolve the runtime input before validating.
        var resolvedInput = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "URL is required.");

        // ── DryRun mode ───────────────────────────────────────────────────────
        //
        // No request is sent; a mocked success outcome is returned:
        //   { statusCode, body, headers, ok, mocked }
        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.DryRun)
        {
            // This returns before auth, so no OAuth token is fetched and no header is built in
            // dry-run mode; the mocked flag marks the result as synthetic.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                statusCode = 200,
                body       = "{}",
                headers    = new { },
                ok         = true,
                mocked     = true,
            });
        }

        // When HasBody is false this value is never sent, because request content is only attached
        // under the same flag.
        var bodyJson = "{}";
        if (HasBody)
        {
            bodyJson = s.GetValueOrDefault("body")?.ToString() ?? "{}";
            // Merge resolved pipeline input into the body when mergeInput is enabled.
            if (mergeInput && resolvedInput != null)
            {
                try
                {
                    // A string input is taken as JSON text as it stands; if it is not valid JSON,
                    // MergeJson catches the parse error and the body setting is kept unchanged.
                    var upstreamJson = resolvedInput switch
                    {
                        string str    => str,
                        _ => JsonSerializer.Serialize(resolvedInput),
                    };
                    bodyJson = MergeJson(bodyJson, upstreamJson);
                }
                catch (Exception mergeEx)
                {
                    // Reached mainly when serializing a non-string input throws; the body setting
                    // is then sent without the upstream data.
                    Logger.LogDebug(mergeEx,
                        "[http.{Method}] Body merge failed for node '{Id}' — using raw body.",
                        HttpMethod, node.NodeId);
                }
            }
        }

        // disposeHandler is false so that disposing this per-call client leaves the shared handler
        // usable by other calls.
        using var client = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
            { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };

        try
        {
            // A missing authMode becomes "none", and any mode the switch does not list adds no
            // header.
            await ApplyAuth(client, s.GetValueOrDefault("authMode")?.ToString() ?? "none", s, ct);
        }
        catch (Exception authEx)
        {
            Logger.LogWarning(authEx, "[http.{Method}] Auth error for node '{NodeId}'.", HttpMethod, node.NodeId);
            // Token-endpoint failures, including a non-JSON token reply, end up here, so the main
            // request is never sent.
            return FailUser(node, "Authentication failed. Check your credentials and try again.", authEx);
        }

        var extraHeaders = s.GetValueOrDefault("extraHeaders")?.ToString();
        if (!string.IsNullOrWhiteSpace(extraHeaders))
        {
            try
            {
                // A header whose value is not a JSON string makes GetString throw, for example
                // {"X-Count": 5}; headers added before that point stay on the client.
                foreach (var h in JsonDocument.Parse(extraHeaders).RootElement.EnumerateObject())
                    client.DefaultRequestHeaders.TryAddWithoutValidation(h.Name, h.Value.GetString());
            }
            catch (Exception hdrEx)
            {
                Logger.LogDebug(hdrEx,
                    "[http.{Method}] extraHeaders parse failed for node '{Id}' — skipping.",
                    HttpMethod, node.NodeId);
            }
        }

        try
        {
            // An invalid or relative URL throws here and falls to the general catch below.
            using var request = new HttpRequestMessage(new HttpMethod(HttpMethod), url);
            if (HasBody)
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using var resp = await client.SendAsync(request, ct);
            // SendAsync already buffered the content within the client timeout, so this read
            // returns the full body text.
            var respBody = await resp.Content.ReadAsStringAsync(ct);

            object? parsedBody = null;
            // An empty or non-JSON body, such as plain text or "", keeps the raw string as the
            // output body.
            try   { parsedBody = JsonDocument.Parse(respBody).RootElement; }
            catch (JsonException parseEx)
            {
                Logger.LogDebug(parseEx,
                    "[http.{Method}] Response body is not JSON for node '{NodeId}' — using raw string.",
                    HttpMethod, node.NodeId);
                parsedBody = respBody;
            }

            // On a non-success status the raw text goes to FailHttp, and parsedBody is not used.
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, respBody,
                    CapabilityExecutor.HttpUserMessage(resp.StatusCode, "complete the HTTP request"));

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                statusCode = (int)resp.StatusCode,
                body       = parsedBody,
                headers    = resp.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                ok         = true,
            });
        }
        catch (TaskCanceledException timeoutEx)
        {
            // HttpClient reports its own timeout as TaskCanceledException; a cancellation through
            // ct also lands here and gets the same timeout message.
            Logger.LogWarning(timeoutEx,
                "[http.{Method}] Request timed out for node '{NodeId}' after {Timeout}ms.",
                HttpMethod, node.NodeId, timeoutMs);
            return FailUser(node, "The HTTP request timed out. Try increasing timeoutMs or check the endpoint.", timeoutEx);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[http.{Method}] HTTP error for node '{NodeId}'.", HttpMethod, node.NodeId);
            return FailUser(node, "Unable to complete the HTTP request. Please check the URL and connection.", ex);
        }
    }

    private static async Task ApplyAuth(
        HttpClient client,
        string authMode,
        Dictionary<string, object> s,
        CancellationToken ct)
    {
        switch (authMode)
        {
            case "apikey":
                // The header name defaults to X-Api-Key, and a blank key value adds no header at
                // all.
                var hdr = s.GetValueOrDefault("apiKeyHeader")?.ToString() ?? "X-Api-Key";
                var val = s.GetValueOrDefault("apiKeyValue")?.ToString();
                if (!string.IsNullOrWhiteSpace(val))
                    client.DefaultRequestHeaders.TryAddWithoutValidation(hdr, val);
                break;

            case "bearer":
                var token = s.GetValueOrDefault("bearerToken")?.ToString();
                if (!string.IsNullOrWhiteSpace(token))
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                break;

            case "basic":
                var user  = s.GetValueOrDefault("basicUser")?.ToString() ?? "";
                var pass  = s.GetValueOrDefault("basicPass")?.ToString() ?? "";
                // Unlike the other modes, this sets the header even when user and password are
                // empty, encoding ":" alone.
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{pass}")));
                break;

            case "oauth2":
                // A null token, from missing settings or a rejected token request, leaves the
                // request without an Authorization header.
                var accessToken = await FetchOAuth2TokenAsync(s, ct);
                if (!string.IsNullOrWhiteSpace(accessToken))
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", accessToken);
                break;
        }
    }

    /// <summary>
    /// Runs a client-credentials token request and returns access_token, or null when tokenUrl or
    /// clientId is blank, the endpoint answers non-success, or the field is absent.
    /// </summary>
    private static async Task<string?> FetchOAuth2TokenAsync(
        Dictionary<string, object> s, CancellationToken ct)
    {
        var tokenUrl     = s.GetValueOrDefault("oauth2TokenUrl")?.ToString();
        var clientId     = s.GetValueOrDefault("oauth2ClientId")?.ToString();
        var clientSecret = s.GetValueOrDefault("oauth2ClientSecret")?.ToString();
        var scope        = s.GetValueOrDefault("oauth2Scope")?.ToString();

        if (string.IsNullOrWhiteSpace(tokenUrl) || string.IsNullOrWhiteSpace(clientId))
            return null;

        var form = new Dictionary<string, string>
        {
            ["grant_type"]    = "client_credentials",
            ["client_id"]     = clientId,
            ["client_secret"] = clientSecret ?? string.Empty,
        };
        // Scope is added only when it is non-blank, so the endpoint applies its own default
        // otherwise.
        if (!string.IsNullOrWhiteSpace(scope)) form["scope"] = scope;

        // No Timeout is set here, so HttpClient's default applies rather than the node's
        // timeoutMs.
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false);
        using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(form), ct);
        if (!resp.IsSuccessStatusCode) return null;

        var json = await resp.Content.ReadAsStringAsync(ct);
        // A non-JSON reply throws JsonException here, and ApplyAuth's caller reports it as an
        // authentication failure.
        var doc  = JsonDocument.Parse(json).RootElement;
        return doc.TryGetProperty("access_token", out var t) ? t.GetString() : null;
    }

    /// <summary>
    /// This is a shallow merge in which b's top-level keys overwrite a's, so {"x":1,"y":2} with
    /// {"y":3} gives {"x":1,"y":3}. An a that is not an object is returned unchanged; a b that is
    /// not an object is dropped, so an array input yields only a's keys.
    /// </summary>
    private string MergeJson(string a, string b)
    {
        try
        {
            var ea = JsonDocument.Parse(a).RootElement;
            if (ea.ValueKind != JsonValueKind.Object)
                return a;
            var eb = JsonDocument.Parse(b).RootElement;
            var obj = new Dictionary<string, JsonElement>();
            if (ea.ValueKind == JsonValueKind.Object)
                foreach (var p in ea.EnumerateObject()) obj[p.Name] = p.Value;
            if (eb.ValueKind == JsonValueKind.Object)
                foreach (var p in eb.EnumerateObject()) obj[p.Name] = p.Value;
            return JsonSerializer.Serialize(obj);
        }
        catch (JsonException mergeEx)
        {
            // Catches a parse failure in either input, so for example a plain-text b of "hello"
            // returns a unchanged.
            Logger.LogDebug(mergeEx, "[http.{Method}] MergeJson failed — returning original body.", HttpMethod);
            return a;
        }
    }
}
