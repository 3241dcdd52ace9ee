/*
 * Sends an HTTP request built from node settings to a configured URL and returns the status code,
 * success flag and response body as the step output. ExecuteAsync reads the URL, method, payload
 * template, headers, timeout and auth settings. It returns early for a missing URL or a dry run,
 * then takes the body from the resolved template, the raw input or an empty JSON object. It builds
 * a per-call HttpClient over a shared handler, adds auth through ApplyAuth and any custom headers,
 * and turns timeouts and other errors into failed outcomes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

/// <summary>
/// Automation executor for '<c>webhookCaller</c>' — performs an outbound HTTP request to an external URL and returns the
/// response. Useful for forwarding workflow events to third-party services (Zapier, n8n, Slack webhooks, etc.).
/// </summary>
public sealed class WebhookCallerExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "automation";

    /// <inheritdoc/>
    public override string CapabilityId => "webhookCaller";

    /// <inheritdoc/>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        Dictionary<string, object?> settings = node.Settings;
        string url = settings.GetValueOrDefault("url")?.ToString() ?? string.Empty;
        // The method defaults to POST and is uppercased, so "get" is sent as GET.
        string method = (settings.GetValueOrDefault("method")?.ToString() ?? "POST").ToUpperInvariant();
        string payloadTemplate = settings.GetValueOrDefault("payloadTemplate")?.ToString() ?? string.Empty;
        // The headers setting is expected to be a JSON object string; "{}" means no custom
        // headers.
        string headersJson = settings.GetValueOrDefault("headers")?.ToString() ?? "{}";

        Logger.LogDebug("[automation.webhook] Entry — node='{NodeId}' method={Method} url='{Url}'", node.NodeId, method, url);

        // Anything other than a positive integer falls back to 5000 ms.
        int timeoutMs = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out int to) && to > 0 ? to : 5000;
        // This is an exact, case-sensitive match against the string "true".
        bool includeInput = settings.GetValueOrDefault("includeInput")?.ToString() == "true";
        string authMode = settings.GetValueOrDefault("authMode")?.ToString() ?? "none";
        string authToken = settings.GetValueOrDefault("authToken")?.ToString() ?? string.Empty;

        object? input = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(url))
        {
            // The URL check runs before the dry-run check, so a dry run with no URL still fails.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WebhookCaller: 'url' is required.");
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // A dry run returns a canned 200 response without sending anything.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { statusCode = 200, success = true, body = "{}", dryRun = true });
        }

        // Resolve payload body
        string body;
        if (!string.IsNullOrWhiteSpace(payloadTemplate))
        {
            // The template is resolved against the input and global variables; a null result sends
            // the raw template unchanged.
            string? resolved = await ResolveSettingWithGlobalVariablesAsync(payloadTemplate, input, ctx, ct);
            body = resolved ?? payloadTemplate;
        }
        else if (includeInput)
        {
            // A string input is sent as-is; any other input is serialized to JSON, so a null input
            // becomes the text null.
            body = input switch
            {
                string s => s,
                _ => JsonSerializer.Serialize(input),
            };
        }
        else
        {
            body = "{}";
        }

        // Share the handler across requests — creating a new HttpClient handler per call exhausts socket handles.
        // The handler is shared, so disposing this client must not dispose it.
        using HttpClient http = new(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        // Auth goes on the client's default headers, so it is applied to the request sent below.
        ApplyAuth(http, authMode, authToken);

        // Forward custom headers declared in settings (JSON object: {"Header-Name":"value"}).
        if (!string.IsNullOrWhiteSpace(headersJson) && headersJson != "{}")
        {
            try
            {
                // Each property becomes a header; TryAddWithoutValidation skips format checks and
                // returns false for names it cannot add, which are then silently dropped.
                foreach (var el in JsonDocument.Parse(headersJson).RootElement.EnumerateObject())
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation(el.Name, el.Value.GetString());
                }
            }
            catch (System.Text.Json.JsonException jex)
            {
                Logger.LogDebug(jex, "[automation.webhookCaller] Malformed headers JSON — skipping custom headers.");
            }
        }

        try
        {
            // The content type is always application/json, and a body is attached whatever the
            // method.
            StringContent httpBody = new(body, Encoding.UTF8, "application/json");
            HttpRequestMessage request = new(new HttpMethod(method), url) { Content = httpBody };
            // SendAsync does not throw for 4xx or 5xx responses, so those return Ok with success
            // false and the response body.
            HttpResponseMessage response = await http.SendAsync(request, ct);
            string responseBody = await response.Content.ReadAsStringAsync(ct);

            return StepOutcome.Ok(
                node.NodeId, node.NodeType, node.Label,
                new
                {
                    statusCode = (int)response.StatusCode,
                    success = response.IsSuccessStatusCode,
                    body = responseBody,
                });
        }
        catch (TaskCanceledException tex)
        {
            // HttpClient reports an expired Timeout as TaskCanceledException, so this path returns
            // a failed step that names the timeout.
            Logger.LogWarning(tex, "[automation.webhookCaller] Request timed out for node '{NodeId}' after {Timeout}ms.", node.NodeId, timeoutMs);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"WebhookCaller: request timed out after {timeoutMs}ms.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.webhookCaller] HTTP error for node '{NodeId}'.", node.NodeId);
            // Any other error, such as a malformed URL, an invalid method token or a refused
            // connection, becomes a failed step with a user-facing message.
            return FailUser(node, "Unable to call the webhook. Check URL, method, and network connectivity.", ex);
        }
    }

    private static void ApplyAuth(HttpClient http, string authMode, string token)
    {
        // An empty token adds no auth header, whatever the mode.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Modes are matched case-sensitively; "bearer" sets Authorization to Bearer plus the
        // token, "apikey" adds X-Api-Key, and any other value adds nothing.
        switch (authMode)
        {
            case "bearer":
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                break;
            case "apikey":
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", token);
                break;
        }
    }
}
