/*
 * Sends an SMS through Twilio or Vonage as a form-encoded HTTP POST, using the numbers and
 * credentials in the node settings. The step first checks that 'to' and 'message' are present,
 * then fills {{name}} placeholders in the message from the resolved input. A dry run returns the
 * final text before any network call. Only the provider value "vonage" selects Vonage; every other
 * value goes to Twilio. A non-success status is turned into an HTTP failure outcome, and any
 * thrown exception into a user-facing failure.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Automation
{
    public sealed class SmsAlertExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "automation";
        public override string CapabilityId => "smsAlert";
        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device,
            Core.Engine.ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var provider  = s.GetValueOrDefault("provider")?.ToString() ?? "twilio";
            var to        = s.GetValueOrDefault("to")?.ToString() ?? "";
            var from      = s.GetValueOrDefault("from")?.ToString() ?? "";
            var message   = s.GetValueOrDefault("message")?.ToString() ?? "";
            var accountSid = s.GetValueOrDefault("accountSid")?.ToString() ?? "";
            var authToken  = s.GetValueOrDefault("authToken")?.ToString() ?? "";
            var input      = ResolveInput(node, ctx);
            // Trailing slashes are trimmed. An empty value becomes null, so the default host for
            // the chosen provider is used.
            var apiBaseUrl = s.GetValueOrDefault("apiBaseUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } ab ? ab : null;

            // Only 'to' and 'message' are checked here; 'from', 'accountSid' and 'authToken' may
            // be empty.
            if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(message))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "SMS Alert: 'to' and 'message' are required.");

            // Templating happens before the dry-run return, so a dry run shows the exact text that
            // would be sent.
            message = ApplyTemplate(message, input);

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { provider, to, from, message, dryRun = true, input });

            try
            {
                // For Vonage, accountSid and authToken are sent as api_key and api_secret.
                var (success, statusCode, body) = provider == "vonage"
                    ? await SendVonageAsync(accountSid, authToken, from, to, message, ct, apiBaseUrl ?? "https://rest.nexmo.com")
                    : await SendTwilioAsync(accountSid, authToken, from, to, message, ct, apiBaseUrl ?? "https://api.twilio.com");

                if (!success)
                    return FailHttp(node, (HttpStatusCode)statusCode, body, HttpUserMessage((HttpStatusCode)statusCode, "send the SMS alert"));
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, provider, to, from, message, statusCode, sentAt = DateTime.UtcNow, input });
            }
            catch (Exception ex)
            {
                // This also catches the 15-second client timeout and cancellation through ct,
                // since both surface as exceptions.
                return FailUser(node, "Unable to send the SMS alert. Check provider credentials and phone numbers.", ex);
            }
        }
        /// <summary>
        /// Posts To, From and Body to the Messages.json endpoint under the account path, with HTTP
        /// Basic auth built from base64 of "sid:token".
        /// </summary>
        private static async Task<(bool success, int statusCode, string body)> SendTwilioAsync(
            string sid, string token, string from, string to, string message, CancellationToken ct, string baseUrl)
        {
            var url    = $"{baseUrl}/2010-04-01/Accounts/{sid}/Messages.json";
            var params_ = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["To"]   = to,
                ["From"] = from,
                ["Body"] = message
            });
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = params_ };
            var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{sid}:{token}"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
            // A new client wraps the shared handler with disposeHandler false, so disposing the
            // client leaves the handler usable for later sends.
            using var http    = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.SendAsync(req, ct);
            var body   = await response.Content.ReadAsStringAsync(ct);
            return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }
        /// <summary>
        /// Vonage takes its credentials in the form body, with no auth header. Success is judged
        /// only by the HTTP status, not by the response body.
        /// </summary>
        private static async Task<(bool success, int statusCode, string body)> SendVonageAsync(
            string apiKey, string apiSecret, string from, string to, string message, CancellationToken ct, string baseUrl)
        {
            var url    = $"{baseUrl}/sms/json";
            var params_ = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["api_key"]    = apiKey,
                ["api_secret"] = apiSecret,
                ["from"]       = from,
                ["to"]         = to,
                ["text"]       = message
            });
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = params_ }, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }
        /// <summary>
        /// Replaces {{name}} with each top-level property of object input. Non-object or unparsable
        /// input leaves the message unchanged.
        /// </summary>
        private string ApplyTemplate(string template, object? input)
        {
            if (input is null || !template.Contains("{{")) return template;
            try
            {
                using var doc = JsonDocument.Parse(input is string s ? s : JsonSerializer.Serialize(input));
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return template;
                foreach (var prop in root.EnumerateObject())
                    template = template.Replace("{{" + prop.Name + "}}", prop.Value.ToString());
            }
            catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Template substitution JSON parse failed.", ConnectorId, CapabilityId); }
            return template;
        }
    }
}
