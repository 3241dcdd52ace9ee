/*
 * Runs the "sendMessage" capability. It reads the node settings, fills an empty message or channel
 * from an upstream JSON object, and returns a canned result in dry-run mode. Otherwise it
 * validates the message and credentials. It then posts through the webhook URL if one is set, or
 * else through the platform's REST endpoint with a bearer token. Both paths build a
 * platform-shaped JSON payload, send it through a short-lived HttpClient over a shared handler
 * with a 15-second timeout, and turn any non-success status into a failure. They also pull a
 * message id from the response body with TryExtractId.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalsavik.Connector.Messaging;

public sealed class SendMessageExecutor : CapabilityExecutor
{
    /// <summary>
    /// TryExtractId is static and cannot use an instance logger, so it logs here. NullLogger
    /// discards every entry, so its debug message is never recorded.
    /// </summary>
    private static readonly ILogger _extractLog = NullLogger.Instance;

    public override string ConnectorId => "messaging";
    public override string CapabilityId => "sendMessage";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        // A missing key or a null value falls back to the same defaults the connector definition
        // declares. Empty strings mean "not set" for the later checks.
        var platform   = node.Settings.GetValueOrDefault("platform")?.ToString()   ?? "slack";
        var webhookUrl = node.Settings.GetValueOrDefault("webhookUrl")?.ToString() ?? "";
        var apiToken   = node.Settings.GetValueOrDefault("apiToken")?.ToString()   ?? "";
        var channel    = node.Settings.GetValueOrDefault("channel")?.ToString()    ?? "";
        var message    = node.Settings.GetValueOrDefault("message")?.ToString()    ?? "";
        var username   = node.Settings.GetValueOrDefault("username")?.ToString()   ?? "Dalsavik";
        var iconEmoji  = node.Settings.GetValueOrDefault("iconEmoji")?.ToString()  ?? ":robot_face:";

        // Override from upstream input
        var input = ResolveInput(node, ctx);
        // Input only fills settings that are empty, and only when it is a JsonElement object. For
        // example, with an empty message setting and input {"message":"Disk full"}, message
        // becomes "Disk full". A JSON null property returns null from GetString, so the ?? keeps
        // the empty value.
        if (input is JsonElement inp && inp.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(message) && inp.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
            if (string.IsNullOrEmpty(channel) && inp.TryGetProperty("channel", out var c)) channel = c.GetString() ?? channel;
        }

        // Dry run returns before any validation. It succeeds even with no message or credentials,
        // and reports "#general" when no channel is set.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                messageId = "dryrun-msg-001", channel = string.IsNullOrEmpty(channel) ? "#general" : channel,
                timestamp = DateTime.UtcNow.ToString("O"), ok = true, dryRun = true
            });

        // The check uses whitespace, while the input override used emptiness. A setting of "  " is
        // not replaced by input and then fails here.
        if (string.IsNullOrWhiteSpace(message))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Message text is required.");
        if (string.IsNullOrWhiteSpace(webhookUrl) && string.IsNullOrWhiteSpace(apiToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Either Webhook URL or API Token is required.");

        try
        {
            // The webhook takes priority. When both are set, the API token is ignored.
            if (!string.IsNullOrWhiteSpace(webhookUrl))
                return await SendViaWebhook(node, platform, webhookUrl, channel, message, username, iconEmoji, ct);
            else
                return await SendViaApi(node, platform, apiToken, channel, message, username, ct);
        }
        catch (Exception ex)
        {
            // Don't leak the webhook/API URL the user may have pasted into the
            // exception message — describe the action generically instead.
            return FailUser(node,
                "Unable to send the message. Check the platform settings and webhook URL.",
                ex);
        }
    }

    private async Task<StepOutcome> SendViaWebhook(NodeInstance node, string platform,
        string webhookUrl, string channel, string message, string username, string iconEmoji,
        CancellationToken ct)
    {
        // A switch on platform selects the payload shape. "teams" sends an Adaptive Card with one
        // wrapping TextBlock. "discord" sends content and username. Any other value gets the Slack
        // shape, the only one that carries channel and icon_emoji.
        object payload = platform switch
        {
            "teams" => new
            {
                type = "message",
                attachments = new[]
                {
                    new { contentType = "application/vnd.microsoft.card.adaptive",
                          content = new { type = "AdaptiveCard", version = "1.4",
                                          body = new[] { new { type = "TextBlock", text = message, wrap = true } } } }
                }
            },
            "discord" => new { content = message, username },
            _         => new { text = message, channel, username, icon_emoji = iconEmoji }
        };

        // Setting disposeHandler to false keeps the shared handler alive when this per-call client
        // is disposed. A timeout throws inside ExecuteAsync's try block, so it ends in the generic
        // FailUser result.
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) };
        using var resp = await http.PostAsJsonAsync(webhookUrl, payload, ct);
        // The body is read before the status check because both the failure path (FailHttp) and id
        // extraction need it.
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
            return FailHttp(node, resp.StatusCode, body,
                HttpUserMessage(resp.StatusCode, "send the message"));

        // A body that is not JSON yields an empty id and still counts as success. When no channel
        // is set, the result reports "(webhook)" because the webhook itself fixes the destination.
        var id = TryExtractId(body, platform);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            messageId = id, channel = string.IsNullOrEmpty(channel) ? "(webhook)" : channel,
            timestamp = DateTime.UtcNow.ToString("O"), ok = true
        });
    }

    private async Task<StepOutcome> SendViaApi(NodeInstance node, string platform,
        string apiToken, string channel, string message, string username, CancellationToken ct)
    {
        // Every API shape puts the channel in either the URL or the payload, so it is required on
        // this path.
        if (string.IsNullOrWhiteSpace(channel))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Channel ID is required when using API token (not webhook).");

        string url; object payload;
        // The channel becomes a path segment for Discord and Teams, and a body field for Slack.
        // For example, "discord" with channel "123" posts to the base URL followed by
        // "/channels/123/messages".
        switch (platform)
        {
            case "discord":
                url = $"{MessagingApi.BaseUrl(node.Settings, platform)}/channels/{channel}/messages";
                payload = new { content = message };
                break;
            case "teams":
                url = $"{MessagingApi.BaseUrl(node.Settings, platform)}/teams/{channel}/channels/messages";
                payload = new { body = new { contentType = "text", content = message } };
                break;
            default: // slack
                url = $"{MessagingApi.BaseUrl(node.Settings, platform)}/chat.postMessage";
                payload = new { channel, text = message, username };
                break;
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The bearer token goes on this request rather than on a client, so nothing token-related
        // stays on the shared handler between calls.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        req.Content = JsonContent.Create(payload);

        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) };
        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
            return FailHttp(node, resp.StatusCode, body,
                HttpUserMessage(resp.StatusCode, "send the message"));

        // Only the exact lowercase names "slack", "discord" and "teams" produce an id. A platform
        // such as "SLACK" still posts to the Slack endpoint through the default branch, but gets
        // an empty messageId.
        var id = TryExtractId(body, platform);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            messageId = id, channel, timestamp = DateTime.UtcNow.ToString("O"), ok = true
        });
    }

    // Slack → ts, Discord → id, Teams Graph → id.
    internal static string TryExtractId(string body, string platform)
    {
        // Only JSON parse errors are caught here. An empty body or plain-text body is one of them,
        // and ends up as an empty id.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // For example, a body of {"ts":"1700.1"} with "slack" returns "1700.1", and a body
            // without the expected property returns "".
            return platform switch
            {
                "slack" => doc.RootElement.TryGetProperty("ts", out var tsEl)
                    ? tsEl.GetString() ?? ""
                    : "",
                "discord" => doc.RootElement.TryGetProperty("id", out var idEl)
                    ? idEl.GetString() ?? ""
                    : "",
                "teams" => doc.RootElement.TryGetProperty("id", out var teamsIdEl)
                    ? teamsIdEl.GetString() ?? ""
                    : "",
                _ => ""
            };
        }
        catch (JsonException ex)
        {
            // Best-effort id extraction — a non-JSON body just yields an empty id.
            _extractLog.LogDebug(ex, "[messaging.sendMessage] TryExtractId parse failed for platform '{Platform}'.", platform);
            // The caller still reports ok = true, with messageId set to "".
            return "";
        }
    }

}
