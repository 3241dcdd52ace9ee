/*
 * Creates a Zendesk support ticket from a workflow node. Connection and ticket fields are resolved
 * against the node input and global variables, and the required ones are checked. Test mode
 * returns a fixed simulated ticket. Otherwise a JSON object nested under "ticket" is posted with
 * Basic authentication, and the new ticket id is read back to build an agent URL. HTTP error
 * statuses and exceptions, including timeouts and unparsable responses, become failed outcomes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.Ticketing;

public sealed class ZendeskCreateTicketExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ticketing";
    public override string CapabilityId => "zendeskCreateTicket";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var subdomain   = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("subdomain")?.ToString(), input, ctx, ct))!;
        var email       = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("email")?.ToString(), input, ctx, ct))!;
        var apiToken    = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("apiToken")?.ToString(), input, ctx, ct))!;
        var subject     = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("subject")?.ToString(), input, ctx, ct))!;
        var body        = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("body")?.ToString(), input, ctx, ct)) ?? "";
        // Priority is taken literally from settings and is not resolved through global variables.
        // When it is missing, "normal" is used.
        var priority    = s.GetValueOrDefault("priority")?.ToString() ?? "normal";
        var requesterEmail = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("requesterEmail")?.ToString(), input, ctx, ct);
        // A missing or non-numeric timeoutMs falls back to 15000 ms.
        var timeoutMs   = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;

        if (string.IsNullOrWhiteSpace(subdomain))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Zendesk subdomain is required.");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(apiToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Zendesk email and API token are required.");
        if (string.IsNullOrWhiteSpace(subject))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Ticket subject is required.");

        // This check runs after validation, so test runs still fail on missing settings. The id
        // 98765 is a fixed simulated value.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ticketId = 98765,
                ticketUrl = $"https://{subdomain}.zendesk.com/agent/tickets/98765",
                subject,
                testMode = true,
                simulated = true
            });

        // The default host is built from the trimmed subdomain. An explicit apiBaseUrl has its
        // trailing slashes removed so that "/api/v2" joins cleanly.
        var apiBaseUrl = s.GetValueOrDefault("apiBaseUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } ab ? ab : $"https://{subdomain.Trim()}.zendesk.com";
        var endpoint = $"{apiBaseUrl}/api/v2/tickets.json";
        // Once wrapped under "ticket", the body serializes like
        // {"ticket":{"subject":..,"comment":{"body":..},"priority":"normal"}}. The text is placed
        // as the ticket's first comment.
        var ticketPayload = new Dictionary<string, object>
        {
            ["subject"] = subject,
            ["comment"] = new { body },
            ["priority"] = priority
        };
        // The requester is added only when a non-blank email resolves; otherwise the key is
        // absent.
        if (!string.IsNullOrWhiteSpace(requesterEmail))
            ticketPayload["requester"] = new { email = requesterEmail! };

        var requestBody = new { ticket = ticketPayload };

        try
        {
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
                { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // The credentials are the email and the API token joined by a colon, then
            // base64-encoded.
            var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{apiToken}"));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
            using var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(endpoint, content, ct);
            var responseText = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, responseText, HttpUserMessage(resp.StatusCode, "create the Zendesk ticket"));

            var parsed = JsonSerializer.Deserialize<JsonElement>(responseText);
            // A response without ticket.id gives 0. A non-numeric id throws and is reported
            // through the catch below.
            var ticketId = parsed.TryGetProperty("ticket", out var ticket) && ticket.TryGetProperty("id", out var id) ? id.GetInt64() : 0;
            // The ticket link is built from the subdomain as resolved on the public host, not from
            // apiBaseUrl.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ticketId,
                ticketUrl = $"https://{subdomain}.zendesk.com/agent/tickets/{ticketId}",
                subject,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to create the Zendesk ticket. Check subdomain, credentials, and ticket fields.", ex, LogLevel.Warning);
        }
    }
}
