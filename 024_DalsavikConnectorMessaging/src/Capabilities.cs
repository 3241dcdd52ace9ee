/*
 * Implements three messaging capabilities as CapabilityExecutor subclasses: sending a formatted
 * card, reading recent channel messages, and creating a channel. Each one reads its options from
 * node.Settings, returns canned data in dry-run mode before checking credentials, and then makes
 * HTTP calls whose URL and JSON shape depend on the "platform" setting. Any platform value other
 * than "teams" or "discord" takes the Slack path. Every call uses a short-lived HttpClient over
 * SharedHttpHandler.Instance with disposeHandler false, so the shared handler outlives each
 * client. HTTP error statuses become FailHttp outcomes and exceptions become FailUser outcomes
 * instead of propagating.
 */
#pragma warning disable CS1591
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Messaging;

/// <summary>
/// Sends a rich interactive message with blocks/cards via Slack Blocks API, Teams Adaptive Cards, or Discord Embeds.
/// </summary>
public sealed class SendRichMessageExecutor : CapabilityExecutor
{
    public override string ConnectorId => "messaging";
    public override string CapabilityId => "sendRichMessage";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // Because the switches below only recognise "teams" and "discord", a misspelled or
        // differently cased value gets the Slack payload and the Slack endpoint.
        string platform = s.GetValueOrDefault("platform")?.ToString() ?? "slack";
        string webhookUrl = s.GetValueOrDefault("webhookUrl")?.ToString() ?? "";
        string apiToken = s.GetValueOrDefault("apiToken")?.ToString() ?? "";
        string channel = s.GetValueOrDefault("channel")?.ToString() ?? "";
        string title = s.GetValueOrDefault("title")?.ToString() ?? "Notification";
        string color = s.GetValueOrDefault("color")?.ToString() ?? "#0ea5e9";
        // The default "[]" also marks that no fields were configured, which is what lets an
        // upstream input supply them further down.
        string fieldsJson = s.GetValueOrDefault("fields")?.ToString() ?? "[]";
        string bodyText = s.GetValueOrDefault("bodyText")?.ToString() ?? "";
        string footerText = s.GetValueOrDefault("footerText")?.ToString() ?? "Dalsavik";

