/*
 * Deletes one calendar event through the Google Calendar API or the Microsoft Graph API, chosen by
 * the node's provider setting. Settings are read first. An eventId from object-shaped input fills
 * in only when the setting is empty. Dry runs return a success payload before any token check, ID
 * check or network call. A non-success HTTP status becomes a failure carrying the status and
 * response body, and any thrown exception becomes a generic user-facing failure.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Business.Calendar;

public sealed class DeleteEventExecutor : CapabilityExecutor
{
  public override string ConnectorId => "calendar";
  public override string CapabilityId => "deleteEvent";

  public override async Task<StepOutcome> ExecuteAsync(
      NodeInstance node,
      DeviceInstance device,
      Core.Engine.ExecutionContext ctx,
      CancellationToken ct)
  {
    var s = node.Settings;
    // Any provider value other than exactly "google", including "Google" or a typo, falls through
    // to the Microsoft branch.
    var provider = s.GetValueOrDefault("provider")?.ToString() ?? "microsoft";
    var apiBaseUrl = s.GetValueOrDefault("apiBaseUrl")?.ToString() ?? "";
    var accessToken = s.GetValueOrDefault("accessToken")?.ToString() ?? "";
    // calendarId is used only in the Google URL; Graph deletes from /me/events regardless.
    var calendarId = s.GetValueOrDefault("calendarId")?.ToString() ?? "primary";
    var eventId = s.GetValueOrDefault("eventId")?.ToString() ?? "";

    var input = ResolveInput(node, ctx);
    if (input is JsonElement inputEl && inputEl.ValueKind == JsonValueKind.Object)
    {
      // The setting takes priority: input supplies eventId only when the setting is null or empty,
      // and a JSON null there keeps the current value.
      if (string.IsNullOrEmpty(eventId) && inputEl.TryGetProperty("eventId", out var ei))
        eventId = ei.GetString() ?? eventId;
    }

    // Dry runs report deleted = true even with an empty eventId or token, because validation comes
    // after this return.
    if (ctx.ExecutionMode == Core.Engine.ExecutionMode.DryRun)
      return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
      {
        eventId,
        deleted = true,
        dryRun = true
      });

    if (string.IsNullOrWhiteSpace(accessToken))
      return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
          "Access token is required.");

    if (string.IsNullOrWhiteSpace(eventId))
      return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
          "Event ID is required.");

    try
    {
      string url;
      if (provider == "google")
      {
        url = $"{(string.IsNullOrEmpty(apiBaseUrl) ? "https://www.googleapis.com/calendar/v3" : apiBaseUrl.TrimEnd('/'))}/calendars/{Uri.EscapeDataString(calendarId)}/events/{Uri.EscapeDataString(eventId)}";
      }
      else
      {
        var baseUrl = string.IsNullOrEmpty(apiBaseUrl) ? "https://graph.microsoft.com/v1.0" : apiBaseUrl.TrimEnd('/');
        url = $"{baseUrl}/me/events/{Uri.EscapeDataString(eventId)}";
      }

      var request = new HttpRequestMessage(HttpMethod.Delete, url);
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

      // The client is disposed after the call, but the shared handler underneath stays open for
      // later requests.
      using var http = CalendarHttp.Create();
      var resp = await http.SendAsync(request, ct);

      if (!resp.IsSuccessStatusCode)
      {
        var content = await resp.Content.ReadAsStringAsync(ct);
        return FailHttp(node, resp.StatusCode, content, CapabilityExecutor.HttpUserMessage(resp.StatusCode, "delete the calendar event"));
      }

      return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
      {
        eventId,
        deleted = true
      });
    }
    catch (Exception ex)
    {
      return FailUser(node, "Unable to delete the calendar event. Check the event ID, access token, and provider settings.", ex);
    }
  }
}
