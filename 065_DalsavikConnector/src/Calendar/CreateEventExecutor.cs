/*
 * Creates a single calendar event through either Google Calendar or Microsoft Graph, using one
 * node's settings. Title, start and end can also come from the upstream input object when their
 * settings are empty. ExecuteAsync gathers and defaults the values, returns a fixed placeholder in
 * dry-run mode, checks the required fields, and then hands off to one provider method. Each
 * provider method builds that service's JSON body, POSTs it with a bearer token, and maps the
 * reply's id and link into one common result shape. CalendarHelpers.ParseAttendees turns a
 * comma-separated attendee string into a list for both providers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Calendar;

/// <summary>
/// Registered under connector "calendar" and capability "createEvent". It holds no state between
/// calls, so each run reads everything it needs from the node and the context.
/// </summary>
public sealed class CreateEventExecutor : CapabilityExecutor
{
    public override string ConnectorId => "calendar";
    public override string CapabilityId => "createEvent";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        // Every setting is read through ToString, so numbers and booleans stored as other types
        // are compared as text. Missing keys fall back to the defaults written inline.
        var st = node.Settings;

        // Only the exact value "google" picks the Google path at the dispatch below. Any other
        // value, including a misspelling, goes to Microsoft Graph.
        var provider = st.GetValueOrDefault("provider")?.ToString() ?? "microsoft";
        var apiBaseUrl = st.GetValueOrDefault("apiBaseUrl")?.ToString() ?? "";
        var token = st.GetValueOrDefault("accessToken")?.ToString() ?? "";
        var calendarId = st.GetValueOrDefault("calendarId")?.ToString() ?? "primary";
        var title = st.GetValueOrDefault("title")?.ToString() ?? "";
        var startTime = st.GetValueOrDefault("startTime")?.ToString() ?? "";
        var endTime = st.GetValueOrDefault("endTime")?.ToString() ?? "";
        var location = st.GetValueOrDefault("location")?.ToString() ?? "";
        var description = st.GetValueOrDefault("description")?.ToString() ?? "";
        var attendeesStr = st.GetValueOrDefault("attendees")?.ToString() ?? "";
        // A missing or non-numeric value becomes 15 minutes, so "30" gives 30 and "abc" gives 15.
        // Negative numbers pass through unchanged.
        var reminderMin = int.TryParse(st.GetValueOrDefault("reminderMinutes")?.ToString(), out var rm) ? rm : 15;
        // Only the exact lowercase text "true" turns this on. "True", "1" or a missing value all
        // leave it false.
        var isAllDay = st.GetValueOrDefault("isAllDay")?.ToString() == "true";

        // Settings take priority here. Input properties fill title, startTime and endTime only
        // while the matching setting is still empty, and input that is not a JSON object is
        // ignored.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Object)
            {
                if (string.IsNullOrEmpty(title) && je.TryGetProperty("title", out var t))
                    title = t.GetString() ?? title;
                if (string.IsNullOrEmpty(startTime) && je.TryGetProperty("startTime", out var s))
                    startTime = s.GetString() ?? startTime;
                if (string.IsNullOrEmpty(endTime) && je.TryGetProperty("endTime", out var en))
                    endTime = en.GetString() ?? endTime;
            }
        }

        // Dry run returns before any validation, so it succeeds even without a token or a title
        // and echoes whatever values were resolved.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                eventId = "evt-dry-run-001",
                title,
                startTime,
                endTime,
                webLink = "https://calendar.example.com/event/dry-run",
                dryRun = true,
                success = true
            });
        }

        // The checks run in the order token, title, start time, and the first failure is the one
        // reported. End time and every other field are optional.
        if (string.IsNullOrWhiteSpace(token))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Access token is required. Configure an OAuth 2.0 token for the calendar provider.");
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Event title is required.");
        }

        if (string.IsNullOrWhiteSpace(startTime))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Start time is required (ISO 8601 format, e.g. 2024-01-15T09:00:00Z).");
        }

        try
        {
            // Network errors, a cancelled token and JSON parse failures from either provider
            // method are all caught below and reported as one generic user message.
            return provider == "google"
                ? await CreateGoogleEvent(node, apiBaseUrl, token, calendarId, title, startTime, endTime, location, description, attendeesStr, reminderMin, isAllDay, ct)
                : await CreateMicrosoftEvent(node, apiBaseUrl, token, title, startTime, endTime, location, description, attendeesStr, reminderMin, isAllDay, ct);
        }
        catch (Exception ex)
        {
            // FailUser receives the exception and logs it at Warning, while the user sees only the
            // fixed text.
            return FailUser(node,
                "Unable to create the calendar event. Check your access token, provider settings, and event details.",
                ex, level: LogLevel.Warning);
        }
    }

    // ── Microsoft Graph ──

    private async Task<StepOutcome> CreateMicrosoftEvent(
        NodeInstance node, string apiBaseUrl, string token,
        string title, string startTime, string endTime, string location,
        string description, string attendeesStr, int reminderMin,
        bool isAllDay, CancellationToken ct)
    {
        // Trimming the trailing slash avoids a double slash when "/me/events" is appended to a
        // base URL that ends in '/'.
        var baseUrl = string.IsNullOrEmpty(apiBaseUrl) ? "https://graph.microsoft.com/v1.0" : apiBaseUrl.TrimEnd('/');

        // Parse attendees (comma-separated emails)
        var attendeeList = CalendarHelpers.ParseAttendees(attendeesStr)
            .Select(e => new { emailAddress = new { address = e }, type = "required" });

        // When endTime is empty, the end is set to startTime, which makes a zero-length event.
        // Both times are labelled UTC whatever offset the strings carry.
        var payload = JsonSerializer.Serialize(new
        {
            subject = title,
            body = new { contentType = "text", content = description },
            start = new { dateTime = startTime, timeZone = "UTC" },
            end = new { dateTime = string.IsNullOrEmpty(endTime) ? startTime : endTime, timeZone = "UTC" },
            location = new { displayName = location },
            attendees = attendeeList,
            isAllDay,
            reminderMinutesBeforeStart = reminderMin
        });

        // This path posts to the signed-in user's default calendar, so the calendarId setting has
        // no effect on the Microsoft side.
        var url = $"{baseUrl}/me/events";
        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url)
        {
            Content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // A fresh client is created and disposed for each request, and it shares nothing with the
        // other executors.
        using var http = Business.Calendar.CalendarHttp.Create();
        var resp = await http.SendAsync(req, ct);
        // The body is read before the status check so that FailHttp can include the provider's
        // error text.
        var respJson = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            return FailHttp(node, resp.StatusCode, respJson,
                HttpUserMessage(resp.StatusCode, "create the calendar event"));
        }

        // Only id and webLink are taken from the reply. If either is absent, the result uses an
        // empty string instead of failing.
        using var doc = JsonDocument.Parse(respJson);
        var root = doc.RootElement;

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            eventId = root.TryGetProperty("id", out var id) ? id.GetString() : "",
            title,
            startTime,
            endTime = string.IsNullOrEmpty(endTime) ? startTime : endTime,
            webLink = root.TryGetProperty("webLink", out var wl) ? wl.GetString() : "",
            success = true
        });
    }

    // ── Google Calendar ──

    private async Task<StepOutcome> CreateGoogleEvent(
        NodeInstance node, string apiBaseUrl, string token, string calendarId,
        string title, string startTime, string endTime, string location,
        string description, string attendeesStr, int reminderMin,
        bool isAllDay, CancellationToken ct)
    {
        // Google takes bare email objects, while Graph wraps each address and marks it required.
        var attendeeList = CalendarHelpers.ParseAttendees(attendeesStr)
            .Select(e => new { email = e });

        // For all-day events Google takes plain dates, so only the text before the first 'T' is
        // kept: "yyyy-MM-ddTHH:mm:ssZ" becomes "yyyy-MM-dd". Timed events use dateTime with a UTC
        // label, and the end falls back to the start in both cases.
        var payload = JsonSerializer.Serialize(new
        {
            summary = title,
            description,
            location,
            start = isAllDay
                ? (object)new { date = startTime.Split('T')[0] }
                : new { dateTime = startTime, timeZone = "UTC" },
            end = isAllDay
                ? (object)new { date = (string.IsNullOrEmpty(endTime) ? startTime : endTime).Split('T')[0] }
                : new { dateTime = string.IsNullOrEmpty(endTime) ? startTime : endTime, timeZone = "UTC" },
            attendees = attendeeList,
            reminders = new { useDefault = false, overrides = new[] { new { method = "popup", minutes = reminderMin } } }
        });

        // The calendarId is escaped because it is placed in the path. Its default, "primary",
        // refers to the token owner's main calendar.
        var url = $"{(string.IsNullOrEmpty(apiBaseUrl) ? "https://www.googleapis.com/calendar/v3" : apiBaseUrl.TrimEnd('/'))}/calendars/{Uri.EscapeDataString(calendarId)}/events";

        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url)
        {
            Content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var http = Business.Calendar.CalendarHttp.Create();
        var resp = await http.SendAsync(req, ct);
        var respJson = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            return FailHttp(node, resp.StatusCode, respJson,
                HttpUserMessage(resp.StatusCode, "create the calendar event"));
        }

        using var doc = JsonDocument.Parse(respJson);
        var root = doc.RootElement;

        // Google returns the browser link as htmlLink, and it is mapped to the same webLink field
        // that the Graph path produces.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            eventId = root.TryGetProperty("id", out var id) ? id.GetString() : "",
            title,
            startTime,
            endTime = string.IsNullOrEmpty(endTime) ? startTime : endTime,
            webLink = root.TryGetProperty("htmlLink", out var hl) ? hl.GetString() : "",
            success = true
        });
    }
}

// Helper methods for calendar executors
internal static class CalendarHelpers
{
    /// <summary>
    /// Splits the text on commas, trims each entry, drops blanks, and keeps only entries that
    /// contain '@'. For example, "a@b, ,nobody" yields one attendee. Empty or whitespace input
    /// gives an empty list, never null.
    /// </summary>
    public static List<string> ParseAttendees(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return [];
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(e => e.Contains('@'))
            .ToList();
    }
}