        // Input values fill a slot only when the matching setting is empty, so settings always
        // win. Title defaults to "Notification", so an input title is used only when the setting
        // exists but holds an empty string.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(title) && je.TryGetProperty("title", out var t)) title = t.GetString() ?? title;
            if (string.IsNullOrEmpty(bodyText) && je.TryGetProperty("bodyText", out var b)) bodyText = b.GetString() ?? bodyText;
            // The raw JSON text is kept so ParseFields can read it later. If the input's "fields"
            // is not an array, that parse simply yields no fields.
            if (fieldsJson == "[]" && je.TryGetProperty("fields", out var f)) fieldsJson = f.GetRawText();
        }

        // Dry run returns before the credential check, so it succeeds even when neither a webhook
        // URL nor a token is configured.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { messageId = "dryrun-rich-001", channel = channel ?? "#general", sentAt = DateTime.UtcNow.ToString("O"), sent = true, dryRun = true });
        }

        // Either credential is enough on its own. When both are set, the webhook is the one used
        // further down.
        if (string.IsNullOrWhiteSpace(webhookUrl) && string.IsNullOrWhiteSpace(apiToken))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Either Webhook URL or API Token is required.");
        }

        try
        {
            var fields = ParseFields(fieldsJson);
            object payload;
            switch (platform)
            {
                case "teams":
                    payload = BuildTeamsCard(title, bodyText, fields, color);
                    break;
                case "discord":
                    payload = BuildDiscordEmbed(title, bodyText, fields, color, footerText);
                    break;
                default:
                    payload = BuildSlackBlocks(title, bodyText, fields, color, channel, footerText);
                    break;
            }

            // Passing false for disposeHandler means disposing this client leaves the shared
            // handler usable by other calls. The 15-second timeout applies to the whole request.
            using var http = new HttpClient(SharedHttpHandler.Instance, false) { Timeout = TimeSpan.FromSeconds(15) };
            HttpResponseMessage resp;
            // The webhook path posts the payload without an Authorization header. Any channel it
            // reaches comes from the webhook itself or, for Slack, from the payload's channel
            // property.
            if (!string.IsNullOrWhiteSpace(webhookUrl))
            {
                resp = await http.PostAsJsonAsync(webhookUrl, payload, ct);
            }
            else
            {
                // Slack posts to chat.postMessage and relies on the channel carried inside the
                // payload. Discord and Teams put the channel into the URL path instead.
                string url = platform switch
                {
                    "discord" => $"{MessagingApi.BaseUrl(s, platform)}/channels/{channel}/messages",
                    "teams" => $"{MessagingApi.BaseUrl(s, platform)}/teams/{channel}/channels/messages",
                    _ => $"{MessagingApi.BaseUrl(s, platform)}/chat.postMessage",
                };
                var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
                req.Content = JsonContent.Create(payload);
                resp = await http.SendAsync(req, ct);
            }

            // The body is read before the status check so a failure can pass the platform's
            // response text to FailHttp.
            string body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "send the rich message"));

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                messageId = SendMessageExecutor.TryExtractId(body, platform),
                channel = channel ?? "(webhook)",
                sentAt = DateTime.UtcNow.ToString("O"),
                sent = true,
            });
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and cancellation all end up here, reported as a user-facing
            // failure with the exception attached.
            return FailUser(node, "Unable to send the rich message. Check the platform settings and channel configuration.", ex);
        }
    }

    /// <summary>
    /// Converts a JSON array of {"name","value"} objects into tuples. For example,
    /// [{"name":"Env","value":"prod"},{"value":"x"}] gives one entry ("Env","prod"), because
    /// entries with a missing or empty name are dropped. A missing value becomes "". Malformed JSON
    /// is logged at debug level and yields an empty list, and a root that is not an array also
    /// returns empty.
    /// </summary>
    private List<(string Name, string Value)> ParseFields(string json)
    {
        var fields = new List<(string, string)>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return fields;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                string value = el.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(name))
                    fields.Add((name, value));
            }
        }
        catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] fields JSON parse failed.", ConnectorId, CapabilityId); }
        return fields;
    }

    /// <summary>
    /// Produces a Slack Block Kit payload: a plain-text header, an optional mrkdwn body section,
    /// one section holding all the fields, and an optional footer context block.
    /// </summary>
    private static object BuildSlackBlocks(string title, string body, List<(string Name, string Value)> fields, string color, string channel, string footer)
    {
        var blocks = new List<object>();

        blocks.Add(new { type = "header", text = new { type = "plain_text", text = title } });

        if (!string.IsNullOrEmpty(body))
        {
            blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = body } });
        }

        if (fields.Count > 0)
        {
            // Each field renders as a bold name over its value, so ("Env","prod") becomes
            // "*Env*\nprod".
            var fieldBlocks = fields.Select(f => new
            {
                type = "mrkdwn",
                text = $"*{f.Name}*\n{f.Value}"
            }).ToArray();
            blocks.Add(new { type = "section", fields = fieldBlocks });
        }

        if (!string.IsNullOrEmpty(footer))
        {
            blocks.Add(new { type = "context", elements = new[] { new { type = "mrkdwn", text = footer } } });
        }

        // The channel is sent top-level for chat.postMessage. The color travels only in one
        // attachment whose own blocks array is empty.
        return new
        {
            channel,
            blocks,
            attachments = new[] { new { color, blocks = Array.Empty<object>() } },
        };
    }

    /// <summary>
    /// Wraps an Adaptive Card (version 1.4) in a message attachment that carries the adaptive-card
    /// content type. The title is a large, bold, accent-colored TextBlock.
    /// </summary>
    private static object BuildTeamsCard(string title, string body, List<(string Name, string Value)> fields, string color)
    {
        var blocks = new List<object>();
        blocks.Add(new { type = "TextBlock", text = title, size = "Large", weight = "Bolder", color = "Accent" });

        // wrap = true lets long body text flow onto several lines instead of being cut to one.
        if (!string.IsNullOrEmpty(body))
            blocks.Add(new { type = "TextBlock", text = body, wrap = true });

        if (fields.Count > 0)
        {
            // Fields map to a FactSet with title/value pairs. The block is added only when at
            // least one field exists.
            var factSet = new
            {
                type = "FactSet",
                facts = fields.Select(f => new { title = f.Name, value = f.Value }).ToArray(),
            };
            blocks.Add(factSet);
        }

        return new
        {
            type = "message",
            attachments = new[]
            {
                new
                {
                    contentType = "application/vnd.microsoft.card.adaptive",
                    content = new
                    {
                        type = "AdaptiveCard",
                        version = "1.4",
                        body = blocks,
                    },
                }
            },
        };
    }

    /// <summary>
    /// Discord embeds need an integer color. "#0ea5e9" parses the hex "0ea5e9" to 959977. A value
    /// without '#' or with invalid hex digits falls back to 0.
    /// </summary>
    private static object BuildDiscordEmbed(string title, string body, List<(string Name, string Value)> fields, string color, string footer)
    {
        int colorInt = 0;
        if (color.StartsWith('#') && int.TryParse(color[1..], System.Globalization.NumberStyles.HexNumber, null, out int parsed))
            colorInt = parsed;

        return new
        {
            embeds = new[]
            {
                new
                {
                    // All fields are marked inline. The footer object is always present even when
                    // its text is empty. The timestamp is taken when the payload is built, in
                    // round-trip "O" format.
                    title,
                    description = body,
                    color = colorInt,
                    fields = fields.Select(f => new { name = f.Name, value = f.Value, inline = true }).ToArray(),
                    footer = new { text = footer },
                    timestamp = DateTime.UtcNow.ToString("O"),
                }
            },
        };
    }
}

