/*
 * Runs the getCurrentReservation capability: it finds the stay in progress right now for one
 * property unit and returns it as a flat object. Settings are read as strings with fallbacks.
 * Simulated runs return a fixed stay centred on the current time before any configuration is
 * checked. Live runs require an endpoint and then branch on source: iCal feeds are downloaded and
 * scanned line by line for the event whose time range contains now, and every other source calls a
 * REST URL and takes the first element of the array it returns. Both readers return Ok with the
 * same set of keys, using found to say whether a stay matched. A non-success API status becomes
 * FailHttp, and any exception becomes a warning-level FailUser.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GetCurrentReservationExecutor : CapabilityExecutor
{
    public override string ConnectorId => "booking";
    public override string CapabilityId => "getCurrentReservation";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // A missing or null setting falls back to a default; source defaults to "booking.com", so
        // an unconfigured node takes the REST path.
        var settings = node.Settings;
        var source = settings.GetValueOrDefault("source")?.ToString() ?? "booking.com";
        var endpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiKey = settings.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var propertyId = settings.GetValueOrDefault("propertyId")?.ToString() ?? "";
        var unitName = settings.GetValueOrDefault("unitName")?.ToString() ?? "";

        // Simulated mode
        if (ctx.ExecutionMode == ExecutionMode.Simulated)
        {
            // This branch runs before endpoint validation, so simulations work with no
            // configuration at all. Check-in is four hours in the past and check-out three days
            // ahead, so the stay always covers the current instant. nightCount is fixed at 3
            // rather than computed from those two times.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                bookingId = "BK-2025-0001",
                guestName = "Alex Sample",
                guestEmail = "alex.sample@example.com",
                guestPhone = "+10000000000",
                checkInDate = DateTime.UtcNow.AddHours(-4).ToString("O"),
                checkOutDate = DateTime.UtcNow.AddDays(3).ToString("O"),
                nightCount = 3,
                guestCount = 2,
                unitName,
                status = "checked-in",
                source,
                ok = true,
                found = true,
                simulated = true
            });
        }

        // A blank or whitespace endpoint fails here, before any HTTP request is made.
        if (string.IsNullOrWhiteSpace(endpoint))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Endpoint / iCal URL is required.");

        // The catch below covers both readers. Network errors, unparseable JSON, JSON values of
        // the wrong kind and exceptions raised by cancelling ct all become the same user message.
        try
        {
            // This is an exact, case-sensitive comparison; "Airbnb" or an unknown value falls
            // through to the REST call.
            if (source == "airbnb" || source == "google-calendar")
                return await ReadFromIcal(node, endpoint, unitName, source, ct);

            return await ReadFromApi(node, endpoint, apiKey, propertyId, unitName, source, ct);
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to get the reservation. Check booking system connection and reservation ID.",
                ex, Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }

    private async Task<StepOutcome> ReadFromApi(
        NodeInstance node, string endpoint, string apiKey,
        string propertyId, string unitName, string source, CancellationToken ct)
    {
        // Trailing slashes are trimmed from the endpoint before the path is appended; for example
        // "X/" with propertyId "42" becomes "X/properties/42/reservations?status=active".
        // propertyId is inserted as it is, without escaping.
        var req = new HttpRequestMessage(HttpMethod.Get,
            $"{endpoint.TrimEnd('/')}/properties/{propertyId}/reservations?status=active");

        // The Authorization header is sent only when a key is configured; TryAddWithoutValidation
        // skips format checking of the header value.
        if (!string.IsNullOrEmpty(apiKey))
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");

        // A new client is created and disposed on each execution.
        using var http = HospitalityHttp.Create(15);
        using var resp = await http.SendAsync(req, ct);
        // The body is read before the status check so that an error response can be handed to
        // FailHttp.
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
            return FailHttp(node, resp.StatusCode, body,
                Dalsavik.Core.Connectors.CapabilityExecutor.HttpUserMessage(resp.StatusCode, "retrieve the reservation"));

        var json = JsonSerializer.Deserialize<JsonElement>(body);

        // Only a non-empty JSON array counts as a match, and its first element is used with no
        // ordering applied. An object response or an empty array falls through to the not-found
        // result.
        if (json.ValueKind == JsonValueKind.Array && json.GetArrayLength() > 0)
        {
            var first = json[0];
            // A missing property falls back to "unknown", null or 0. A property present with the
            // wrong JSON kind makes GetString or GetInt32 throw, which ends in the catch of
            // ExecuteAsync. status is always "confirmed" on this path, whatever the API returns.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                bookingId = first.TryGetProperty("id", out var id) ? id.GetString() : "unknown",
                guestName = first.TryGetProperty("guestName", out var gn) ? gn.GetString() : "unknown",
                guestEmail = first.TryGetProperty("guestEmail", out var ge) ? ge.GetString() : null,
                guestPhone = first.TryGetProperty("guestPhone", out var gp) ? gp.GetString() : null,
                checkInDate = first.TryGetProperty("checkIn", out var ci) ? ci.GetString() : null,
                checkOutDate = first.TryGetProperty("checkOut", out var co) ? co.GetString() : null,
                nightCount = first.TryGetProperty("nights", out var cn) ? cn.GetInt32() : 0,
                guestCount = first.TryGetProperty("guests", out var cg) ? cg.GetInt32() : (int?)null,
                unitName,
                status = "confirmed",
                source,
                ok = true,
                found = true
            });
        }

        // The not-found result keeps the same keys, set to null or 0, so downstream steps see a
        // stable shape.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            bookingId = (string?)null,
            guestName = (string?)null,
            guestEmail = (string?)null,
            guestPhone = (string?)null,
            checkInDate = (string?)null,
            checkOutDate = (string?)null,
            nightCount = 0,
            guestCount = (int?)null,
            unitName,
            status = "none",
            source,
            ok = true,
            found = false
        });
    }

    private async Task<StepOutcome> ReadFromIcal(
        NodeInstance node, string icalUrl, string unitName, string source, CancellationToken ct)
    {
        using var http = HospitalityHttp.Create(15);
        // GetStringAsync throws on a non-success status, so iCal HTTP errors reach FailUser rather
        // than FailHttp.
        var icalText = await http.GetStringAsync(icalUrl, ct);

        var now = DateTime.UtcNow;
        // The text is split on '\n' only; Trim below strips a trailing '\r' from CRLF lines.
        var lines = icalText.Split('\n');
        string? summary = null, dtStart = null, dtEnd = null, uid = null;
        bool inEvent = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Starting an event clears the fields, so values from the previous event cannot carry
            // over into this one.
            if (trimmed == "BEGIN:VEVENT") { inEvent = true; uid = summary = dtStart = dtEnd = null; continue; }
            if (trimmed == "END:VEVENT" && inEvent)
            {
                inEvent = false;
                // An event is considered only if both DTSTART and DTEND were seen and both parse;
                // otherwise it is skipped.
                if (dtStart != null && dtEnd != null && TryParseIcalDate(dtStart, out var start) && TryParseIcalDate(dtEnd, out var end))
                {
                    // The range is half-open: a stay counts from its start, but not at the moment
                    // it ends. The first matching event in file order is returned.
                    if (now >= start && now < end)
                    {
                        // The day count is truncated. For example, a stay from day 1 at 14:00 to
                        // day 4 at 11:00 spans 2.875 days and gives 2, while all-day values three
                        // days apart give 3.
                        var nights = (int)(end - start).TotalDays;
                        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                        {
                            bookingId = uid ?? $"ical-{start:yyyyMMdd}",
                            guestName = summary ?? "Guest",
                            guestEmail = (string?)null,
                            guestPhone = (string?)null,
                            checkInDate = start.ToString("O"),
                            checkOutDate = end.ToString("O"),
                            nightCount = nights,
                            guestCount = (int?)null,
                            unitName,
                            status = "checked-in",
                            source,
                            ok = true,
                            found = true
                        });
                    }
                }
                // This skips the property matching below for the END line.
                continue;
            }
            if (inEvent)
            {
                // The slice indexes are the prefix lengths: "SUMMARY:" has 8 characters and "UID:"
                // has 4. DTSTART and DTEND may carry parameters before the colon, so their value
                // is everything after the first ':'.
                if (trimmed.StartsWith("SUMMARY:")) summary = trimmed[8..];
                else if (trimmed.StartsWith("DTSTART")) dtStart = trimmed.Contains(':') ? trimmed[(trimmed.IndexOf(':') + 1)..] : trimmed;
                else if (trimmed.StartsWith("DTEND")) dtEnd = trimmed.Contains(':') ? trimmed[(trimmed.IndexOf(':') + 1)..] : trimmed;
                else if (trimmed.StartsWith("UID:")) uid = trimmed[4..];
            }
        }

        // This result is reached when no event contains the current time, including for an empty
        // feed.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            bookingId = (string?)null, guestName = (string?)null,
            guestEmail = (string?)null, guestPhone = (string?)null,
            checkInDate = (string?)null, checkOutDate = (string?)null,
            nightCount = 0, guestCount = (int?)null, unitName,
            status = "none", source, ok = true, found = false
        });
    }

    /// <summary>
    /// The parser tries three formats in turn: the compact UTC form ending in 'Z', then a date only
    /// (giving midnight), then a general invariant-culture parse. Values without a zone are assumed
    /// to be UTC, and all results are converted to UTC.
    /// </summary>
    private static bool TryParseIcalDate(string raw, out DateTime dt)
    {
        dt = default;
        if (DateTime.TryParseExact(raw, "yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
            return true;
        if (DateTime.TryParseExact(raw, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
            return true;
        return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt);
    }
}
