/*
 * Looks up guest details for one booking from a booking system's REST API and returns them as a
 * flat result object. The booking ID comes from the bookingId setting or, when that is empty, from
 * a bookingId property of the upstream output resolved through ResolveInput. Dry run returns fixed
 * sample data before any validation. Otherwise one GET is sent with an optional bearer token, and
 * known JSON fields are mapped.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GetGuestDetailsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "booking";
    public override string CapabilityId => "getGuestDetails";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var source = settings.GetValueOrDefault("source")?.ToString();
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiKey = settings.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var bookingId = settings.GetValueOrDefault("bookingId")?.ToString() ?? "";

        // Try to get booking ID from upstream input
        var upstreamInput = ResolveInput(node, ctx);
        // An upstream step's output arrives as its own object in-process; read it as JSON like a persisted one.
        if (upstreamInput is not null and not JsonElement and not string) upstreamInput = JsonSerializer.SerializeToElement(upstreamInput);
        // The setting wins: upstream input is read only when bookingId is blank and only if it is
        // a JSON object, so a string or array input leaves it empty.
        if (string.IsNullOrEmpty(bookingId) && upstreamInput is JsonElement jsonInput)
        {
            if (jsonInput.ValueKind == JsonValueKind.Object)
            {
                // A JSON null keeps the current value; a non-string value, such as a number, makes
                // GetString throw.
                bookingId = jsonInput.TryGetProperty("bookingId", out var bid) ? bid.GetString() ?? bookingId : bookingId;
            }
        }

        // Dry run returns before the booking ID check, so it succeeds without any ID.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    guestName = "Maria Popescu",
                    email = "maria@example.com",
                    phone = "+40700000000",
                    nationality = "RO",
                    language = "ro",
                    previousStays = 2,
                    notes = "Late check-in requested",
                    dryRun = true,
                    connected = true
                });
        }

        if (string.IsNullOrWhiteSpace(bookingId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Booking ID is required. Connect to a getCurrentReservation node or set manually.");

        try
        {
            // Trimming trailing slashes means an endpoint ending in / with booking ID 42 still
            // gives .../reservations/42/guest; the ID is inserted unescaped.
            var url = $"{apiEndpoint.TrimEnd('/')}/reservations/{bookingId}/guest";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(apiKey))
                req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The body is read before this check so FailHttp can report it alongside the status.
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "retrieve guest details"));

            var doc = JsonSerializer.Deserialize<JsonElement>(body);
            // A missing field maps to null, except name, which maps to "unknown". A field that is
            // present but JSON null gives null, even for name. A wrongly typed field throws and
            // ends in the catch.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    guestName = doc.TryGetProperty("name", out var n) ? n.GetString() : "unknown",
                    email = doc.TryGetProperty("email", out var e) ? e.GetString() : null,
                    phone = doc.TryGetProperty("phone", out var p) ? p.GetString() : null,
                    nationality = doc.TryGetProperty("nationality", out var nat) ? nat.GetString() : null,
                    language = doc.TryGetProperty("language", out var lang) ? lang.GetString() : null,
                    previousStays = doc.TryGetProperty("previousStays", out var ps) ? ps.GetInt32() : (int?)null,
                    notes = doc.TryGetProperty("notes", out var nr) ? nr.GetString() : null,
                    connected = true
                });
        }
        catch (Exception ex)
        {
            // Every exception from the request or the parsing, including cancellation through ct,
            // ends here at warning level.
            return FailUser(node, "Unable to get guest details. Check booking system connection and guest ID.",
                ex, LogLevel.Warning);
        }
    }
}
