/*
 * Partly updates one existing event on Google Calendar or Microsoft Graph with a PATCH request.
 * Only the fields that have a non-empty setting are sent, so every other field keeps its current
 * value on the server. The event ID comes from the settings or, when that is empty, from the
 * upstream input's "eventId". Dry run echoes the ID and title without any request, and success
 * reports the values that were sent rather than reading the server's reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Calendar;

public sealed class UpdateEventExecutor : CapabilityExecutor
{
    public override string ConnectorId => "calendar";
    public override string CapabilityId => "updateEvent";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var st = node.Settings;

        var provider = st.GetValueOrDefault("provider")?.ToString() ?? "microsoft";
        var apiBaseUrl = st.GetValueOrDefault("apiBaseUrl")?.ToString() ?? "";
        var token = st.GetValueOrDefault("accessToken")?.ToString() ?? "";
        var calendarId = st.GetValueOrDefault("calendarId")?.ToString() ?? "primary";
        // If the eventId setting is empty it can still be filled from input below, and it is
        // validated only after the dry-run check.
        var eventId = st.GetValueOrDefault("eventId")?.ToString() ?? "";
        var title = st.GetValueOrDefault("title")?.ToString() ?? "";
        var startTime = st.GetValueOrDefault("startTime")?.ToString() ?? "";
        var endTime = st.GetValueOrDefault("endTime")?.ToString() ?? "";
        var location = st.GetValueOrDefault("location")?.ToString() ?? "";
        var description = st.GetValueOrDefault("description")?.ToString() ?? "";

        // Only eventId is taken from input. Title, times, location and description must come from
        // the settings.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(eventId) && je.TryGetProperty("eventId", out var id))
                eventId = id.GetString() ?? eventId;
        }

        // Returns before validation, so a dry run succeeds even when the eventId or token is
        // empty.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                eventId,
                title,
                updated = true,
                dryRun = true,
                success = true
            });
        }

        // Token comes first, then event ID. No field to change is required, so an update with
        // nothing set still sends a request.
        if (string.IsNullOrWhiteSpace(token))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Access token is required.");
        }

        if (string.IsNullOrWhiteSpace(eventId))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Event ID is required.");
        }

        try
        {
            string url;
            object payload;

            // Both IDs are escaped because they are placed in the path. The Google path needs
            // calendarId, while Graph addresses the event by its ID alone.
            if (provider == "google")
            {
                url = $"{(string.IsNullOrEmpty(apiBaseUrl) ? "https://www.googleapis.com/calendar/v3" : apiBaseUrl.TrimEnd('/'))}/calendars/{Uri.EscapeDataString(calendarId)}/events/{Uri.EscapeDataString(eventId)}";

                // An empty setting leaves its key out, so this PATCH cannot clear a field. If
                // nothing is set, the body serialises to "{}".
                var body = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(title)) body["summary"] = title;
                if (!string.IsNullOrEmpty(description)) body["description"] = description;
                if (!string.IsNullOrEmpty(location)) body["location"] = location;
                // Start and end are sent separately, so changing only one leaves the other as
                // stored. Times are labelled UTC, the same as in event creation.
                if (!string.IsNullOrEmpty(startTime)) body["start"] = new { dateTime = startTime, timeZone = "UTC" };
                if (!string.IsNullOrEmpty(endTime)) body["end"] = new { dateTime = endTime, timeZone = "UTC" };

                payload = body;
            }
            else
            {
                // Graph field names differ from Google's: subject instead of summary, and body and
                // location as nested objects.
                var baseUrl = string.IsNullOrEmpty(apiBaseUrl) ? "https://graph.microsoft.com/v1.0" : apiBaseUrl.TrimEnd('/');
                url = $"{baseUrl}/me/events/{Uri.EscapeDataString(eventId)}";

                var body = new Dictionary<string, object?>();
                if (!string.IsNullOrEmpty(title)) body["subject"] = title;
                if (!string.IsNullOrEmpty(description)) body["body"] = new { contentType = "text", content = description };
                if (!string.IsNullOrEmpty(location)) body["location"] = new { displayName = location };
                if (!string.IsNullOrEmpty(startTime)) body["start"] = new { dateTime = startTime, timeZone = "UTC" };
                if (!string.IsNullOrEmpty(endTime)) body["end"] = new { dateTime = endTime, timeZone = "UTC" };

                payload = body;
            }

            var json = JsonSerializer.Serialize(payload);

            // The method is built from the string "PATCH", and both providers use it for partial
            // updates.
            using var req = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), url)
            {
                Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var http = Business.Calendar.CalendarHttp.Create();
            var resp = await http.SendAsync(req, ct);
            // The body is read before the status check so that FailHttp can show the provider's
            // error text. On success the body is ignored.
            var respJson = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                return FailHttp(node, resp.StatusCode, respJson,
                    HttpUserMessage(resp.StatusCode, "update the calendar event"));
            }

            // eventId and title echo the values that were sent. If no title was set, title is an
            // empty string, not the event's current title.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                eventId,
                title,
                updated = true,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to update the calendar event. Check the event ID, access token, and provider settings.",
                ex, level: LogLevel.Warning);
        }
    }
}
