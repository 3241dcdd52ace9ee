/*
 * Reads events in a date range from Google Calendar or Microsoft Graph and flattens them into one
 * list of id, title, start, end, location and description. ExecuteAsync resolves the settings,
 * lets upstream input fill an empty startDate or endDate, and returns one sample event in dry-run
 * mode. Otherwise it builds a provider-specific GET query, sends it with a bearer token, and picks
 * the array out of "items" (Google) or "value" (Graph). GetGoogleTime and GetMsTime pull the start
 * and end text out of each provider's nested time objects.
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

public sealed class GetEventsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "calendar";
    public override string CapabilityId => "getEvents";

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
        // Only the Google URL uses calendarId. The Graph query always reads the signed-in user's
        // calendar view.
        var calendarId = st.GetValueOrDefault("calendarId")?.ToString() ?? "primary";
        var startDate = st.GetValueOrDefault("startDate")?.ToString() ?? "";
        var endDate = st.GetValueOrDefault("endDate")?.ToString() ?? "";
        // Unparseable or missing values become 50. The number goes into the query string
        // unchecked, so the provider applies its own limits.
        var maxResults = int.TryParse(st.GetValueOrDefault("maxResults")?.ToString(), out var mr) ? mr : 50;
        var searchQuery = st.GetValueOrDefault("searchQuery")?.ToString() ?? "";

        // As in the other calendar executors, settings win, and input only supplies startDate or
        // endDate when the setting is empty.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Object)
            {
                if (string.IsNullOrEmpty(startDate) && je.TryGetProperty("startDate", out var sd))
                    startDate = sd.GetString() ?? startDate;
                if (string.IsNullOrEmpty(endDate) && je.TryGetProperty("endDate", out var ed))
                    endDate = ed.GetString() ?? endDate;
            }
        }

        // The sample event echoes the resolved dates so that later steps can be wired up without a
        // token or network access.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                events = new[]
                {
                    new
                    {
                        id = "evt-001",
                        title = "Sample Event",
                        startTime = startDate,
                        endTime = endDate,
                        location = "Office",
                        description = "Dry run event"
                    }
                },
                count = 1,
                dryRun = true,
                success = true
            });
        }

        // The token is checked before the start date, and endDate is never required. Without an
        // end, Google gets no timeMax and Graph gets no endDateTime.
        if (string.IsNullOrWhiteSpace(token))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Access token is required.");
        }

        if (string.IsNullOrWhiteSpace(startDate))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Start date is required (ISO 8601 format).");
        }

        try
        {
            string url;

            if (provider == "google")
            {
                // Each value is escaped separately. singleEvents=true makes Google return the
                // individual instances of recurring events, and orderBy=startTime sorts the
                // results by start.
                url = $"{(string.IsNullOrEmpty(apiBaseUrl) ? "https://www.googleapis.com/calendar/v3" : apiBaseUrl.TrimEnd('/'))}/calendars/{Uri.EscapeDataString(calendarId)}/events" +
                      $"?timeMin={Uri.EscapeDataString(startDate)}" +
                      (string.IsNullOrEmpty(endDate) ? "" : $"&timeMax={Uri.EscapeDataString(endDate)}") +
                      $"&maxResults={maxResults}&singleEvents=true&orderBy=startTime" +
                      (string.IsNullOrEmpty(searchQuery) ? "" : $"&q={Uri.EscapeDataString(searchQuery)}");
            }
            else
            {
                var baseUrl = string.IsNullOrEmpty(apiBaseUrl) ? "https://graph.microsoft.com/v1.0" : apiBaseUrl.TrimEnd('/');
                // calendarView returns the events that fall inside the range. The "$" in "$top"
                // and "$orderby" is literal text inside the interpolated string.
                url = $"{baseUrl}/me/calendarView" +
                      $"?startDateTime={Uri.EscapeDataString(startDate)}" +
                      (string.IsNullOrEmpty(endDate) ? "" : $"&endDateTime={Uri.EscapeDataString(endDate)}") +
                      $"&$top={maxResults}&$orderby=start/dateTime";
                // Single quotes are doubled for the filter's string literal before escaping, so
                // "it's" is matched as "it''s". Only the subject is searched, unlike Google's
                // free-text q.
                if (!string.IsNullOrEmpty(searchQuery))
                    url += $"&$filter=contains(subject,'{Uri.EscapeDataString(searchQuery.Replace("'", "''"))}')";
            }

            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var http = Business.Calendar.CalendarHttp.Create();
            var resp = await http.SendAsync(req, ct);
            var respJson = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                return FailHttp(node, resp.StatusCode, respJson,
                    HttpUserMessage(resp.StatusCode, "retrieve calendar events"));
            }

            using var doc = JsonDocument.Parse(respJson);
            var events = new List<object>();

            // Google lists results under "items" and Graph under "value". A missing or non-array
            // property leaves the list empty and the step still succeeds with a count of 0.
            var itemsProp = provider == "google" ? "items" : "value";
            if (doc.RootElement.TryGetProperty(itemsProp, out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                // Each provider's event is mapped to the same anonymous shape, so later steps do
                // not need to know which service answered.
                foreach (var evt in items.EnumerateArray())
                {
                    if (provider == "google")
                    {
                        events.Add(new
                        {
                            id = evt.TryGetProperty("id", out var id) ? id.GetString() : "",
                            title = evt.TryGetProperty("summary", out var t) ? t.GetString() : "",
                            startTime = GetGoogleTime(evt, "start"),
                            endTime = GetGoogleTime(evt, "end"),
                            location = evt.TryGetProperty("location", out var l) ? l.GetString() : "",
                            description = evt.TryGetProperty("description", out var d) ? d.GetString() : ""
                        });
                    }
                    else
                    {
                        // Graph nests the location name under location.displayName and offers only
                        // a plain-text bodyPreview, which stands in for the description.
                        events.Add(new
                        {
                            id = evt.TryGetProperty("id", out var id) ? id.GetString() : "",
                            title = evt.TryGetProperty("subject", out var s) ? s.GetString() : "",
                            startTime = GetMsTime(evt, "start"),
                            endTime = GetMsTime(evt, "end"),
                            location = evt.TryGetProperty("location", out var l)
                                && l.TryGetProperty("displayName", out var ld) ? ld.GetString() : "",
                            description = evt.TryGetProperty("bodyPreview", out var d) ? d.GetString() : ""
                        });
                    }
                }
            }

            // count is taken from the mapped list, so it equals the number of events actually
            // returned, which is at most maxResults.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                events,
                count = events.Count,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to retrieve calendar events. Check your access token, date range, and provider settings.",
                ex, level: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Prefers start.dateTime for timed events and falls back to start.date for all-day events.
    /// Either way the string is returned as sent, and an empty string is returned when neither is
    /// present.
    /// </summary>
    private static string GetGoogleTime(JsonElement ev, string prop)
    {
        if (!ev.TryGetProperty(prop, out var dt)) return "";
        if (dt.TryGetProperty("dateTime", out var dateTime)) return dateTime.GetString() ?? "";
        if (dt.TryGetProperty("date", out var date)) return date.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Graph always puts the time in dateTime, so there is no date fallback here. The separate
    /// timeZone field is not read.
    /// </summary>
    private static string GetMsTime(JsonElement ev, string prop)
    {
        if (!ev.TryGetProperty(prop, out var dt)) return "";
        if (dt.TryGetProperty("dateTime", out var dateTime)) return dateTime.GetString() ?? "";
        return "";
    }
}