/// <summary>
/// Retrieves recent messages from a Slack/Discord/Teams channel.
/// </summary>
public sealed class GetChannelHistoryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "messaging";
    public override string CapabilityId => "getChannelHistory";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        string platform = s.GetValueOrDefault("platform")?.ToString() ?? "slack";
        string apiToken = s.GetValueOrDefault("apiToken")?.ToString() ?? "";
        string channel = s.GetValueOrDefault("channel")?.ToString() ?? "";
        // A missing or non-numeric limit becomes 50. Otherwise the parsed number goes into the
        // query string as is, and the platform decides how to handle out-of-range values.
        int limit = int.TryParse(s.GetValueOrDefault("limit")?.ToString(), out int l) ? l : 50;

        // Dry run returns two fixed sample messages stamped 5 and 3 minutes before now. They have
        // the same id/author/content/timestamp shape as real results.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                messages = new[]
                {
                    new { id = "msg-001", author = "user1", content = "Hello from dry-run", timestamp = DateTime.UtcNow.AddMinutes(-5).ToString("O") },
                    new { id = "msg-002", author = "bot", content = "Automated response", timestamp = DateTime.UtcNow.AddMinutes(-3).ToString("O") },
                },
                count = 2,
                channel,
                success = true,
                dryRun = true,
            });
        }

        // Reading has no webhook path, so a token is mandatory. The channel is required because
        // every URL below embeds it.
        if (string.IsNullOrWhiteSpace(apiToken))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Token is required for reading channel history.");
        }
        if (string.IsNullOrWhiteSpace(channel))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Channel ID is required.");
        }

        try
        {
            // Slack takes the channel and limit as query parameters. Discord puts the channel in
            // the path, and Teams uses the OData $top parameter for the limit.
            string url = platform switch
            {
                "discord" => $"{MessagingApi.BaseUrl(s, platform)}/channels/{channel}/messages?limit={limit}",
                "teams" => $"{MessagingApi.BaseUrl(s, platform)}/teams/{channel}/channels/messages?$top={limit}",
                _ => $"{MessagingApi.BaseUrl(s, platform)}/conversations.history?channel={channel}&limit={limit}",
            };

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);

            using var http = new HttpClient(SharedHttpHandler.Instance, false) { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = await http.SendAsync(request, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read channel history"));

            // A body that cannot be parsed still produces a successful step, with an empty message
            // list and count 0.
            var messages = ParseMessages(body, platform);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                messages,
                count = messages.Count,
                channel,
                success = true,
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read channel history. Check the platform token and channel ID.", ex);
        }
    }

    /// <summary>
    /// Maps each platform's response into anonymous objects with id, author, content and timestamp,
    /// using "" for any missing property. The switch has no default case, so a platform outside the
    /// three names, which the caller sent to the Slack endpoint, returns an empty list.
    /// </summary>
    private List<object> ParseMessages(string body, string platform)
    {
        var messages = new List<object>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            JsonElement root;
            switch (platform)
            {
                case "slack":
                    // Slack wraps results in a "messages" array. Its "ts" string is used as both
                    // the id and the timestamp, and author is the raw "user" value.
                    if (!doc.RootElement.TryGetProperty("messages", out root)) return messages;
                    foreach (var msg in root.EnumerateArray())
                    {
                        messages.Add(new
                        {
                            id = msg.TryGetProperty("ts", out var ts) ? ts.GetString() : "",
                            author = msg.TryGetProperty("user", out var u) ? u.GetString() : "",
                            content = msg.TryGetProperty("text", out var t) ? t.GetString() : "",
                            timestamp = msg.TryGetProperty("ts", out var tsStr) ? tsStr.GetString() : "",
                        });
                    }
                    break;

                case "discord":
                    // Discord returns a bare JSON array. The author name is nested under
                    // author.username.
                    root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Array) return messages;
                    foreach (var msg in root.EnumerateArray())
                    {
                        messages.Add(new
                        {
                            id = msg.TryGetProperty("id", out var id) ? id.GetString() : "",
                            author = msg.TryGetProperty("author", out var a) && a.TryGetProperty("username", out var un) ? un.GetString() : "",
                            content = msg.TryGetProperty("content", out var c) ? c.GetString() : "",
                            timestamp = msg.TryGetProperty("timestamp", out var ts) ? ts.GetString() : "",
                        });
                    }
                    break;

                case "teams":
                    // Teams results sit in a "value" array. The author comes from
                    // from.user.displayName, the text from body.content, and the time from
                    // createdDateTime; a break anywhere in those chains yields "".
                    if (!doc.RootElement.TryGetProperty("value", out root)) return messages;
                    foreach (var msg in root.EnumerateArray())
                    {
                        messages.Add(new
                        {
                            id = msg.TryGetProperty("id", out var id) ? id.GetString() : "",
                            author = msg.TryGetProperty("from", out var f) && f.TryGetProperty("user", out var u) && u.TryGetProperty("displayName", out var dn) ? dn.GetString() : "",
                            content = msg.TryGetProperty("body", out var b) && b.TryGetProperty("content", out var ct) ? ct.GetString() : "",
                            timestamp = msg.TryGetProperty("createdDateTime", out var ts) ? ts.GetString() : "",
                        });
                    }
                    break;
            }
        }
        catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Channel history parse failed for platform '{Platform}'.", ConnectorId, CapabilityId, platform); }
        return messages;
    }
}

