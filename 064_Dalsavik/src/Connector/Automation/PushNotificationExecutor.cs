/*
 * Sends a push message through the Firebase Cloud Messaging HTTP send endpoint. Title and body
 * placeholders are filled from the node's input before the settings are checked, so validation and
 * simulation both see the substituted text. A server key and either a device token or a topic are
 * required even in simulation mode. The request goes out on a per-call HttpClient over a shared
 * handler, and HTTP errors and thrown exceptions are turned into failures with user-facing
 * messages.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class PushNotificationExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "pushNotification";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var title = s.GetValueOrDefault("title")?.ToString() ?? "Dalsavik";
        var body = s.GetValueOrDefault("body")?.ToString() ?? "";
        var serverKey = s.GetValueOrDefault("serverKey")?.ToString() ?? "";
        var targetToken = s.GetValueOrDefault("targetToken")?.ToString() ?? "";
        var topic = s.GetValueOrDefault("topic")?.ToString() ?? "";
        var priority = s.GetValueOrDefault("priority")?.ToString() ?? "high";
        var data = s.GetValueOrDefault("data")?.ToString() ?? "";
        // An empty or missing apiBaseUrl falls back to the default endpoint, and a trailing slash
        // is dropped so the path below joins with exactly one slash.
        var apiBaseUrl = (s.GetValueOrDefault("apiBaseUrl")?.ToString() is { Length: > 0 } ab ? ab : "https://fcm.googleapis.com").TrimEnd('/');
        var input = ResolveInput(node, ctx);

        // Template substitution
        body = ApplyTemplate(body, input);
        title = ApplyTemplate(title, input);

        if (string.IsNullOrWhiteSpace(serverKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Push Notification: 'serverKey' is required.");

        if (string.IsNullOrWhiteSpace(targetToken) && string.IsNullOrWhiteSpace(topic))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Push Notification: 'targetToken' or 'topic' is required.");

        // Simulation mode
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                title,
                body,
                targetToken,
                topic,
                priority,
                simulated = true,
                _input = input
            });
        }

        try
        {
            // FCM legacy HTTP send API
            var payload = new Dictionary<string, object?>
            {
                ["notification"] = new { title, body },
                ["priority"] = priority
            };

            // A device token wins over a topic when both are set; a topic is sent with the
            // /topics/ prefix, so "alerts" targets "/topics/alerts".
            if (!string.IsNullOrEmpty(targetToken))
                payload["to"] = targetToken;
            else if (!string.IsNullOrEmpty(topic))
                payload["to"] = $"/topics/{topic}";

            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    // The data object must map strings to strings; numbers or nested objects make
                    // deserialization throw, and the message is then sent without data.
                    var dataObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(data);
                    if (dataObj != null)
                        payload["data"] = dataObj;
                }
                catch (System.Text.Json.JsonException parseEx)
                {
                    Logger.LogDebug(parseEx, "[automation.pushNotification] Malformed data JSON — skipping data payload.");
                }
            }

            var json = System.Text.Json.JsonSerializer.Serialize(payload);

            var req = new HttpRequestMessage(HttpMethod.Post,
                $"{apiBaseUrl}/fcm/send")
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };
            // The server key goes in the Authorization header in key=<serverKey> form, added
            // without header validation.
            req.Headers.TryAddWithoutValidation("Authorization", $"key={serverKey}");

            // Use the shared handler; the client must not dispose it.
            using var http = new HttpClient(Dalsavik.Core.Connectors.SharedHttpHandler.Instance, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            // Passing ct lets the caller's cancellation abort the send; the client's own 15-second
            // timeout also applies.
            using var response = await http.SendAsync(req, ct);

            var respBody = await response.Content.ReadAsStringAsync(ct);

            // The response body is read before the status check so FailHttp can include it in the
            // failure.
            if (!response.IsSuccessStatusCode)
                return FailHttp(node, response.StatusCode, respBody,
                    HttpUserMessage(response.StatusCode, "send the push notification"));

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success = true,
                statusCode = (int)response.StatusCode,
                title,
                body,
                sentAt = DateTime.UtcNow,
                _input = input
            });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation and timeout, ends here as a warning-level user
            // failure.
            return FailUser(node,
                "Unable to send the push notification. Check provider settings and recipient.",
                ex,
                LogLevel.Warning);
        }
    }

    private string ApplyTemplate(string template, object? input)
    {
        // Returns the template unchanged when there is no input or no {{ marker, which also skips
        // serializing the input.
        if (input == null || !template.Contains("{{")) return template;
        try
        {
            var json = input is string s ? s : System.Text.Json.JsonSerializer.Serialize(input);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return template;
            // Each top-level property replaces its {{name}} placeholder with the element's text:
            // strings appear without quotes, objects and arrays as JSON text. Example: input
            // {"temp":21} turns "Now {{temp}}" into "Now 21"; placeholders with no matching
            // property stay as written.
            foreach (var prop in root.EnumerateObject())
                template = template.Replace($"{{{{{prop.Name}}}}}", prop.Value.ToString());
        }
        catch (System.Text.Json.JsonException jex)
        {
            Logger.LogDebug(jex, "[automation.pushNotification] Template substitution JSON parse failed.");
        }
        return template;
    }
}
