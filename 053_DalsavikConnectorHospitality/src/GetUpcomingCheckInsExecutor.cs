/*
 * Fetches reservations checking in within a time window from a booking system's REST API and
 * returns them as an array with a count. Each reservation is reduced to id, guest name, check-in
 * time and unit name, tagged with the node's source setting. Dry run returns two sample
 * reservations without needing an endpoint. Otherwise the endpoint is required, and HTTP errors or
 * exceptions become failed outcomes.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GetUpcomingCheckInsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "booking";
    public override string CapabilityId => "getUpcomingCheckIns";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var source = settings.GetValueOrDefault("source")?.ToString() ?? "booking.com";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiKey = settings.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var propertyId = settings.GetValueOrDefault("propertyId")?.ToString() ?? "";
        // Missing or non-numeric windowHours falls back to 48; any integer that parses, including
        // 0 or a negative number, is sent unchanged in the query.
        var windowHours = int.TryParse(settings.GetValueOrDefault("windowHours")?.ToString(), out var wh) ? wh : 48;

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // The sample check-ins lie 3 and 26 hours from now, whatever windowHours is.
            var results = new[]
            {
                new { reservationId = "BK-001", guestName = "Ion Ionescu", checkIn = DateTime.UtcNow.AddHours(3).ToString("O"), unitName = "Room 1", source },
                new { reservationId = "BK-002", guestName = "Ana Marin", checkIn = DateTime.UtcNow.AddHours(26).ToString("O"), unitName = "Room 2", source }
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { reservations = results, count = results.Length, dryRun = true, connected = true });
        }

        if (string.IsNullOrWhiteSpace(apiEndpoint))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "API Endpoint / iCal URL is required.");

        try
        {
            // Endpoint base/ (trimmed to base) with propertyId 7 and the default window gives
            // base/properties/7/reservations?upcoming=true&hours=48. propertyId is inserted
            // unescaped.
            var url = $"{apiEndpoint.TrimEnd('/')}/properties/{propertyId}/reservations?upcoming=true&hours={windowHours}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(apiKey))
                req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "retrieve upcoming check-ins"));

            var doc = JsonSerializer.Deserialize<JsonElement>(body);
            var reservations = new List<object>();
            // Only a top-level JSON array is read; an object or any other kind yields an empty
            // list and a successful outcome with count 0. An element that is not an object makes
            // TryGetProperty throw, which ends in the catch.
            if (doc.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in doc.EnumerateArray())
                {
                    // A missing id or guestName becomes "unknown", and a missing checkIn or
                    // unitName becomes null. Each field present must be a JSON string or null, or
                    // GetString throws.
                    reservations.Add(new
                    {
                        reservationId = r.TryGetProperty("id", out var rid) ? rid.GetString() : "unknown",
                        guestName = r.TryGetProperty("guestName", out var gn) ? gn.GetString() : "unknown",
                        checkIn = r.TryGetProperty("checkIn", out var ci) ? ci.GetString() : null,
                        unitName = r.TryGetProperty("unitName", out var un) ? un.GetString() : null,
                        source
                    });
                }
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { reservations = reservations.ToArray(), count = reservations.Count, connected = true });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to get upcoming check-ins. Check booking system connection and date range.",
                ex, LogLevel.Warning);
        }
    }
}