/// <summary>
/// Creates a new channel in Slack/Teams or creates a Discord channel.
/// </summary>
public sealed class CreateChannelExecutor : CapabilityExecutor
{
    public override string ConnectorId => "messaging";
    public override string CapabilityId => "createChannel";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        string platform = s.GetValueOrDefault("platform")?.ToString() ?? "slack";
        string apiToken = s.GetValueOrDefault("apiToken")?.ToString() ?? "";
        string channelName = s.GetValueOrDefault("channelName")?.ToString() ?? "";
        string topic = s.GetValueOrDefault("topic")?.ToString() ?? "";
        // Only the exact lowercase text "true" makes the channel private. Anything else, including
        // a missing setting, means public or standard.
        bool isPrivate = s.GetValueOrDefault("isPrivate")?.ToString() == "true";

        // Input fills channelName and topic only when the corresponding setting is empty, matching
        // the override rule used for rich messages.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(channelName) && je.TryGetProperty("channelName", out var cn)) channelName = cn.GetString() ?? channelName;
            if (string.IsNullOrEmpty(topic) && je.TryGetProperty("topic", out var t)) topic = t.GetString() ?? topic;
        }

        // Dry run runs before validation and echoes channelName back, even when it is empty.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { channelId = "dryrun-ch-001", channelName, created = true, dryRun = true });
        }

        if (string.IsNullOrWhiteSpace(apiToken))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Token is required for creating channels.");
        }

        if (string.IsNullOrWhiteSpace(channelName))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Channel name is required.");
        }

        try
        {
            string url;
            object body;

            switch (platform)
            {
                case "discord":
                    url = MessagingApi.BaseUrl(s, platform) + "/guilds/{guildId}/channels";
                    body = new { name = channelName, type = isPrivate ? 0 : 0, topic = topic };
                    break;
                // Teams carries the topic as the channel description and maps isPrivate to
                // membershipType "private" or "standard".
                case "teams":
                    url = MessagingApi.BaseUrl(s, platform) + "/teams/{teamId}/channels";
                    body = new { displayName = channelName, description = topic, membershipType = isPrivate ? "private" : "standard" };
                    break;
                default:
                    // The Slack body carries only the name and the privacy flag. The topic is
                    // applied later with a separate call.
                    url = $"{MessagingApi.BaseUrl(s, platform)}/conversations.create";
                    body = new { name = channelName, is_private = isPrivate };
                    break;
            }

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            request.Content = JsonContent.Create(body);

            using var http = new HttpClient(SharedHttpHandler.Instance, false) { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = await http.SendAsync(request, ct);
            string respBody = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, respBody, HttpUserMessage(resp.StatusCode, "create the channel"));

            // The id comes back as "" when it is absent, and the name falls back to the requested
            // name. The topic step below depends on that id.
            var (chId, chName) = ExtractChannelInfo(respBody, platform, channelName);

            // Slack conversations.create does NOT accept a `topic` field —
            // set it in a follow-up call so the requested topic actually lands.
            if (platform == "slack" && !string.IsNullOrEmpty(topic) && !string.IsNullOrEmpty(chId))
            {
                // Reuses the same client and token. This call runs only when an id was extracted,
                // because setTopic addresses the channel by its id.
                var topicReq = new HttpRequestMessage(HttpMethod.Post, $"{MessagingApi.BaseUrl(s, platform)}/conversations.setTopic");
                topicReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
                topicReq.Content = JsonContent.Create(new { channel = chId, topic });
                using var topicResp = await http.SendAsync(topicReq, ct);
                // A failed topic update is logged as a warning, with the response body cut to its
                // first 200 characters, and the step still reports the channel as created.
                if (!topicResp.IsSuccessStatusCode)
                {
                    string topicBody = await topicResp.Content.ReadAsStringAsync(ct);
                    Logger.LogWarning("[messaging.createChannel] Slack setTopic failed for node '{NodeId}': HTTP {StatusCode} {Body}",
                        node.NodeId, (int)topicResp.StatusCode, topicBody.Length > 200 ? topicBody[..200] : topicBody);
                }
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                channelId = chId,
                channelName = chName,
                created = true,
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to create the channel. Check the platform settings and permissions.", ex);
        }
    }

    /// <summary>
    /// Slack nests id and name under "channel", while Discord and Teams return them at the root,
    /// with Teams using displayName. For example, {"channel":{"id":"C1","name":"ops"}} on Slack
    /// yields ("C1","ops"). Unparseable JSON or an unknown platform yields ("", fallbackName).
    /// </summary>
    private (string Id, string Name) ExtractChannelInfo(string body, string platform, string fallbackName)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return platform switch
            {
                "slack" => (
                    doc.RootElement.TryGetProperty("channel", out var ch) && ch.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    doc.RootElement.TryGetProperty("channel", out var ch2) && ch2.TryGetProperty("name", out var name) ? name.GetString() ?? fallbackName : fallbackName
                ),
                "discord" => (
                    doc.RootElement.TryGetProperty("id", out var id2) ? id2.GetString() ?? "" : "",
                    doc.RootElement.TryGetProperty("name", out var name2) ? name2.GetString() ?? fallbackName : fallbackName
                ),
                "teams" => (
                    doc.RootElement.TryGetProperty("id", out var id3) ? id3.GetString() ?? "" : "",
                    doc.RootElement.TryGetProperty("displayName", out var name3) ? name3.GetString() ?? fallbackName : fallbackName
                ),
                _ => ("", fallbackName),
            };
        }
        catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] ExtractChannelInfo parse failed for platform '{Platform}'.", ConnectorId, CapabilityId, platform); return ("", fallbackName); }
    }
}
