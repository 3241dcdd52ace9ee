/*
 * Reads a thermostat zone's current climate for a workflow node. The node's settings supply brand,
 * endpoint, token and zone. A simulation run returns fixed sample values. A live run sends one
 * authenticated GET to a brand-specific URL and maps the JSON reply into a flat result. HTTP
 * failures and thrown exceptions become failed step outcomes instead of propagating.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

/// <summary>
/// Read current climate state from a thermostat zone.
/// Returns temperature, humidity, target temp, mode, and heating status.
/// </summary>
public sealed class GetCurrentClimateExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "thermostat";
    public override string CapabilityId => "getCurrentClimate";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Missing settings fall back to tado and empty strings, and the endpoint is not checked
        // here, so an empty endpoint with zone 3 yields just "/zones/3/state".
        var brand    = settings.GetValueOrDefault("brand")?.ToString() ?? "tado";
        var endpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var token    = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var zoneId   = settings.GetValueOrDefault("zoneId")?.ToString() ?? "";

        // Simulation returns before any network use and ignores brand, endpoint and token; only
        // zoneId comes from the node.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { temperature = 21.5, humidity = 55d, targetTemp = 21d, mode = "comfort", heating = true, zoneId, success = true, simulated = true });
        }

        try
        {
            var url = brand switch
            {
                "tado"    => $"{endpoint.TrimEnd('/')}/zones/{zoneId}/state",
                "netatmo" => $"{endpoint.TrimEnd('/')}/getthermostatsdata",
                "aqara"   => $"{endpoint.TrimEnd('/')}/devices/{zoneId}/climate",
                _         => $"{endpoint.TrimEnd('/')}/zones/{zoneId}/state"
            };

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read climate data"));

            // Every brand's reply is read with the same property names. A missing property yields
            // null or "unknown", but a present non-numeric value makes GetDouble throw, and the
            // catch then reports failure.
            var json = JsonSerializer.Deserialize<System.Text.Json.JsonElement>(body);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    temperature = json.TryGetProperty("temperature", out var t) ? t.GetDouble() : (double?)null,
                    humidity = json.TryGetProperty("humidity", out var h) ? h.GetDouble() : (double?)null,
                    targetTemp = json.TryGetProperty("setting", out var s) && s.TryGetProperty("temperature", out var tg) ? tg.GetDouble() : (double?)null,
                    mode = json.TryGetProperty("mode", out var m) ? m.GetString() ?? "unknown" : "unknown",
                    heating = json.TryGetProperty("activityDataPoints", out var a) && a.TryGetProperty("heatingPower", out var hp) && hp.TryGetProperty("percentage", out var pct) && pct.GetDouble() > 0,
                    zoneId, success = true
                });
        }
        catch (Exception ex)
        {
            // This also catches cancellation through ct, network errors and JSON parse errors, and
            // all of them are reported with the same message.
            return FailUser(node, "Unable to read climate data. Check device connection and zone settings.", ex);
        }
    }
}
